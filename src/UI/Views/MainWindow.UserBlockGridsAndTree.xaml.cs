/*
 * Wires up the editable user-block grids and the navigation trees of the main window. Each
 * user-block DataGrid carries a Tag tuple (pane index, region kind, column count), and every
 * handler turns a grid column into a column number as its index plus one. Editing runs through
 * several steps: typing stores a pending character, BeginEdit loads the edit template, and
 * CellEditEnding writes the text back to the row view model. While a formula editor is active,
 * clicking a user-block cell inserts that cell's reference at the caret. The file also builds the
 * cell formatting menu, tracks the fill-right button, handles sheet-tree selection and arrow-key
 * moves, expands or collapses all trees on Ctrl+click, and collapses or restores the tree pane.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Data;
using MahApps.Metro.Controls;
using Valravan.Welvoria.Domain.Planning;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

public partial class MainWindow : MetroWindow
{
    /// <summary>
    /// Builds the display template for one column: a TextBlock bound one-way to the row's indexer
    /// at col, the same column number GetRaw takes. The alignment binding uses path "." so the
    /// converter gets the whole row plus col and can look up that cell's own formatting.
    /// </summary>
    private static DataTemplate BuildUserBlockDisplayTemplate(int col)
    {
        var t = new DataTemplate();
        var f = new FrameworkElementFactory(typeof(TextBlock));
        f.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        f.SetValue(TextBlock.PaddingProperty, new Thickness(3, 1, 3, 1));
        f.SetBinding(TextBlock.TextProperty, new Binding($"Item[{col}]") { Mode = BindingMode.OneWay });
        f.SetBinding(TextBlock.TextAlignmentProperty, new Binding(".")
        {
            Converter = new UserBlockCellTextAlignmentConverter(col),
            Mode = BindingMode.OneWay
        });
        t.VisualTree = f;
        return t;
    }

    /// <summary>
    /// Synka formelfältet från den markerade cellen i DataGrid.
    /// </summary>
    private void UserBlockGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        SyncFormulaBarFromUserBlockGrid(grid);
    }

    /// <summary>
    /// Does nothing when no valid user-block cell is current. The view model is updated before
    /// SyncFormulaBarTextBox so the text box reads the new selection.
    /// </summary>
    private void SyncFormulaBarFromUserBlockGrid(DataGrid grid)
    {
        if (!TryGetUserBlockCurrentCell(grid, out var sheet, out var kind, out var row, out var col, out var raw))
            return;
        _vm.SyncFormulaBarFromUserBlockSelection(sheet, kind, row, col, raw);
        SyncFormulaBarTextBox();
    }

    /// <summary>Hämtar UsrBlocks sheet, kind/row/col och raw-värdet för det datagrids aktuella cell.</summary>
    private bool TryGetUserBlockCurrentCell(DataGrid grid, out SheetInstance? sheet,
        out UserBlockRegionKind kind, out int row, out int col, out string raw)
    {
        // Defaults are set before any early return, so a false result always leaves null, Right,
        // 0, 0 and an empty raw value.
        sheet = null;
        kind = UserBlockRegionKind.Right;
        row = 0;
        col = 0;
        raw = "";
        // Grids without the (pane index, kind, column count) tuple in Tag are not user-block grids
        // and are rejected.
        if (grid.Tag is not (int paneIndex, UserBlockRegionKind gk, int colCount)) return false;
        // The first selected cell takes precedence, and CurrentCell is the fallback when nothing
        // is selected.
        var dgCell = grid.SelectedCells.Count > 0 ? grid.SelectedCells[0] : grid.CurrentCell;
        if (dgCell.Item is not UserBlockRowViewModel vm || dgCell.Column == null) return false;
        // Turns the column index into a number counted from one. With colCount 5, indexes 0..4
        // become 1..5. A column not in the grid gives -1 + 1 = 0, and any column past colCount is
        // rejected by the next check.
        int colIdx = grid.Columns.IndexOf(dgCell.Column) + 1;
        if (colIdx <= 0 || colIdx > colCount) return false;
        // A pane index out of range, or a pane with no selected sheet, yields null and the lookup
        // fails.
        var s = _vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet;
        if (s == null) return false;
        sheet = s;
        kind = gk;
        row = vm.RowIndex;
        col = colIdx;
        raw = vm.GetRaw(colIdx);
        return true;
    }

    /// <summary>
    /// Instance method rather than static because the Loaded handler reads and writes the window's
    /// edit-state fields.
    /// </summary>
    private DataTemplate BuildUserBlockEditTemplate(int col)
    {
        var t = new DataTemplate();
        var f = new FrameworkElementFactory(typeof(TextBox));
        f.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        f.SetValue(TextBox.FontFamilyProperty, new FontFamily("Segoe UI"));
        f.SetValue(TextBox.FontSizeProperty, 11.5);
        f.SetValue(TextBox.BorderThicknessProperty, new Thickness(0));
        f.SetValue(TextBox.PaddingProperty, new Thickness(3, 1, 3, 1));
        f.SetBinding(TextBox.HorizontalContentAlignmentProperty, new Binding(".")
        {
            Converter = new UserBlockCellHorizontalContentAlignmentConverter(col),
            Mode = BindingMode.OneWay
        });
        // Runs each time a cell enters edit mode. It attaches autocomplete, records this box as
        // the active editor that point mode and TryGetActiveFormulaEditor use, and then seeds the
        // text.
        f.AddHandler(TextBox.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is not TextBox tb) return;
            AttachCellAutoComplete(tb);
            _userBlockEditingTextBox = tb;
            
            // When typing started the edit, the typed text replaces the cell content with the
            // caret at the end. The pending value is cleared so the next edit does not reuse it.
            if (_userBlockPendingEditChar != null)
            {
                tb.Text = _userBlockPendingEditChar;
                tb.CaretIndex = tb.Text.Length;
                _userBlockPendingEditChar = null;
            }
            else
            {
                // When the edit started some other way, the cell's raw value is loaded and fully
                // selected, so the first keystroke overwrites it.
                if (tb.DataContext is UserBlockRowViewModel vm)
                    tb.Text = vm.GetRaw(col);
                tb.SelectAll();
            }
            tb.Focus();
            // The formula bar mirrors the editor's starting text.
            SyncFormulaBarFromCell(tb.Text);
        }));
        t.VisualTree = f;
        return t;
    }

    /// <summary>
    /// Typing on a selected cell that is not being edited starts an edit. The character is stored
    /// before BeginEdit because the edit template's Loaded handler consumes it. Marking the input
    /// handled keeps it from routing further, so it reaches the editor only through the pending
    /// field.
    /// </summary>
    private void UserBlockGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (_userBlockIsEditing) return;
        if (_vm.IsReadOnly) return;
        if (sender is not DataGrid grid) return;
        if (string.IsNullOrEmpty(e.Text)) return;
        if (grid.CurrentCell.Column == null) return;
        if (grid.CurrentCell.Item is not UserBlockRowViewModel) return;
        _userBlockPendingEditChar = e.Text;
        grid.BeginEdit();
        e.Handled = true;
    }
    

    /// <summary>
    /// A read-only plan cancels every edit. Otherwise the flag blocks PreviewTextInput from
    /// starting a second edit and lets TryGetActiveFormulaEditor pick this cell editor.
    /// </summary>
    private void UserBlockGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (_vm.IsReadOnly)
        {
            e.Cancel = true;
            return;
        }
        _userBlockIsEditing = true;
    }

    private void UserBlockGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Edit state is reset before the commit check, so a cancelled edit also stops counting as
        // an active formula editor.
        _userBlockIsEditing = false;
        _userBlockEditingTextBox = null;
        if (e.EditAction != DataGridEditAction.Commit) return;
        if (sender is not DataGrid grid) return;
        if (e.Row?.Item is not UserBlockRowViewModel vm) return;
        // Same column numbering as elsewhere, but the number is not checked against the Tag's
        // column count here.
        int col = grid.Columns.IndexOf(e.Column) + 1;
        if (col <= 0) return;
        // EditingElement may be the TextBox itself or a container around it, so a descendant
        // search is the fallback.
        var tb = e.EditingElement as TextBox ?? (e.EditingElement != null ? FindDescendant<TextBox>(e.EditingElement) : null);
        if (tb == null) return;
        vm.SetFromEdit(col, tb.Text);
    }
    
    /// <summary>
    /// Priority order: user-block cell editor, then main-grid cell editor, then the formula bar.
    /// The formula bar counts only while it has keyboard focus and is not read-only. On false,
    /// editor is null despite the non-null type.
    /// </summary>
    private bool TryGetActiveFormulaEditor(out TextBox editor)
    {
        editor = null!;
        if (_userBlockIsEditing && _userBlockEditingTextBox != null)
        {
            editor = _userBlockEditingTextBox;
            return true;
        }

        if (_isEditing && _cellEditingTextBox != null)
        {
            editor = _cellEditingTextBox;
            return true;
        }

        if (FormulaBarTextBox.IsKeyboardFocusWithin && !_vm.FormulaBarIsReadOnly)
        {
            editor = FormulaBarTextBox;
            return true;
        }

        return false;
    }

    /// <summary>
    /// FormulaPointMode decides whether the caret position accepts a reference and what text to
    /// insert, optionally adjusted by the two years. When it refuses, the editor is left unchanged.
    /// </summary>
    private static bool TryInsertReferenceAtCaret(TextBox editor, string refId, int? formulaYear = null, int? clickedYear = null)
    {
        if (!Valravan.Welvoria.Domain.Planning.FormulaModel.FormulaPointMode.TryBuildReferenceInsert(
                editor.Text, editor.CaretIndex, refId, out var insert, formulaYear, clickedYear))
            return false;

        // Clamping keeps Substring in range if the caret lies past the text. Example: with text
        // length 4, caret 4 and an insert of length 6, the new text has length 10 and the caret
        // moves to 10.
        var caret = Math.Clamp(editor.CaretIndex, 0, editor.Text.Length);
        // SetCurrentValue changes Text without replacing a binding on it with a local value.
        editor.SetCurrentValue(TextBox.TextProperty, editor.Text.Substring(0, caret) + insert + editor.Text.Substring(caret));
        editor.CaretIndex = caret + insert.Length;
        // Focus is handed back later, at Input priority, so it lands after the mouse click that
        // caused the insert has been processed.
        editor.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => { editor.Focus(); Keyboard.Focus(editor); }));
        return true;
    }

    /// <summary>
    /// Point mode for user-block grids. When a formula editor is active, clicking a cell inserts
    /// that cell's id instead of selecting it. The event is marked handled only when an insert
    /// actually happened.
    /// </summary>
    private bool TryUserBlockPointModeInsert(DataGrid grid, MouseButtonEventArgs e)
    {
        if (_vm.IsReadOnly)
            return false;
        if (!TryGetActiveFormulaEditor(out var editor))
            return false;
        var clickedCell = e.OriginalSource as DependencyObject;
        while (clickedCell != null && clickedCell is not DataGridCell)
            clickedCell = VisualTreeHelper.GetParent(clickedCell);
        // Clicks inside the active editor itself, such as placing the caret, are left to the
        // editor.
        for (DependencyObject? t = e.OriginalSource as DependencyObject; t != null; t = VisualTreeHelper.GetParent(t))
        {
            if (t == editor)
                return false;
        }

        if (clickedCell is not DataGridCell cell || cell.Column == null)
            return false;
        if (cell.DataContext is not UserBlockRowViewModel vm)
            return false;
        if (grid.Tag is not (int paneIndex, UserBlockRegionKind kind, int colCount))
            return false;
        int colIndex = grid.Columns.IndexOf(cell.Column) + 1;
        if (colIndex <= 0 || colIndex > colCount)
            return false;

        // The reference id is built from the grid's region kind, the row's index and the column
        // number.
        var refId = UserBlockRegion.MakeCellId(kind, vm.RowIndex, colIndex);
        if (!TryInsertReferenceAtCaret(editor, refId))
            return false;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Right-click moves both CurrentCell and the selection to the clicked cell. The context menu
    /// reads CurrentCell, so it then acts on the cell that was clicked.
    /// </summary>
    private void UserBlockGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;
        DependencyObject? t = e.OriginalSource as DependencyObject;
        for (; t != null && t is not DataGridCell; t = VisualTreeHelper.GetParent(t)) { }
        if (t is DataGridCell cell && cell.Column != null)
        {
            grid.CurrentCell = new DataGridCellInfo(cell);
            grid.SelectedCells.Clear();
            grid.SelectedCells.Add(new DataGridCellInfo(cell));
        }
    }

    private void UserBlockGrid_ContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu cm || cm.PlacementTarget is not DataGrid grid)
            return;

        // The menu is rebuilt on every open. Clearing comes first, so a read-only plan or an
        // invalid cell shows an empty menu.
        cm.Items.Clear();
        if (_vm.IsReadOnly)
            return;

        if (grid.CurrentCell.Item is not UserBlockRowViewModel row || grid.CurrentCell.Column == null)
            return;
        if (grid.Tag is not (int paneIndex, UserBlockRegionKind kind, int colCount))
            return;
        int col = grid.Columns.IndexOf(grid.CurrentCell.Column) + 1;
        if (col <= 0 || col > colCount)
            return;

        var sheet = _vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet;
        if (sheet == null)
            return;

        // Metadata may be null. Decimals then default to 0, and the helpers decide the alignment
        // and format flags.
        var cellMeta = row.TryGetCell(col);
        var align = Valravan.Welvoria.UI.Formatting.UserBlockCellDisplayFormat.ResolveTextAlignment(cellMeta);
        var currentDecimals = cellMeta?.DecimalPlaces ?? 0;
        var numberFormat = Valravan.Welvoria.UI.Formatting.UserBlockCellDisplayFormat.IsNumberFormatSelected(cellMeta);
        var textFormat = Valravan.Welvoria.UI.Formatting.UserBlockCellDisplayFormat.IsTextFormatSelected(cellMeta);

        // Each item reapplies the full formatting with one aspect changed. Text and Tal switch the
        // text flag and keep alignment and decimals. The alignment items keep the current text
        // flag.
        cm.Items.Add(CreateUserBlockFormatCheckMenuItem("Text", textFormat,
            () => ApplyUserBlockFormatting(sheet, kind, row.RowIndex, col, true, align, currentDecimals)));
        cm.Items.Add(CreateUserBlockFormatCheckMenuItem("Tal", numberFormat,
            () => ApplyUserBlockFormatting(sheet, kind, row.RowIndex, col, false, align, currentDecimals)));
        cm.Items.Add(new Separator());
        cm.Items.Add(CreateUserBlockFormatCheckMenuItem("Vänsterjustering", align == TextAlignment.Left,
            () => ApplyUserBlockFormatting(sheet, kind, row.RowIndex, col, textFormat, TextAlignment.Left, currentDecimals)));
        cm.Items.Add(CreateUserBlockFormatCheckMenuItem("Högerjustering", align == TextAlignment.Right,
            () => ApplyUserBlockFormatting(sheet, kind, row.RowIndex, col, textFormat, TextAlignment.Right, currentDecimals)));

        // Decimal and percent options appear only for cells shown as numbers, and choosing one
        // forces number format.
        if (numberFormat)
        {
            var decimalMenu = new MenuItem { Header = "Antal decimaler" };
            for (var d = 0; d <= 4; d++)
            {
                // Copies the loop variable so each lambda captures its own value from 0 to 4
                // rather than the shared counter.
                var decimals = d;
                decimalMenu.Items.Add(CreateUserBlockFormatCheckMenuItem(decimals.ToString(CultureInfo.InvariantCulture), currentDecimals == decimals,
                    () => ApplyUserBlockFormatting(sheet, kind, row.RowIndex, col, false, align, decimals)));
            }
            cm.Items.Add(decimalMenu);

            var percentItem = new MenuItem
            {
                Header = "Visa %",
                IsCheckable = true,
                IsChecked = cellMeta?.ShowPercentSuffix == true
            };
            // A checkable MenuItem toggles IsChecked before raising Click, so the handler passes
            // the new percent state.
            percentItem.Click += (_, _) =>
            {
                ApplyUserBlockFormatting(sheet, kind, row.RowIndex, col, false, align, currentDecimals,
                    showPercentSuffix: percentItem.IsChecked);
            };
            cm.Items.Add(percentItem);
        }
    }

    /// <summary>
    /// Clicking toggles the item's check mark, but apply sets the real state, and the next open
    /// rebuilds the menu with fresh check marks.
    /// </summary>
    private static MenuItem CreateUserBlockFormatCheckMenuItem(string header, bool isChecked, Action apply)
    {
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = isChecked };
        item.Click += (_, _) =>
        {
            apply();
        };
        return item;
    }

    /// <summary>
    /// Keeps the fill-right button on at most one row by hiding it on the previous row when the row
    /// changes. When shown, the row and year are cached for FillRightButton_Click. When hidden, the
    /// cached row is cleared so a late click does nothing.
    /// </summary>
    private void UpdateFillRightButton(RowViewModel? row, int year, bool show)
    {
        if (_prevFillButtonRow != null && !ReferenceEquals(_prevFillButtonRow, row))
            _prevFillButtonRow.ShowFillRightButton = false;

        if (show && row != null)
        {
            row.ShowFillRightButton = true;
            _fillCachedRow = row;
            _fillCachedYear = year;
            _prevFillButtonRow = row;
        }
        else
        {
            if (row != null) row.ShowFillRightButton = false;
            _fillCachedRow = null;
            _prevFillButtonRow = row;
        }
    }

    private void FillRightButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_fillCachedRow == null) return;
        // A pending cell edit and the formula bar text are committed first, so the fill copies the
        // latest value of the cell.
        if (_isEditing)
            _activeGrid!.CommitEdit(DataGridEditingUnit.Cell, true);
        _vm.CommitFormulaBarIfNeeded(FormulaBarTextBox.Text);
        _vm.FillRowYearsFromCell(_fillCachedRow, _fillCachedYear);
    }

    /// <summary>
    /// Single-click ska aktivera kalkylarbladet (inte bara navigera).
    /// Commitar ev. pågående edit först, sen navigerar.
    /// </summary>
    private void SheetTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selection changes that the view model itself causes are ignored.
        if (_vm.SuppressTreeSelection) return;
        try
        {
            // Exceptions from committing the previous edit are swallowed, so switching sheets
            // still happens.
            _activeGrid?.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch
        {
            // ignorera
        }
        // Only nodes that have a sheet navigate. Columns and chart visibility are then refreshed
        // for the newly active grid.
        if (e.NewValue is SheetTreeNode stn && stn.Sheet != null)
        {
            _vm.NavigateToSheetTreeNode(stn);
            RebuildColumnsForActiveGrid();
            UpdatePaneChartVisibility();
        }
    }

    /// <summary>
    /// Uppåt/nedåt i trädet navigerar till intilliggande kalkylblad via <see cref="PlanViewModel.TryNavigateAdjacentSheetInTree"/>.
    /// Pilarna hanteras här i preview — trädet får Handled och det kalkylblad som syns byts.
    /// </summary>
    private void SheetTree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only bare Up or Down is handled. Any modifier leaves the key to the tree's default
        // behavior.
        if (e.Key is not (Key.Up or Key.Down))
            return;
        if (Keyboard.Modifiers != ModifierKeys.None)
            return;

        // Down gives +1 and Up gives -1. When the view model cannot move, for example at either
        // end, the event stays unhandled.
        var delta = e.Key == Key.Down ? 1 : -1;
        if (!_vm.TryNavigateAdjacentSheetInTree(delta, out var node) || node == null)
            return;

        RebuildColumnsForActiveGrid();
        UpdatePaneChartVisibility();
        ScrollSheetTreeNodeIntoView(node);
        e.Handled = true;
    }

    /// <summary>
    /// Expands any root that directly contains the node, so its container can exist. UpdateLayout
    /// then generates those containers before FindTreeViewItem searches for them.
    /// </summary>
    private void ScrollSheetTreeNodeIntoView(SheetTreeNode node)
    {
        foreach (var root in _vm.TreeNodes)
        {
            if (root.Children.Contains(node))
                root.IsExpanded = true;
        }

        SheetTree.UpdateLayout();
        if (FindTreeViewItem(SheetTree, node) is { } item)
        {
            item.BringIntoView();
            item.Focus();
        }
    }

    /// <summary>Control+vänsterklick växlar alla navigeringsträd mellan fullt expanderat och sammanfällt.</summary>
    private void NavTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With Ctrl held, clicking a node that has children expands every tree when that node is
        // collapsed, and collapses every tree when it is expanded. Leaf nodes and clicks on action
        // controls inside the item are left alone.
        if (!IsControlKeyDown())
            return;
        var item = FindAncestorTreeViewItem(e.OriginalSource as DependencyObject);
        if (item is null)
            return;

        if (!TryGetNavTreeNodeExpandState(item.DataContext, out var isExpanded, out var hasChildren))
            return;
        if (!hasChildren)
            return;
        if (IsNavTreeActionControlClick(e.OriginalSource as DependencyObject, item))
            return;

        e.Handled = true;
        SetAllNavTreesExpanded(!isExpanded);
    }

    /// <summary>
    /// Applies the same state to all three tree collections, recursively through their children.
    /// </summary>
    private void SetAllNavTreesExpanded(bool expand)
    {
        foreach (var node in _vm.TreeNodes)
            node.SetIsExpandedRecursive(expand);
        foreach (var node in _vm.ScenarioNodes)
            node.SetIsExpandedRecursive(expand);
        foreach (var node in _vm.ChartNodes)
            node.SetIsExpandedRecursive(expand);
    }

    /// <summary>
    /// Only sheet, scenario and chart nodes are recognized. Any other data context returns false
    /// with both outputs false.
    /// </summary>
    private static bool TryGetNavTreeNodeExpandState(object? dataContext, out bool isExpanded, out bool hasChildren)
    {
        switch (dataContext)
        {
            case SheetTreeNode stn:
                isExpanded = stn.IsExpanded;
                hasChildren = stn.Children.Count > 0;
                return true;
            case ScenarioTreeNode scn:
                isExpanded = scn.IsExpanded;
                hasChildren = scn.Children.Count > 0;
                return true;
            case ChartTreeNode chn:
                isExpanded = chn.IsExpanded;
                hasChildren = chn.Children.Count > 0;
                return true;
            default:
                isExpanded = false;
                hasChildren = false;
                return false;
        }
    }

    private static bool IsControlKeyDown() =>
        Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

    private static TreeViewItem? FindAncestorTreeViewItem(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is TreeViewItem tvi)
                return tvi;
            source = VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// Walks from the click source up to the item. The first ToggleButton met ends the walk with
    /// false, so Ctrl+click on the expander still toggles all trees. A Button, CheckBox or
    /// ToggleSwitch found otherwise gives true.
    /// </summary>
    private static bool IsNavTreeActionControlClick(DependencyObject? source, TreeViewItem item)
    {
        while (source is not null && !ReferenceEquals(source, item))
        {
            if (source is ToggleButton)
                return false;
            if (source is Button or CheckBox or ToggleSwitch)
                return true;
            source = VisualTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// Depth-first search through ItemContainerGenerator. It only finds containers that have been
    /// generated, which is why ScrollSheetTreeNodeIntoView expands and updates layout first.
    /// </summary>
    private static TreeViewItem? FindTreeViewItem(ItemsControl parent, object item)
    {
        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem tvi) return tvi;
        foreach (var child in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem parentItem)
            {
                var found = FindTreeViewItem(parentItem, item);
                if (found != null) return found;
            }
        }
        return null;
    }

    private void TreePaneToggleButton_Click(object sender, RoutedEventArgs e)
    {
        _treePaneCollapsed = !_treePaneCollapsed;
        ApplyTreePaneCollapsedState();
    }

    /// <summary>
    /// Collapsing saves the current width only when it exceeds 40, so the 32-pixel strip is never
    /// saved as the restore width.
    /// </summary>
    private void ApplyTreePaneCollapsedState()
    {
        if (_treePaneCollapsed)
        {
            if (TreeNavColumn.Width.Value > 40)
                _treeNavWidthBeforeCollapse = TreeNavColumn.Width;
            TreeNavColumn.Width = new GridLength(32);
            TreeNavColumn.MinWidth = 0;
            TreeNavSplitterColumn.Width = new GridLength(0);
            TreeNavSplitter.Visibility = Visibility.Collapsed;
            TreePaneExpandedChrome.Visibility = Visibility.Collapsed;
            TreePaneCollapsedStrip.Visibility = Visibility.Visible;
            TreePaneToggleGlyph.Text = "\uE76C";
            TreePaneCollapsedToggleGlyph.Text = "\uE76C";
            TreePaneToggleButton.ToolTip = "Visa trädvyn";
            TreePaneCollapsedToggleButton.ToolTip = "Visa trädvyn";
        }
        else
        {
            // Restores the saved width but never less than 150. For example, a saved width of 120
            // opens at 150, and 260 opens at 260.
            var w = _treeNavWidthBeforeCollapse.Value >= 150 ? _treeNavWidthBeforeCollapse : new GridLength(150);
            TreeNavColumn.Width = w;
            TreeNavColumn.MinWidth = 150;
            TreeNavSplitterColumn.Width = GridLength.Auto;
            TreeNavSplitter.Visibility = Visibility.Visible;
            TreePaneExpandedChrome.Visibility = Visibility.Visible;
            TreePaneCollapsedStrip.Visibility = Visibility.Collapsed;
            TreePaneToggleGlyph.Text = "\uE76B";
            TreePaneCollapsedToggleGlyph.Text = "\uE76B";
            TreePaneToggleButton.ToolTip = "Dölj trädvyn";
            TreePaneCollapsedToggleButton.ToolTip = "Dölj trädvyn";
        }

        // Side-panel labels are refreshed after either change of state.
        UpdateCollapsedSidePanelLabels();
    }
}
