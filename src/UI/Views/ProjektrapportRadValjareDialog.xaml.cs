/*
 * Lets the user tick which rows go into a project report. The constructor copies the current
 * selection into a set and builds a tree of section headers with one check box per row. Check box
 * events keep that set in step, the search box hides rows that match neither label nor id, and OK
 * turns the set into SelectedRowIds. Rows are grouped by runs of the same section name, so a
 * section that reappears later in the enumeration gets a second header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views
{
    public partial class ProjektrapportRadValjareDialog : Window
    {
        private readonly CoreModel _model;
        private readonly PlanState _plan;
        /// <summary>
        /// Ordinal set of ticked row ids. It starts from the caller's selection and can hold ids
        /// that never get a check box; those still come back from OK if they are in the available
        /// list.
        /// </summary>
        private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
        /// <summary>
        /// Every row placed in the tree, kept so the search can look up a row's label from the id
        /// stored in its Tag. When an id repeats, the first entry's label is used.
        /// </summary>
        private readonly List<(string Section, string Id, string Label, TreeViewItem Item)> _allRows = new();

        /// <summary>Valda rad-ID:n efter dialog = OK.</summary>
        public IReadOnlyList<string> SelectedRowIds { get; private set; }

        public ProjektrapportRadValjareDialog(CoreModel model, PlanState plan, IReadOnlyList<string> currentSelection)
        {
            InitializeComponent();
            _model = model;
            _plan = plan;
            foreach (string id in currentSelection)
            {
                _selected.Add(id);
            }

            BuildTree();
        }

        private void BuildTree()
        {
            RowTree.Items.Clear();
            _allRows.Clear();

            string? lastSection = null;
            TreeViewItem? sectionItem = null;

            foreach ((string section, string rowId, string label, bool hideInAggregats) in
                     VagnRowIdResolver.EnumerateVagnRowsForUi(_model, _plan))
            {
                if (hideInAggregats)
                {
                    continue;
                }

                if (string.Equals(rowId, "spacer", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The available choices are rebuilt for each enumerated row, and a row is shown
                // only when its id is among them.
                IReadOnlyList<OverblickRowChoice> availableForUi =
                    OverblickValdaVagnarViewModel.BuildAvailableRowChoices(_model, NameRegistry.Build(_model, _plan));
                if (!availableForUi.Any(c => c.Id == rowId))
                {
                    continue;
                }

                // A new header is created whenever the section differs, by ordinal comparison,
                // from the previous shown row's section.
                if (!string.Equals(section, lastSection, StringComparison.Ordinal))
                {
                    lastSection = section;
                    sectionItem = new TreeViewItem
                    {
                        Header = section,
                        IsExpanded = true,
                        FontWeight = FontWeights.SemiBold,
                    };
                    RowTree.Items.Add(sectionItem);
                }

                // This is reached when the first rows have a null section: null equals the initial
                // lastSection, so no header exists yet and those rows are skipped.
                if (sectionItem == null)
                {
                    continue;
                }

                bool defaultChecked = _selected.Contains(rowId);

                var cb = new CheckBox
                {
                    Content = label,
                    IsChecked = defaultChecked,
                    Tag = rowId,
                    Margin = new Thickness(0, 2, 0, 2),
                };
                cb.Checked += RowCheckBox_Changed;
                cb.Unchecked += RowCheckBox_Changed;

                var item = new TreeViewItem { Header = cb, Tag = rowId };
                sectionItem.Items.Add(item);
                _allRows.Add((section, rowId, label, item));
            }
        }

        private void RowCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb || cb.Tag is not string rowId)
            {
                return;
            }

            if (cb.IsChecked == true)
            {
                _selected.Add(rowId);
            }
            else
            {
                _selected.Remove(rowId);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filter = SearchBox.Text.Trim();
            // An empty or all-blank filter shows every row again but leaves every section
            // collapsed.
            if (string.IsNullOrEmpty(filter))
            {
                foreach (TreeViewItem section in RowTree.Items)
                {
                    section.Visibility = Visibility.Visible;
                    section.IsExpanded = false;
                    foreach (TreeViewItem row in section.Items)
                    {
                        row.Visibility = Visibility.Visible;
                    }
                }
                return;
            }

            foreach (TreeViewItem section in RowTree.Items)
            {
                bool anyVisible = false;
                foreach (TreeViewItem row in section.Items)
                {
                    string? rowId = row.Tag as string;
                    // A row missing from _allRows yields a default tuple with a null label, so it
                    // can match on id only. For example, the filter "abc" shows a row if its label
                    // or its id contains "abc", ignoring case.
                    string label = _allRows.FirstOrDefault(r => r.Id == rowId).Label ?? "";
                    bool visible = label.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                   || (rowId?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false);
                    row.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    if (visible)
                    {
                        anyVisible = true;
                    }
                }

                // Sections with no matching row are hidden, and sections with a match are expanded
                // so the hits are visible.
                section.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
                section.IsExpanded = anyVisible;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            IReadOnlyList<OverblickRowChoice> available =
                OverblickValdaVagnarViewModel.BuildAvailableRowChoices(_model, NameRegistry.Build(_model, _plan));
            // The result follows the order of the available list, not the order of ticking. Ticked
            // ids missing from that list are dropped.
            SelectedRowIds = available.Where(c => _selected.Contains(c.Id)).Select(c => c.Id).ToList();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
