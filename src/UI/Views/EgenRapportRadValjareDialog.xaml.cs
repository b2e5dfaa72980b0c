/*
 * Lets the user pick one row from a three-level tree of sheets, source sections and rows, built
 * from the sheets and sections that EgenRapportResolver reports as selectable. The constructor
 * builds the tree once, expands the node for the current sheet and selects the first row on it
 * whose id matches the current row id. Each row node is also kept in a flat list, so the search
 * box can hide non-matching rows and then hide sections and sheets left with no visible row. OK is
 * enabled only while a row node is selected, and clicking it copies that row's sheet id, row id
 * and label into Result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

public partial class EgenRapportRadValjareDialog : Window
{
    /// <summary>
    /// Stored in a row node's Tag; sheet and section nodes carry no such tag, and that is how the
    /// OK button and OkButton_Click tell a row apart from a heading.
    /// </summary>
    private sealed record RowNodeInfo(string SheetId, string RowId, string Label);

    /// <summary>
    /// Every row node in tree order, paired with its info, so filtering can test rows without
    /// walking the tree; BuildTree clears it together with the tree.
    /// </summary>
    private readonly List<(TreeViewItem RowItem, RowNodeInfo Info)> _allRows = new();

    public EgenRapportRadValjareDialog(
        CoreModel model,
        PlanState plan,
        string currentSheetId,
        string currentRowId)
    {
        InitializeComponent();
        BuildTree(model, plan, currentSheetId, currentRowId);
    }

    /// <summary>
    /// Stays null unless OK is clicked while a row node is selected.
    /// </summary>
    public EgenRapportRadValjareResult? Result { get; private set; }

    private void BuildTree(CoreModel model, PlanState plan, string currentSheetId, string currentRowId)
    {
        RowTree.Items.Clear();
        _allRows.Clear();
        TreeViewItem? selectedItem = null;

        foreach (var sheet in EgenRapportResolver.SelectablePickerSheets(plan))
        {
            var sections = EgenRapportResolver.SelectableSourceSections(plan, model, sheet);
            // Sheets with no selectable sections get no node at all, so each sheet node has at
            // least one section child.
            if (sections.Count == 0)
            {
                continue;
            }

            // Ordinal comparison: the id must match exactly, including case.
            var isCurrentSheet = string.Equals(sheet.Id, currentSheetId, System.StringComparison.Ordinal);
            var sheetNode = new TreeViewItem
            {
                Header = ResolveSheetTypeLabel(model, sheet),
                IsExpanded = isCurrentSheet,
                FontWeight = FontWeights.SemiBold,
            };
            RowTree.Items.Add(sheetNode);

            foreach (var section in sections)
            {
                var groupNode = new TreeViewItem
                {
                    Header = section.Heading,
                    FontWeight = FontWeights.Normal,
                    FontStyle = FontStyles.Italic,
                    Foreground = Brushes.Gray,
                    IsExpanded = false,
                };

                foreach (var (rowId, label) in section.Rows)
                {
                    var info = new RowNodeInfo(sheet.Id, rowId, label);
                    var rowNode = new TreeViewItem
                    {
                        Header = label,
                        Tag = info,
                        FontWeight = FontWeights.Normal,
                        FontStyle = FontStyles.Normal,
                        Foreground = Brushes.Black,
                    };
                    groupNode.Items.Add(rowNode);
                    _allRows.Add((rowNode, info));

                    // Only the first matching row on the current sheet is chosen; its section is
                    // expanded so the row can be shown, and a later row with the same id stays
                    // unselected.
                    if (selectedItem is null
                        && isCurrentSheet
                        && string.Equals(rowId, currentRowId, System.StringComparison.Ordinal))
                    {
                        selectedItem = rowNode;
                        groupNode.IsExpanded = true;
                    }
                }

                sheetNode.Items.Add(groupNode);
            }
        }

        // If the current row is not among the selectable rows, nothing is selected.
        if (selectedItem is not null)
        {
            selectedItem.IsSelected = true;
            selectedItem.BringIntoView();
        }
    }

    /// <summary>
    /// Prefers the sheet type's label from the model and falls back to the sheet's own label when
    /// the type is unknown or its label is empty or whitespace.
    /// </summary>
    private static string ResolveSheetTypeLabel(CoreModel model, SheetInstance sheet)
    {
        if (model.SheetTypes.TryGetValue(sheet.SheetTypeId, out var typeDef)
            && !string.IsNullOrWhiteSpace(typeDef.Label))
        {
            return typeDef.Label;
        }

        return sheet.Label;
    }

    private void RowTree_SelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object?> e)
    {
        // Only row nodes carry a RowNodeInfo, so selecting a sheet or section heading disables OK.
        OkButton.IsEnabled =
            e.NewValue is TreeViewItem { Tag: RowNodeInfo };
    }

    private void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Whitespace-only text counts as no filter and shows every row.
        var filter = SearchBox.Text.Trim();

        foreach (var (rowItem, info) in _allRows)
        {
            // Case-insensitive substring match on label or row id; for example the filter "mar"
            // matches a row labelled "Summary" and a row with id "MARGIN".
            var matches = string.IsNullOrEmpty(filter)
                || info.Label.Contains(filter, System.StringComparison.OrdinalIgnoreCase)
                || info.RowId.Contains(filter, System.StringComparison.OrdinalIgnoreCase);
            rowItem.Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
        }

        // Second pass works bottom-up: a section is visible only if one of its rows is, and a
        // sheet only if one of its sections is. The casts hold because BuildTree adds only
        // TreeViewItems at every level.
        foreach (var sheetItem in RowTree.Items.Cast<TreeViewItem>())
        {
            var sheetHasVisibleRow = false;
            foreach (var section in sheetItem.Items.Cast<TreeViewItem>())
            {
                var sectionHasVisibleRow = section.Items.Cast<TreeViewItem>()
                    .Any(r => r.Visibility == Visibility.Visible);
                section.Visibility = sectionHasVisibleRow ? Visibility.Visible : Visibility.Collapsed;
                // Expansion changes only while a filter is set; clearing the filter shows
                // everything again but leaves sections and sheets expanded or collapsed as they
                // were.
                if (!string.IsNullOrEmpty(filter))
                {
                    section.IsExpanded = sectionHasVisibleRow;
                }

                if (sectionHasVisibleRow)
                {
                    sheetHasVisibleRow = true;
                }
            }

            sheetItem.Visibility = sheetHasVisibleRow ? Visibility.Visible : Visibility.Collapsed;
            if (!string.IsNullOrEmpty(filter))
            {
                sheetItem.IsExpanded = sheetHasVisibleRow;
            }
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected row node Result keeps its value, so DialogResult is true only when a
        // row was chosen.
        if (RowTree.SelectedItem is TreeViewItem selectedItem
            && selectedItem.Tag is RowNodeInfo info)
        {
            Result = new EgenRapportRadValjareResult(info.SheetId, info.RowId, info.Label);
        }

        DialogResult = Result is not null;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
