/*
 * Builds a modal picker that lists the plan's rows as a three-level tree of sheet type, section
 * and row, and hands back the one row the user chooses. The constructor builds a name registry and
 * fills the tree at once, expanding and selecting the row passed in as the current one. Each row
 * node carries a PickerRowItem in its Tag, and the flat list of those items shares the same tree
 * nodes, so search filtering, selection and acceptance all read the same objects. A row is
 * accepted only through TryAccept, which sets Result and closes the window with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Valravan.Welvoria.Services;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Views
{
    /// <summary>Väljer en rad ur en av planens flikar.</summary>
    public partial class KombodiagramRadValjareDialog : Window
    {
        /// <summary>
        /// Kept for the lifetime of the dialog because the tree is built from the model's sheet
        /// types and the plan's sheet instances.
        /// </summary>
        private readonly CoreModel _model;
        private readonly PlanState _plan;
        private readonly NameRegistry _names;
        /// <summary>
        /// Null whenever a sheet or section node is selected, which keeps the OK button disabled
        /// and makes TryAccept do nothing.
        /// </summary>
        private PickerRowItem? _selected;

        /// <summary>
        /// Stays null when the dialog is cancelled or closed without accepting.
        /// </summary>
        public KombodiagramRadValjareResult? Result { get; private set; }

        // Bladtyper vars rader kan väljas, i den ordning de visas i trädet.
        private static readonly string[] AllowedSheetTypes =
        {
            "resultatrakning", "balansrakning", "kassaflodesanalys",
            "nyckeltal", "summa_ao", "summa_vagnar", "balanslikviditet"
        };

        /// <summary>
        /// Sektioner som inte visas i pickern — Dold-sektionen samlar dolda hjälprader (t.ex. tot10_dold).
        /// </summary>
        private static readonly HashSet<string> HiddenSections = new(StringComparer.OrdinalIgnoreCase)
        {
            "Dolda beräkningar"
        };

        /// <summary>
        /// Every row node created in BuildRowTree, in tree order; used to make all rows visible
        /// again when the search box is cleared.
        /// </summary>
        private readonly List<PickerRowItem> _allPickerRows = new();

        public KombodiagramRadValjareDialog(CoreModel model, PlanState plan, string? currentSheetId, string? currentRowId)
            {
            InitializeComponent();
            _model = model;
            _plan = plan;
            // The registry must exist before BuildRowTree, since GetRowDisplayLabel falls back to
            // it for rows without a label.
            _names = NameRegistry.Build(model, plan);
            BuildRowTree(currentSheetId, currentRowId);
            }

        private void BuildRowTree(string? currentSheetId, string? currentRowId)
            {
                // Clearing both the tree and the flat list keeps them in step if the tree is ever
                // rebuilt.
                RowTree.Items.Clear();
                _allPickerRows.Clear();
                TreeViewItem? selectedTvi = null;

                foreach (var sheetTypeId in AllowedSheetTypes)
                {    
                        // A sheet type missing from the model, without effective sections, or
                        // without any sheet in the plan is skipped and gets no node.
                        if (!_model.SheetTypes.TryGetValue(sheetTypeId, out var sheetTypeDef)) continue;
                        var effectiveSections = TableStructureLayoutCatalog.GetEffectiveSectionsForSheetType(_model, sheetTypeId);
                        if (effectiveSections == null || effectiveSections.Count == 0) continue;

                        // The first sheet instance of this type.
                        var sheet = _plan.Sheets.FirstOrDefault(s => s.SheetTypeId == sheetTypeId);
                        // Only the first plan sheet of each type contributes rows, so a current
                        // sheet id pointing at a later instance of the same type neither expands
                        // nor selects anything.
                        if (sheet == null) continue;

                        // I resultaträkningen visas inga rader efter nettoresultat.
                        bool knownNetResultsRowShown = false;

                        // Expand the sheet type that is currently open
                        bool isCurrent = string.Equals(sheet.Id, currentSheetId, StringComparison.Ordinal);
                        // Sheet nodes start collapsed except the one whose first sheet is the
                        // current sheet.
                        var sheetNode = new TreeViewItem
                        {
                            Header = sheetTypeDef.Label,
                            FontWeight = FontWeights.SemiBold,
                            IsExpanded = isCurrent
                        };


                        // The net-result flag is set per sheet type, not per section, so once
                        // nettoresultat has been added every row in later sections of the income
                        // statement is skipped as well.
                        foreach (var section in effectiveSections)
                        {
                            // Dolda interna hjälpfält (t.ex. tot10_dold på resultatrakningen) ska inte visas i
                            // kombodiagrampickningen.
                            if (section.Heading != null && HiddenSections.Contains(section.Heading)) continue;

                            // A section without heading is named after its last pickable row
                            var visible = section.Rows
                                .Where(r => r.Type is not ("heading" or "spacer"))
                                .ToList();
                            // A heading-less section whose last non-heading, non-spacer row is
                            // labelled "Summa" is shown as "Summa"; with no such rows it falls
                            // back to "(utan rubrik)". This uses all of the section's rows, before
                            // the net-result cutoff is applied.
                            var sectionLabel = !string.IsNullOrWhiteSpace(section.Heading)
                                ? section.Heading!
                                : (visible.Count > 0 ? GetRowDisplayLabel(visible[^1]) : "(utan rubrik)");
                            var sectionNode = new TreeViewItem
                            {
                                Header = sectionLabel,
                                FontWeight = FontWeights.Normal,
                                FontStyle = FontStyles.Italic,
                                Foreground = Brushes.Gray,
                                IsExpanded = false
                            };

                            foreach (var row in section.Rows)
                            {
                                if (row.Type is "heading" or "spacer") continue;
                                // Skips rows only after nettoresultat has already been added, so
                                // nettoresultat itself is still listed.
                                if (string.Equals(sheetTypeId, "resultatrakning", StringComparison.Ordinal) && knownNetResultsRowShown) continue;

                                // A row whose Display is "percent" in any casing gets a " (%)"
                                // suffix on its node, but Label and the returned result keep the
                                // plain text.
                                bool isPercent = string.Equals(row.Display, "percent", StringComparison.OrdinalIgnoreCase);
                                var label = GetRowDisplayLabel(row);
                                var suffix = isPercent ? " (%)" : "";
                                var item = new PickerRowItem
                                {
                                    SheetId = sheet.Id,
                                    RowId = row.Id,
                                    Label = label,
                                    SheetLabel = sheetTypeDef.Label,
                                    IsPercent = isPercent
                                };
                                var tvi = new TreeViewItem
                                {
                                    Header = label + suffix,
                                    Tag = item,
                                    FontWeight = FontWeights.Normal,
                                    FontStyle = FontStyles.Normal,
                                    Foreground = Brushes.Black
                                };
                                // The back link lets the search handler reach each row's node
                                // directly from the flat list.
                                item.TreeViewItem = tvi;
                                _allPickerRows.Add(item);
                                sectionNode.Items.Add(tvi);

                                // Only the first matching row is selected, and its section is
                                // expanded so the selection is visible; matching requires the
                                // sheet to be the current one.
                                if (selectedTvi is null && isCurrent && string.Equals(row.Id, currentRowId, StringComparison.Ordinal))
                                {
                                    selectedTvi = tvi;
                                    sectionNode.IsExpanded = true;
                                }

                                // Raden nettoresultat är den sista som visas i resultaträkningen.
                                if (string.Equals(sheetTypeId, "resultatrakning", StringComparison.Ordinal) &&
                                    string.Equals(row.Id, "nettoresultat", StringComparison.Ordinal))
                                    knownNetResultsRowShown = true;
                            }

                            // Sections emptied by the hidden-row or net-result rules are dropped,
                            // and an emptied sheet type is dropped below in the same way.
                            if (sectionNode.Items.Count > 0) sheetNode.Items.Add(sectionNode);
                        }

                    if (sheetNode.Items.Count > 0) RowTree.Items.Add(sheetNode);
                }

                // Selection and scrolling happen after all nodes are added to the tree, so the
                // chosen row already has its parent nodes in place.
                if (selectedTvi != null)
                {
                    selectedTvi.IsSelected = true;
                    selectedTvi.BringIntoView();
                }
            }
      

            /// <summary>
            /// Human-readable label for a row — the explicit label, trimmed,
            /// falling back to the friendly name registry's value for this row id rather than the raw
            /// row id for rows without an authored label.
            /// </summary>
            private string GetRowDisplayLabel(Valravan.Welvoria.Domain.Planning.FormulaModel.RowDefinition row)
            {
                // A non-blank label wins and is trimmed; otherwise the name registry supplies the
                // text for the row id.
                if (!string.IsNullOrWhiteSpace(row.Label)) return row.Label.Trim();
                return _names.GetRowLabel(row.Id);
            }

            private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
            {
                // The query is trimmed, so a search of only spaces counts as empty and restores
                // the tree.
                var query = SearchBox.Text.Trim();

                // Clearing the search collapses every sheet and section node, including the one
                // expanded for the initial selection.
                if (string.IsNullOrEmpty(query))
                {
                    // Restore full tree
                    foreach (var item in _allPickerRows)
                    {
                        item.TreeViewItem.Visibility = Visibility.Visible;
                    }
                    foreach (TreeViewItem sheetNode in RowTree.Items)
                    {
                        sheetNode.Visibility = Visibility.Visible;
                        sheetNode.IsExpanded = false;
                        foreach (TreeViewItem sectionNode in sheetNode.Items)
                        {
                            sectionNode.Visibility = Visibility.Visible;
                            sectionNode.IsExpanded = false;
                        }
                    }
                    return;
                }

                // Matching is case-insensitive against the row label only, so the " (%)" suffix
                // never matches. For example, "resultat" keeps "Nettoresultat" visible and expands
                // its section and sheet, while sections and sheets with no match are collapsed and
                // hidden.
                foreach (TreeViewItem sheetNode in RowTree.Items)
                {
                    var anyVisible = false;
                    foreach (TreeViewItem sectionNode in sheetNode.Items)
                    {
                        var anySectionVisible = false;
                        foreach (TreeViewItem rowItem in sectionNode.Items)
                        {
                            // The cast holds because BuildRowTree puts a PickerRowItem in the Tag
                            // of every row node and only row nodes sit at this depth.
                            var item = (PickerRowItem)rowItem.Tag;
                            var visible = item.Label.Contains(query, StringComparison.OrdinalIgnoreCase);
                            rowItem.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                            if (visible) { anySectionVisible = true; anyVisible = true; }
                        }
                        sectionNode.Visibility = anySectionVisible ? Visibility.Visible : Visibility.Collapsed;
                        sectionNode.IsExpanded = anySectionVisible;
                    }
                    sheetNode.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
                    sheetNode.IsExpanded = anyVisible;
                }
            }

        private void RowTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Sheet and section nodes carry no Tag, so selecting them yields null.
            _selected = (e.NewValue as TreeViewItem)?.Tag as PickerRowItem;
            OkButton.IsEnabled = _selected != null;
        }

        /// <summary>
        /// A double-click with a sheet or section node selected does nothing, because TryAccept
        /// returns early on a null selection.
        /// </summary>
        private void RowTree_MouseDoubleClick(object sender, MouseButtonEventArgs e) => TryAccept();
        private void OkButton_Click(object sender, RoutedEventArgs e) => TryAccept();
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Result is left null, so callers must check DialogResult or Result before using the
            // choice.
            DialogResult = false;
            Close();
        }

        private void TryAccept()
        {
            if (_selected == null) return;
            // Copies the selected item's ids, label, sheet label and percent flag into the result
            // before closing.
            Result = new KombodiagramRadValjareResult(_selected.SheetId, _selected.RowId, _selected.Label, _selected.SheetLabel, _selected.IsPercent);
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Links a row's identity and display data to the tree node that shows it.
        /// </summary>
        private sealed class PickerRowItem
        {
            public string SheetId { get; set; } = "";
            public string RowId { get; set; } = "";
            public string Label { get; set; } = "";
            public string SheetLabel { get; set; } = "";
            public bool IsPercent { get; set; }
            /// <summary>
            /// Set right after construction in BuildRowTree, so it is never null once the item is
            /// in the list.
            /// </summary>
            public TreeViewItem TreeViewItem { get; set; } = null!;
        }
    }

}
