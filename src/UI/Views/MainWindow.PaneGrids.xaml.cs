/*
 * Builds the WPF grids shown in each spreadsheet pane and in the pane's "Egna anteckning" block,
 * and routes mouse clicks to pane activation or to inserting a reference into the formula being
 * edited. The lists _paneGrids, _paneRightBlockHosts, _paneBottomBlockHosts and
 * _paneEgnaAnteckningHosts are indexed by pane position, in step with _vm.Panes, and every method
 * bounds-checks against both before touching them. User actions on a pane call into _vm and then
 * rebuild the affected host, so the grids are replaced, not patched in place. Pane activation
 * always goes through TryActivatePane, which only calls _vm.SetActivePaneIndex when the active
 * pane actually changes.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using Microsoft.Web.WebView2.Core;
using Valravan.Welvoria.Domain.Planning;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

public partial class MainWindow : MetroWindow
{
    // ── Spreadsheet pane grid construction ────────────────────────────────

    private DataGrid CreateDataGrid(GridPaneViewModel pane)
    {
        // Cells are the selection unit and only one can be selected at a time, so handlers can
        // take a single current cell. The first two columns stay frozen while scrolling. Column
        // virtualization is off, so every column's cells are realized for each row, while rows are
        // still virtualized.
        var dg = new DataGrid
        {
            AutoGenerateColumns         = false,
            CanUserAddRows              = false,
            CanUserDeleteRows           = false,
            CanUserReorderColumns       = false,
            CanUserSortColumns          = false,
            SelectionUnit               = DataGridSelectionUnit.Cell,
            SelectionMode               = DataGridSelectionMode.Single,
            GridLinesVisibility         = DataGridGridLinesVisibility.All,
            HorizontalGridLinesBrush    = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            VerticalGridLinesBrush      = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            HeadersVisibility           = DataGridHeadersVisibility.Column,
            RowHeaderWidth              = 0,
            FrozenColumnCount           = 2,
            EnableColumnVirtualization  = false,
            EnableRowVirtualization     = true,
            FontFamily                  = new FontFamily("Segoe UI"),
            FontSize                    = 12.5,
            BorderThickness             = new Thickness(0),
            ItemsSource                 = pane.Rows
        };
        // Every pane grid shares the same handlers, so they must work from the sender or the
        // active pane rather than from one fixed grid.
        dg.SelectedCellsChanged += _activeGrid_SelectedCellsChanged;
        dg.BeginningEdit      += _activeGrid_BeginningEdit;
        dg.CellEditEnding     += _activeGrid_CellEditEnding;
        dg.LoadingRow         += _activeGrid_LoadingRow;
        dg.PreviewKeyDown     += _activeGrid_PreviewKeyDown;
        dg.KeyDown            += _activeGrid_KeyDown;
        dg.PreviewTextInput   += _activeGrid_PreviewTextInput;
        dg.PreviewMouseRightButtonDown += _activeGrid_PreviewMouseRightButtonDown;

        // Track which pane gets focus when the user clicks this grid.
        dg.PreviewMouseLeftButtonDown += PaneGrid_PreviewMouseLeftButtonDown;

        // Each item carries a Tag string, which gives it an identifier that does not depend on its
        // Swedish header. InputGestureText only displays the shortcut; it does not bind the key.
        var contextMenu = new ContextMenu();
        contextMenu.Opened += _activeGrid_ContextMenuOpened;
        var undoItem = new MenuItem { Header = "Ångra", InputGestureText = "Ctrl+Z", Tag = "undo" };
        undoItem.Click += SpreadsheetUndo_Click;
        var cutItem = new MenuItem { Header = "Klipp ut", InputGestureText = "Ctrl+X", Tag = "cut" };
        cutItem.Click += SpreadsheetClipboardCut_Click;
        var copyItem = new MenuItem { Header = "Kopiera", InputGestureText = "Ctrl+C", Tag = "copy" };
        copyItem.Click += SpreadsheetClipboardCopy_Click;
        var pasteItem = new MenuItem { Header = "Klistra in", InputGestureText = "Ctrl+V", Tag = "paste" };
        pasteItem.Click += SpreadsheetClipboardPaste_Click;
        var commentCreateItem = new MenuItem { Header = "Skapa kommentar", Tag = "comment_create" };
        commentCreateItem.Click += SpreadsheetCommentCreate_Click;
        var commentEditItem = new MenuItem { Header = "Redigera kommentar", Tag = "comment_edit" };
        commentEditItem.Click += SpreadsheetCommentEdit_Click;
        var commentRemoveItem = new MenuItem { Header = "Ta bort kommentar", Tag = "comment_remove" };
        commentRemoveItem.Click += SpreadsheetCommentRemove_Click;
        var savePatchItem = new MenuItem { Header = "Spara som manuell korrigering", Tag = "save_patch" };
        savePatchItem.Click += SpreadsheetSavePatch_Click;
        contextMenu.Items.Add(undoItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(cutItem);
        contextMenu.Items.Add(copyItem);
        contextMenu.Items.Add(pasteItem);
        contextMenu.Items.Add(new Separator());
        contextMenu.Items.Add(commentCreateItem);
        contextMenu.Items.Add(commentEditItem);
        contextMenu.Items.Add(commentRemoveItem);
        // Unlike the other separators, the one before the save item carries a Tag, so it can be
        // told apart from them.
        contextMenu.Items.Add(new Separator { Tag = "patch_sep" });
        contextMenu.Items.Add(savePatchItem);
        dg.ContextMenu = contextMenu;

        return dg;
    }

    /// <summary>
    /// Point-mode insertion is tried first; when it consumes the click, the pane is not activated.
    /// IndexOf yields -1 for a grid not in _paneGrids, and TryActivatePane ignores -1.
    /// </summary>
    private void PaneGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid dg)
            return;

        if (TryMainGridPointModeInsert(dg, e))
            return;

        int paneIndex = _paneGrids.IndexOf(dg);
        TryActivatePane(paneIndex);
        // Intentionally do not set e.Handled — DataGrid must handle click/drag selection.
    }

    /// <summary>
    /// Pekläge: med markören i formelns redigering kan man klicka i rutnätet i stället för att skriva ref_id.
    /// </summary>
    private bool TryMainGridPointModeInsert(DataGrid grid, MouseButtonEventArgs e)
    {
        // In read-only mode, clicks never insert references and fall through to normal selection.
        if (_vm.IsReadOnly)
            return false;

        if (!TryGetActiveFormulaEditor(out TextBox? editor))
            return false;

        // A click inside the formula editor itself is normal text editing, so the walk up from the
        // click source bails out if it meets the editor.
        DependencyObject? parent = e.OriginalSource as DependencyObject;
        for (; parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (ReferenceEquals(parent, editor))
                return false;
        }

        // The click may land on a TextBlock or border inside the cell, so the walk climbs to the
        // enclosing DataGridCell.
        DependencyObject? src = e.OriginalSource as DependencyObject;
        while (src != null && src is not DataGridCell)
            src = VisualTreeHelper.GetParent(src);
        if (src is not DataGridCell cell || cell.Column == null)
            return false;

        if (cell.DataContext is not RowViewModel row)
            return false;
        // Spacer rows, heading rows and rows without a RowId have nothing to reference, so the
        // click stays ordinary.
        if (row.IsSpacer || row.IsHeading || string.IsNullOrEmpty(row.RowId))
            return false;

        int? formulaYear = _vm.FormulaContextYear;

        // clickedYear stays null unless the clicked column maps to a data year for this row. Both
        // years go to TryInsertReferenceAtCaret, which decides how to write the reference.
        int? clickedYear = null;
        int colIdx = ColumnIndexInGrid(cell.Column);
        if (colIdx >= 0 && TryGetDataYearFromColumnIndex(row, colIdx, out int yr))
            clickedYear = yr;

        if (!TryInsertReferenceAtCaret(editor!, ResolveSpreadsheetPointModeRefId(row), formulaYear, clickedYear))
            return false;

        // Marking the preview event handled stops the DataGrid from processing the click, so the
        // selection does not move and focus can stay in the formula editor.
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Pekläge (huvudrutnät): på egen rapport används radens etikett som ref_id när den skiljer sig från RowId.
    /// </summary>
    private string ResolveSpreadsheetPointModeRefId(RowViewModel row)
    {
        // Only sheets of type "egen_rapport" use labels. For example, RowId "r7" with label "
        // Intäkter " yields "Intäkter". A blank label, or one equal to RowId after trimming, falls
        // back to RowId.
        if (!string.Equals(_vm.SelectedSheet?.SheetTypeId, "egen_rapport", StringComparison.Ordinal))
            return row.RowId;

        var label = row.Label?.Trim();
        if (string.IsNullOrEmpty(label) || string.Equals(label, row.RowId, StringComparison.Ordinal))
            return row.RowId;

        return label;
    }

    /// <summary>
    /// Klick på panelrubriken (titelraden) gör arket till aktivt, även om klicket landar på Border/StackPanel.
    /// </summary>
    private void PaneChrome_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The chrome element must carry its pane index as an int in Tag. Other senders are
        // ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not int paneIndex)
            return;

        // Clicks on the pane's close button must not activate the pane first.
        if (IsPaneCloseButtonInSource(e.OriginalSource as DependencyObject))
            return;

        TryActivatePane(paneIndex);
    }

    private static bool IsPaneCloseButtonInSource(DependencyObject? d)
    {
        // Ancestors are walked through both trees, because a click can originate in a non-visual
        // content element. A match is any Button whose Tag equals the string "PaneClose".
        for (; d != null; d = GetVisualOrLogicalParent(d))
        {
            if (d is Button { Tag: "PaneClose" })
                return true;
        }

        return false;
    }

    /// <summary>
    /// Förälder i visuella trädet för <see cref="Visual"/>/<see cref="Visual3D"/>, annars i logiska trädet.
    /// </summary>
    private static DependencyObject? GetVisualOrLogicalParent(DependencyObject? child)
    {
        if (child == null)
            return null;
        // VisualTreeHelper.GetParent accepts only Visual or Visual3D. Content elements such as Run
        // use their logical Parent instead, and anything else goes through LogicalTreeHelper.
        if (child is Visual or Visual3D)
            return VisualTreeHelper.GetParent(child);
        if (child is FrameworkContentElement fce)
            return fce.Parent;
        return LogicalTreeHelper.GetParent(child);
    }

    private void TryActivatePane(int paneIndex)
    {
        // Out-of-range indices, including -1 from a failed lookup, are ignored. FindIndex returns
        // -1 when no pane is active, so any valid index then activates.
        if (paneIndex < 0 || paneIndex >= _vm.PaneCount)
            return;
        int currentIndex = _vm.Panes.ToList().FindIndex(p => p.IsActive);
        if (paneIndex == currentIndex)
            return;
        _vm.SetActivePaneIndex(paneIndex);
    }

    private void RebuildColumnsForActiveGrid()
    {
        // This relies on _paneGrids being in the same order as _vm.Panes. Without an active pane,
        // or without a matching grid, nothing is rebuilt.
        int activeIndex = _vm.Panes.ToList().FindIndex(p => p.IsActive);
        if (activeIndex < 0 || activeIndex >= _paneGrids.Count)
            return;
        RebuildColumnsForGrid(_paneGrids[activeIndex], _vm.ActivePane);
    }

    private void RefreshUserBlockGridsForAllPanes()
    {
        // The loop stops at the shorter of the host list and the pane list, so hosts and panes
        // that are out of step cause no index errors.
        for (int i = 0; i < _paneRightBlockHosts.Count && i < _vm.Panes.Count; i++)
        {
            RefreshUserBlockGridsForPane(i);
            RefreshEgnaAnteckningHost(i);
        }
    }

    private void RefreshUserBlockGridsForPane(int paneIndex)
    {
        if (paneIndex < 0 || paneIndex >= _paneRightBlockHosts.Count || paneIndex >= _vm.Panes.Count)
            return;

        var sheetVm = _vm.Panes[paneIndex].SelectedSheet;
        // Sheets of type "user_tab" (compared case-insensitively) show no right or bottom block.
        // Both hosts are emptied and collapsed.
        if (sheetVm != null &&
            string.Equals(sheetVm.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase))
        {
            _paneRightBlockHosts[paneIndex].Child = null;
            _paneRightBlockHosts[paneIndex].Visibility = Visibility.Collapsed;
            _paneBottomBlockHosts[paneIndex].Child = null;
            _paneBottomBlockHosts[paneIndex].Visibility = Visibility.Collapsed;
            return;
        }

        // sheetVm may be null here, in which case null grids are passed and SetUserBlockHost
        // decides what to show.
        SetUserBlockHost(
            _paneRightBlockHosts[paneIndex],
            sheetVm?.RightBlockGrid,
            paneIndex,
            UserBlockRegionKind.Right);
        SetUserBlockHost(
            _paneBottomBlockHosts[paneIndex],
            sheetVm?.BottomBlockGrid,
            paneIndex,
            UserBlockRegionKind.Bottom);
    }

    private void RefreshEgnaAnteckningHost(int paneIndex)
    {
        if (paneIndex < 0 || paneIndex >= _paneEgnaAnteckningHosts.Count || paneIndex >= _vm.Panes.Count)
            return;

        var host    = _paneEgnaAnteckningHosts[paneIndex];
        var pane    = _vm.Panes[paneIndex];

        // The host collapses when the pane is not showing Egna anteckning, or when the sheet has
        // no grid or a grid with zero rows or columns.
        if (!pane.IsShowingEgnaAnteckning)
        {
            host.Child      = null;
            host.Visibility = Visibility.Collapsed;
            return;
        }

        var gridVm = pane.SelectedSheet?.EgnaAnteckningGrid;
        if (gridVm is null || gridVm.RowCount <= 0 || gridVm.ColCount <= 0)
        {
            host.Child      = null;
            host.Visibility = Visibility.Collapsed;
            return;
        }

        // A new panel and DataGrid are built on every refresh, so the previous grid's selection
        // and scroll position are not kept.
        host.Child      = BuildEgnaAnteckningPanel(gridVm, paneIndex);
        host.Visibility = Visibility.Visible;
    }

    /// <summary>Build the Egna anteckning block (header with buttons and grid) for a sheet.</summary>
    private FrameworkElement BuildEgnaAnteckningPanel(EgnaAnteckningGridViewModel gridVm, int paneIndex)
    {
        var headerLabel = new TextBlock
        {
            Text = gridVm.Title,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x60)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 3, 6, 2)
        };
        // Children docked Right stack inward from the right edge in insertion order. Left to right
        // the header reads: label, -RAD, +RAD, -KOLUMN, +KOLUMN.
        var header = new DockPanel
        {
            LastChildFill = true,
            Background = new SolidColorBrush(Color.FromRgb(0xEC, 0xEC, 0xEC))
        };

        // The remove buttons stay null in read-only mode; the grid builder and the visibility
        // updater accept null buttons.
        Button? removeColBtn = null;
        Button? removeRowBtn = null;

        if (!_vm.IsReadOnly)
        {
            var addColBtn = BuildUserBlockGrowButton("+KOLUMN", "Lägg till kolumn", () =>
            {
                // The sheet is looked up by pane index when the button is clicked, not when the
                // panel is built, so it reflects the pane's current sheet. After the change the
                // whole host is rebuilt.
                var sheet = _vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet;
                if (sheet is null) return;
                _vm.AddEgnaAnteckningColumn(sheet);
                RefreshEgnaAnteckningHost(paneIndex);
            });
            DockPanel.SetDock(addColBtn, Dock.Right);
            header.Children.Add(addColBtn);

            removeColBtn = BuildUserBlockGrowButton("-KOLUMN", "Ta bort markerad kolumn", () =>
            {
                // Removal targets the currently selected cell's column, and the host is rebuilt
                // only when the view model reports that something was removed.
                if (!TryGetEgnaAnteckningSelection(paneIndex, out var sheet, out _, out var removeColIdx))
                    return;
                if (_vm.RemoveEgnaAnteckningColumn(sheet!, removeColIdx))
                    RefreshEgnaAnteckningHost(paneIndex);
            });
            // The remove buttons start hidden and are shown by the grid's SelectedCellsChanged
            // handler once a content cell is selected.
            removeColBtn.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(removeColBtn, Dock.Right);
            header.Children.Add(removeColBtn);

            var addRowBtn = BuildUserBlockGrowButton("+RAD", "Lägg till rad", () =>
            {
                var sheet = _vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet;
                if (sheet is null) return;
                _vm.AddEgnaAnteckningRow(sheet);
                RefreshEgnaAnteckningHost(paneIndex);
            });
            DockPanel.SetDock(addRowBtn, Dock.Right);
            header.Children.Add(addRowBtn);

            removeRowBtn = BuildUserBlockGrowButton("-RAD", "Ta bort markerad rad", () =>
            {
                if (!TryGetEgnaAnteckningSelection(paneIndex, out var sheet, out var removeRowIdx, out _))
                    return;
                if (_vm.RemoveEgnaAnteckningRow(sheet!, removeRowIdx))
                    RefreshEgnaAnteckningHost(paneIndex);
            });
            removeRowBtn.Visibility = Visibility.Collapsed;
            DockPanel.SetDock(removeRowBtn, Dock.Right);
            header.Children.Add(removeRowBtn);
        }

        // The label is added last, so with LastChildFill it takes the remaining width left of the
        // buttons.
        header.Children.Add(headerLabel);

        var grid = BuildEgnaAnteckningDataGrid(gridVm, paneIndex, removeRowBtn, removeColBtn);

        var outer = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        outer.Children.Add(header);
        outer.Children.Add(grid);

        var border = new Border
        {
            Child           = outer,
            BorderBrush     = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)),
            BorderThickness = new Thickness(1),
            Background      = Brushes.White,
            Margin          = new Thickness(0, 0, 0, 0)
        };
        return border;
    }

    /// <summary>Reads the selected cell from the Egna anteckning grid for pane <paramref name="paneIndex"/>.</summary>
    private bool TryGetEgnaAnteckningSelection(
        int paneIndex,
        out SheetInstance? sheet,
        out int row,
        out int col)
    {
        // The out values are set before any early return, so callers can discard them on failure.
        sheet = null; row = 0; col = 0;

        if (paneIndex < 0 || paneIndex >= _paneEgnaAnteckningHosts.Count)
            return false;

        // The selection is read from whatever grid currently sits in the pane's host, because each
        // refresh replaces that grid.
        var grid = FindDescendant<DataGrid>(_paneEgnaAnteckningHosts[paneIndex]);
        if (grid is null || grid.SelectedCells.Count == 0)
            return false;

        // Selection mode is Single, so index 0 is the only selected cell.
        var info = grid.SelectedCells[0];
        // Only cells whose item is an EgnaAnteckningRowViewModel count as content.
        if (info.Item is not EgnaAnteckningRowViewModel rowVm)
            return false;

        var s = _vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet;
        if (s is null) return false;

        // Egna anteckning columns are numbered from 1.
        var colIdx = grid.Columns.IndexOf(info.Column) + 1;
        // IndexOf returns -1 for a column not in the grid, which becomes 0 here and is rejected.
        // The first column gives 1.
        if (colIdx <= 0)
            return false;

        sheet = s;
        // The row number comes from the row view model's RowIndex, not from its position in the
        // grid.
        row   = rowVm.RowIndex;
        col   = colIdx;
        return true;
    }

    private static void UpdateEgnaAnteckningRemoveButtonsVisibility(
        DataGrid grid,
        Button? removeRowBtn,
        Button? removeColBtn)
    {
        // In read-only mode both buttons are null, so there is nothing to toggle.
        if (removeRowBtn is null && removeColBtn is null) return;

        bool hasCell = grid.SelectedCells.Count > 0;
        // Both buttons share one visibility: they are shown only while the selected cell belongs
        // to a content row.
        bool isContent = hasCell && grid.SelectedCells[0].Item is EgnaAnteckningRowViewModel;

        var visibility = isContent ? Visibility.Visible : Visibility.Collapsed;
        if (removeRowBtn is not null) removeRowBtn.Visibility = visibility;
        if (removeColBtn is not null) removeColBtn.Visibility = visibility;
    }

    private DataGrid BuildEgnaAnteckningDataGrid(
        EgnaAnteckningGridViewModel gridVm,
        int paneIndex,
        Button? removeRowBtn,
        Button? removeColBtn)
    {
        // The settings match the pane grids except for the smaller font and automatic scroll bars.
        // There are no frozen columns, and column virtualization keeps its default.
        var grid = new DataGrid
        {
            AutoGenerateColumns          = false,
            CanUserAddRows               = false,
            CanUserDeleteRows            = false,
            CanUserReorderColumns        = false,
            CanUserSortColumns           = false,
            SelectionUnit                = DataGridSelectionUnit.Cell,
            SelectionMode                = DataGridSelectionMode.Single,
            GridLinesVisibility          = DataGridGridLinesVisibility.All,
            HorizontalGridLinesBrush     = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            VerticalGridLinesBrush       = new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0)),
            HeadersVisibility            = DataGridHeadersVisibility.Column,
            RowHeaderWidth               = 0,
            FontFamily                   = new FontFamily("Segoe UI"),
            FontSize                     = 11.5,
            Background                   = Brushes.White,
            BorderThickness              = new Thickness(0),
            ItemsSource                  = gridVm.Rows,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
        };
        grid.CellStyle = CreateCellSelectionStyle();

        // Columns are numbered from 1 to ColCount, matching the 1-based column numbers used by
        // selection and removal. Each column gets display and edit templates bound to its own
        // number, at a fixed width of 80.
        for (int col = 1; col <= gridVm.ColCount; col++)
        {
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header        = UserBlockRegion.ColumnNumberToLetters(col),
                HeaderStyle   = CenteredColumnHeaderStyle,
                Width         = new DataGridLength(80),
                CellTemplate  = BuildEgnaAnteckningDisplayTemplate(col),
                CellEditingTemplate = BuildEgnaAnteckningEditTemplate(col)
            });
        }

        grid.BeginningEdit            += EgnaAnteckningGrid_BeginningEdit;
        grid.CellEditEnding           += EgnaAnteckningGrid_CellEditEnding;
        grid.PreviewTextInput         += EgnaAnteckningGrid_PreviewTextInput;
        grid.PreviewKeyDown           += EgnaAnteckningGrid_PreviewKeyDown;
        // The lambda captures this grid and its buttons, which stay valid because a refresh
        // replaces them all together.
        grid.SelectedCellsChanged     += (_, _) => UpdateEgnaAnteckningRemoveButtonsVisibility(grid, removeRowBtn, removeColBtn);
        // Clicking the notes grid only activates its pane; the click is not marked handled, so
        // cell selection still works.
        grid.PreviewMouseLeftButtonDown += (_, _) => TryActivatePane(paneIndex);
        // The grid's Tag holds the pane index and the column count as a tuple.
        grid.Tag                      = (paneIndex, gridVm.ColCount);

        return grid;
    }

    private static DataTemplate BuildEgnaAnteckningDisplayTemplate(int col)
    {
        var tpl = new DataTemplate();
        // The text does not wrap and ends in an ellipsis, so long notes are cut to the fixed
        // column width instead of growing the row.
        var tb  = new FrameworkElementFactory(typeof(TextBlock));
        tb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        tb.SetValue(TextBlock.PaddingProperty, new Thickness(4, 2, 4, 2));
        tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        tb.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
        tb.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        // The binding is one-way, on the path Item[col], for example Item[2] for the second
        // column. Edits go through the separate editing template instead of this TextBlock.
        tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding($"Item[{col}]") { Mode = System.Windows.Data.BindingMode.OneWay });
        tpl.VisualTree = tb;
        return tpl;
    }
}
