/*
 * Handles in-place editing, keyboard navigation and single-cell clipboard actions for the active
 * spreadsheet DataGrid, plus row styling and the pane export menu. A grid column index is mapped
 * to the pre-year column, a template id from _kvmTemplateColumnIds, or a year from
 * _vm.YearColumns, using FirstPlanYearColumnIndex and IbColumnIndex as offsets. _isEditing is set
 * in BeginningEdit and cleared in CellEditEnding's finally block, and it decides whether keys act
 * as navigation or editing. When PreviewKeyDown commits text itself, it sets
 * _skipNextGridCellEditCommit so that the CellEditEnding raised by the following CommitEdit does
 * not commit the same text again.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using Valravan.Welvoria.Domain;
using Valravan.Welvoria.Domain.Planning;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Diagnostics;
using Valravan.Welvoria.UI.ViewModels;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using WpfMouse = System.Windows.Input.Mouse;
using WpfClipboard = System.Windows.Clipboard;

namespace Valravan.Welvoria.UI.Views
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>Texten som läggs i urklipp för en cell (matchar kolumnerna i spreadsheet).</summary>
        private string GetClipboardCopyText(RowViewModel row, int colIndex, int? dataYear)
        {
            // Column 0 copies the row label and the AO action column copies its link text. Other
            // columns copy the formatted year display, not the raw input, and a column with no
            // data year copies nothing.
            if (colIndex == 0)
                return row.Label;
            if (_vm.ShowAoRateCurveActionsColumn && colIndex == AoRateCurveActionsColumnIndex())
                return row.AoRateCurveLinkText ?? "";
            if (dataYear.HasValue)
                return row.GetYearDisplay(dataYear.Value);
            return "";
        }

        private bool CanEditCurrentClipboardCell()
        {
            // Only cells that resolve to a data year can pass, so columns that give a null
            // dataYear are never editable here.
            if (!TryGetSpreadsheetClipboardCell(out var row, out var colIndex, out var dataYear))
                return false;
            return dataYear.HasValue && row.IsCellEditable(dataYear.Value);
        }

        private void CopySpreadsheetSelectionToClipboard()
        {
            if (!TryGetSpreadsheetClipboardCell(out var row, out var colIndex, out var dataYear))
                return;
            var text = GetClipboardCopyText(row, colIndex, dataYear);
            // Clipboard calls can throw when another process holds the clipboard; failures are
            // swallowed so copying never throws out of the key handler.
            try
            {
                // An empty text clears the clipboard instead of leaving old content there, so a
                // later paste cannot bring back unrelated text.
                if (string.IsNullOrEmpty(text))
                    WpfClipboard.Clear();
                else
                    WpfClipboard.SetText(text);
            }
            catch { /* monitör / behörighet */ }
        }

        /// <summary>
        /// Klipp ut cellens innehåll till urklippet och rensa sedan i modellen
        /// (motsvarar Ctrl+C följt av Delete).
        /// </summary>
        private void CutSpreadsheetSelectionIfEditable()
        {
            // The editability check runs before the copy, so Ctrl+X on a read-only cell does
            // nothing at all, not even a copy.
            if (!CanEditCurrentClipboardCell()) return;
            // The copy must run before the clear; in the other order the display would already be
            // empty and the clipboard would be cleared.
            CopySpreadsheetSelectionToClipboard();
            ClearSpreadsheetSelectionIfEditable();
        }

        private void ClearSpreadsheetSelectionIfEditable()
        {
            if (!CanEditCurrentClipboardCell()) return;
            // The cell is looked up again because the check above only returns a bool; committing
            // an empty string is how a cell is cleared.
            if (!TryGetSpreadsheetClipboardCell(out var row, out _, out var dataYear) || dataYear == null)
                return;
            _vm.CommitCellEdit(row, dataYear.Value, "");
            // The change did not pass through the grid's editor, so the row's bindings are
            // refreshed by hand.
            row.InvalidateAllBindings();
        }

        private static string FirstClipboardLineForPaste(string clipboardText)
        {
            if (string.IsNullOrEmpty(clipboardText))
                return "";
            // Only the first line is kept: for "120\r\n340" idx is 3 and the result is "120".
            // Tab-separated values on that line are not split, so "1\t2" stays whole.
            int idx = clipboardText.IndexOfAny(new[] { '\r', '\n' });
            var line = idx < 0 ? clipboardText : clipboardText.Substring(0, idx);
            return line.Trim();
        }

        private void PasteIntoSpreadsheetSelectionIfEditable()
        {
            if (!CanEditCurrentClipboardCell())
                return;
            string clip;
            try
            {
                // Non-text clipboard content is ignored, and a clipboard read that throws abandons
                // the paste.
                if (!WpfClipboard.ContainsText()) return;
                clip = WpfClipboard.GetText(System.Windows.TextDataFormat.UnicodeText);
            }
            catch
            {
                return;
            }

            var line = FirstClipboardLineForPaste(clip);
            // An empty first line is never pasted, so pasting cannot clear a cell; only Delete and
            // Cut do that.
            if (string.IsNullOrEmpty(line))
                return;
            if (!TryGetSpreadsheetClipboardCell(out var row, out _, out var dataYear) || dataYear == null)
                return;
            // Pasted text goes through the same CommitCellEdit call that grid edits use, with no
            // syntax check here.
            _vm.CommitCellEdit(row, dataYear.Value, line);
            row.InvalidateAllBindings();
        }

        // ── Edit Begin/End ─────────────────────────────────────────────────

        private void _activeGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Read-only mode blocks every edit before any column is inspected.
            if (_vm.IsReadOnly)
            {
                e.Cancel = true;
                return;
            }

            // Items that are not RowViewModel are never edited.
            var row = e.Row.Item as RowViewModel;
            if (row == null)
            {
                e.Cancel = true;
                return;
            }

            var col = e.Column;

            // A negative index means the column could not be placed in the grid, and the edit is
            // cancelled.
            int colIndex = ColumnIndexInGrid(col);
            if (colIndex < 0)
            {
                e.Cancel = true;
                return;
            }

            // The pre-year column is checked first; template columns come after it.
            if (_vm.ShowPreYearColumn && colIndex == IbColumnIndex())
            {
                // The pre-year column has no entry in YearColumns; it edits the row's own
                // PrePlanYear instead.
                int pre = row.PrePlanYear;
                if (!row.IsCellEditable(pre))
                {
                    e.Cancel = true;
                    return;
                }
                // This flag switches PreviewKeyDown and PreviewTextInput from navigation to edit
                // behaviour until CellEditEnding's finally block clears it.
                _isEditing = true;
                return;
            }

            // When template columns are shown, they take the place of the year columns, and year
            // columns are not considered. The first year column index maps to template id 0.
            if (_vm.ShowKvmTemplateColumns)
            {
                // Example: with the first year column at 2 and three template ids, columns 2 to 4
                // map to template indexes 0 to 2, and column 5 gives 3 and is cancelled.
                // Editability is decided per row, not per template.
                int ti = colIndex - FirstPlanYearColumnIndex();
                if (ti < 0 || ti >= _kvmTemplateColumnIds.Count)
                {
                    e.Cancel = true;
                    return;
                }
                if (!row.IsKvmTemplateCellEditable)
                {
                    e.Cancel = true;
                    return;
                }
                _isEditing = true;
                return;
            }

            // Year columns start after optional label, pre-year, KVM and AO virtual columns.
            int firstYearCol = FirstPlanYearColumnIndex();
            // Example: with the first year column at 2 and three entries in YearColumns, column 4
            // gives index 2, the third year, and column 5 gives 3, which cancels the edit.
            int yearIdx = colIndex - firstYearCol;
            if (yearIdx < 0 || yearIdx >= _vm.YearColumns.Count)
            {
                e.Cancel = true;
                return;
            }

            int year = _vm.YearColumns[yearIdx];
            if (!row.IsCellEditable(year))
            {
                // The diagnostic log call only records the blocked year and does not change the
                // outcome.
                row.DebugAgentLogIfDualFaceBeginningEditBlocked(year);
                e.Cancel = true;
                return;
            }

            _isEditing = true;
        }

        private void _activeGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // While the autocomplete popup is open, ending the edit is refused and the cell stays
            // in edit mode. This return comes before the try, so the finally block does not run
            // and _isEditing stays true.
            if (_cellAutoComplete is { IsOpen: true })
            {
                e.Cancel = true;
                return;
            }

            try
            {
                // A cancelled edit discards the typed text, but the finally block still resets the
                // edit state.
                if (e.EditAction == DataGridEditAction.Cancel)
                    return;

                if (e.Row.Item is not RowViewModel row)
                    return;
                // The editing element is either the TextBox itself or a template that contains
                // one, so the visual tree is searched for the first TextBox.
                var tb = e.EditingElement as TextBox;
                if (tb == null)
                {
                    if (e.EditingElement is DependencyObject deo)
                        tb = FindDescendant<TextBox>(deo);
                }

                if (tb == null)
                    return;

                var col = e.Column;

                int colIndex = ColumnIndexInGrid(col);
                if (colIndex < 0)
                    return;

                // When PreviewKeyDown has already committed this cell, the flag is consumed here
                // and the grid's own commit is skipped, so the same text is not committed twice.
                if (_skipNextGridCellEditCommit)
                {
                    _skipNextGridCellEditCommit = false;
                    return;
                }

                // Template columns win over year columns, except for the pre-year column, which
                // still commits as a year cell while templates are shown.
                if (_vm.ShowKvmTemplateColumns && !(_vm.ShowPreYearColumn && colIndex == IbColumnIndex()))
                {
                    int t = colIndex - FirstPlanYearColumnIndex();
                    if (t < 0 || t >= _kvmTemplateColumnIds.Count)
                        return;
                    if (!row.IsKvmTemplateCellEditable)
                        return;
                    var templRaw = tb.Text.Trim();
                    _vm.CommitKvmTemplateCellEdit(row, _kvmTemplateColumnIds[t], templRaw);
                    return;
                }

                int year;
                if (_vm.ShowPreYearColumn && colIndex == IbColumnIndex())
                {
                    year = row.PrePlanYear;
                }
                else
                {
                    int firstYearCol = FirstPlanYearColumnIndex();
                    int yearIdx = colIndex - firstYearCol;
                    if (yearIdx < 0 || yearIdx >= _vm.YearColumns.Count)
                        return;
                    year = _vm.YearColumns[yearIdx];
                }

                // A cell that is not editable silently drops the typed text;
                // TryCommitCellEditFromGridTextBox checks editability once more.
                if (!row.IsCellEditable(year))
                    return;

                TryCommitCellEditFromGridTextBox(tb, row, year);
            }
            finally
            {
                // Never strand the grid in "edit mode", whichever path was taken above.
                _isEditing = false;
                // Clearing the editing TextBox reference and detaching autocomplete limits both to
                // a single edit session.
                _cellEditingTextBox = null;
                DetachCellAutoComplete();
                // This runs on every path that reaches the try block, so the formula bar is
                // refreshed after each edit ends.
                DeferUpdateFormulaBar();
            }
        }

        /// <summary>
        /// Commits the TextBox text to the view-model if the cell is still editable.
        /// </summary>
        private void TryCommitCellEditFromGridTextBox(System.Windows.Controls.TextBox tb, RowViewModel row, int year)
        {
            // Nothing is committed when the cell is not editable. The text is trimmed first, so "
            // 5 " commits as "5".
            if (!row.IsCellEditable(year))
                return;
            var raw = tb.Text.Trim();
            _vm.CommitCellEdit(row, year, raw);
        }

        private void _activeGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // An open editor owns the keys. KeyDown is raised only for keys the preview handler
            // left unhandled, and even then the pane-back shortcut is only tried in navigation
            // mode.
            if (_isEditing)
                return;
            TryHandlePaneBackKeyboardShortcut(e);
        }

        private void _activeGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // In navigation mode the pane-back shortcut is tried first; if it takes the key, no
            // grid shortcut runs.
            if (!_isEditing && TryHandlePaneBackKeyboardShortcut(e))
                return;

            if (!_isEditing)
            {
                // Navigation mode: undo, clipboard and Delete shortcuts; ↑/↓ skip spacer rows.
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    // Only a bare Control modifier counts, so Ctrl+Shift+C falls through to the
                    // checks below.
                    switch (e.Key)
                    {
                        case Key.Z:
                            // Ctrl+Z is consumed only when an undo was actually applied; otherwise
                            // it falls through and reaches the grid.
                            if (TryUndoLastCellEdit())
                            {
                                e.Handled = true;
                                return;
                            }
                            break;
                        // Copy, cut and paste mark the key handled even when nothing happens, so
                        // these keys never reach the DataGrid's own clipboard handling.
                        case Key.C: CopySpreadsheetSelectionToClipboard(); e.Handled = true; return;
                        case Key.X: CutSpreadsheetSelectionIfEditable(); e.Handled = true; return;
                        case Key.V: PasteIntoSpreadsheetSelectionIfEditable(); e.Handled = true; return;
                    }
                }
                // Delete is handled whether or not the cell was editable.
                if (e.Key == Key.Delete)
                {
                    ClearSpreadsheetSelectionIfEditable();
                    e.Handled = true;
                    return;
                }
                // ↑/↓ skip spacer/separator rows
                if (e.Key is Key.Up or Key.Down)
                {
                    // No editor is open, so the move is made without committing anything.
                    SkipSpacerRowNavigation(e.Key == Key.Down ? 1 : -1);
                    e.Handled = true;
                }
                // Any other key in navigation mode is left to the grid and to PreviewTextInput,
                // which can start an edit from the typed character.
                return;
            }

            switch (e.Key)
            {
                case Key.Enter:
                    // Leave Enter to the autocomplete popup while it is open.
                    if (_cellAutoComplete is not { IsOpen: true })
                    {
                        // Shift+Enter always navigates upward.
                        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                        {
                            // Shift+Enter commits through CommitEdit, and so through
                            // CellEditEnding, with no syntax check and no skip flag.
                            CommitAndNavigateRow(-1);
                            e.Handled = true;
                            return;
                        }

                        // Plain Enter commits from the focused TextBox here so that a formula
                        // syntax error can stop the move; the error is shown, the key is handled
                        // and the editor stays open.
                        if (Keyboard.FocusedElement is TextBox editBox)
                        {
                            var ci = _activeGrid.CurrentCell;
                            if (ci.Item is RowViewModel er && ci.Column != null)
                            {
                                int colIndex = ColumnIndexInGrid(ci.Column);
                                // The template commit is tried first; when it returns true, the &&
                                // chain stops and no year commit runs.
                                if (!TryCommitKvmTemplateCellFromPreviewKey(er, colIndex, editBox)
                                    && colIndex >= 0
                                    && TryGetDataYearFromColumnIndex(er, colIndex, out var year)
                                    && er.IsCellEditable(year))
                                {
                                    var raw = editBox.Text.Trim();
                                    var formulaSyntaxErr = UserCellFormula.ValidateSyntax(raw);
                                    if (formulaSyntaxErr != null)
                                    {
                                        ShowCellValidationError(editBox, formulaSyntaxErr);
                                        e.Handled = true;
                                        return;
                                    }

                                    ClearCellValidationError(editBox);
                                    // Text equal to the stored raw input is not committed again;
                                    // stored "100" and typed " 100 " compare equal after trimming.
                                    // When the text differs, it is committed here and the flag
                                    // makes CellEditEnding skip its own commit.
                                    var cur = er.GetRawInput(year)?.Trim() ?? "";
                                    if (!string.Equals(cur, raw, StringComparison.Ordinal))
                                    {
                                        _vm.CommitCellEdit(er, year, raw);
                                        _skipNextGridCellEditCommit = true;
                                    }
                                }
                            }
                        }

                        // Enter → commit + move down
                        CommitAndNavigateRow(1);
                        // The refresh is queued after the move, so it re-commits and reselects the
                        // cell the navigation just chose.
                        DeferredGridRefresh();
                        e.Handled = true;
                        return;
                    }
                    break;

                case Key.Tab:
                    // Tab is handled only with no modifier or with Shift alone; combinations such
                    // as Ctrl+Tab fall to default handling.
                    if ((Keyboard.Modifiers & ~ModifierKeys.Shift) == 0)
                    {
                        // Returning without marking the key handled leaves Tab to the open
                        // autocomplete popup.
                        if (_cellAutoComplete is { IsOpen: true })
                            return;
                        if (Keyboard.FocusedElement is TextBox editBox
                            && _activeGrid.CurrentCell.Item is RowViewModel er
                            && _activeGrid.CurrentCell.Column != null)
                        {
                            int colIndex = ColumnIndexInGrid(_activeGrid.CurrentCell.Column);
                            if (!TryCommitKvmTemplateCellFromPreviewKey(er, colIndex, editBox)
                                && colIndex >= 0
                                && TryGetDataYearFromColumnIndex(er, colIndex, out var year)
                                && er.IsCellEditable(year))
                            {
                                var raw = editBox.Text.Trim();
                                // Same change check as Enter: only text that differs from the
                                // stored raw input is committed here and flagged.
                                var cur = er.GetRawInput(year)?.Trim() ?? "";
                                if (!string.Equals(cur, raw, StringComparison.Ordinal))
                                {
                                    _vm.CommitCellEdit(er, year, raw);
                                    _skipNextGridCellEditCommit = true;
                                }
                            }
                        }
                        // Tab → commit + move right; Shift+Tab → move left
                        CommitAndNavigateColumn((Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : 1);
                        DeferredGridRefresh();
                        e.Handled = true;
                    }
                    break;

                case Key.Up:
                case Key.Down:
                    // ↑/↓ → commit + move to the row above/below
                    if (_cellAutoComplete is { IsOpen: true })
                        break;
                    // Arrows in edit mode commit through the grid, with no skip flag, and move
                    // past spacer rows; while the popup is open they stay with it.
                    CommitAndNavigateRow(e.Key == Key.Down ? 1 : -1);
                    e.Handled = true;
                    return;
            }
        }

        /// <summary>
        /// Enter/Tab in PreviewKeyDown: commits a KVM template cell from the TextBox and
        /// makes the following grid commit skip it.
        /// </summary>
        private bool TryCommitKvmTemplateCellFromPreviewKey(RowViewModel row, int colIndex, TextBox tb)
        {
            // Returns false whenever the cell is not an editable template cell, so the caller
            // treats it as a year cell. Returns true after committing, even if the text did not
            // change.
            if (!_vm.ShowKvmTemplateColumns)
                return false;
            int t = colIndex - FirstPlanYearColumnIndex();
            if (t < 0 || t >= _kvmTemplateColumnIds.Count)
                return false;
            if (!row.IsKvmTemplateCellEditable)
                return false;
            var raw = tb.Text.Trim();
            _vm.CommitKvmTemplateCellEdit(row, _kvmTemplateColumnIds[t], raw);
            // The flag makes the CellEditEnding raised by the following CommitEdit skip its own
            // template commit.
            _skipNextGridCellEditCommit = true;
            return true;
        }

        private void SelectSpreadsheetCell(RowViewModel row, DataGridColumn column)
        {
            // Rows that are no longer in Items, for example after a rebuild, are ignored.
            if (_activeGrid.Items.IndexOf(row) < 0)
                return;

            int colIdx = ColumnIndexInGrid(column);
            if (colIdx < 0 || colIdx >= _activeGrid.Columns.Count)
                return;
            // The column is read again by index so the selection uses the grid's current column
            // object at that position.
            column = _activeGrid.Columns[colIdx];

            var cell = new DataGridCellInfo(row, column);
            try
            {
                // Clearing first keeps exactly one cell selected. UpdateLayout creates the row and
                // cell containers that the focus lookup below needs after ScrollIntoView.
                _activeGrid.SelectedCells.Clear();
                _activeGrid.CurrentCell = cell;
                _activeGrid.SelectedCells.Add(cell);
                _activeGrid.ScrollIntoView(row, column);
                _activeGrid.UpdateLayout();
            }
            catch (ArgumentOutOfRangeException)
            {
                // Grid column collection can be transiently out of sync after
                // autosize/rebuild; fall back to safe focus-only behavior.
                _activeGrid.Focus();
                return;
            }

            // Move DataGrid WPF keyboard focus into the cell. Using Focus() on only the
            // row fails for SingleCell selection: arrow keys then do not trigger CellEditEnding.
            if (_activeGrid.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow dgRow
                && FindDescendant<System.Windows.Controls.Primitives.DataGridCellsPresenter>(dgRow) is { } presenter
                && presenter.ItemContainerGenerator.ContainerFromIndex(colIdx) is DataGridCell dgCell)
            {
                dgCell.Focus();
            }
            else
            {
                // The grid itself gets focus when the row or cell container was not created.
                _activeGrid.Focus();
            }
        }

        /// <summary>Skip separator/spacer rows when pressing ↑ or ↓.</summary>
        private void SkipSpacerRowNavigation(int rowDelta)
        {
            var ci = _activeGrid.CurrentCell;
            if (ci.Item == null || ci.Column == null)
                return;

            // Example: current row 3, row 4 a spacer, row 5 a data row; Down gives 4, the loop
            // moves to 5, and row 5 is selected in the same column. If the walk runs past either
            // end, or stops on an item that is not a RowViewModel, the selection stays where it
            // was.
            int idx = _activeGrid.Items.IndexOf(ci.Item) + rowDelta;
            // Skip through spacer rows
            while (idx >= 0 && idx < _activeGrid.Items.Count
                && _activeGrid.Items[idx] is RowViewModel rowVm && rowVm.IsSpacer)
            {
                idx += rowDelta;
            }
            if (idx >= 0 && idx < _activeGrid.Items.Count
                && _activeGrid.Items[idx] is RowViewModel targetRow)
            {
                SelectSpreadsheetCell(targetRow, ci.Column);
            }
        }

        /// <summary>
        /// Commit the current edit and move the selection to row-1 or row+1
        /// (Enter = down, Shift+Enter = up) in the current column.
        /// </summary>
        private void CommitAndNavigateRow(int rowDelta)
        {
            // Committing and leaving edit mode first raises CellEditEnding with its commit logic
            // before CurrentCell is read.
            _activeGrid.CommitEdit(DataGridEditingUnit.Cell, true);

            var ci = _activeGrid.CurrentCell;
            if (ci.Item == null)
                return;

            int idx = _activeGrid.Items.IndexOf(ci.Item);
            // Spacer rows are skipped as in SkipSpacerRowNavigation, but running off either end
            // gives focus to the grid instead of doing nothing.
            int nextIdx = idx + rowDelta;
            // Skip spacer/separator rows
            while (nextIdx >= 0 && nextIdx < _activeGrid.Items.Count
                && _activeGrid.Items[nextIdx] is RowViewModel rowVm && rowVm.IsSpacer)
            {
                nextIdx += rowDelta;
            }

            if (nextIdx >= 0 && nextIdx < _activeGrid.Items.Count && ci.Column != null
                && _activeGrid.Items[nextIdx] is RowViewModel targetRow)
            {
                SelectSpreadsheetCell(targetRow, ci.Column);
            }
            else
            {
                _activeGrid.Focus();
            }
        }

        /// <summary>Commit + move to the adjacent editable cell in the same row
        /// (Tab = right, Shift+Tab = left), skipping non-editable columns.</summary>
        private void CommitAndNavigateColumn(int columnDelta)
        {
            // Only single steps are accepted; any other delta returns before the edit is
            // committed.
            if (columnDelta != -1 && columnDelta != 1)
                return;

            _activeGrid.CommitEdit(DataGridEditingUnit.Cell, true);

            var ci = _activeGrid.CurrentCell;
            if (ci.Item is not RowViewModel row || ci.Column == null)
                return;

            int col = ColumnIndexInGrid(ci.Column);
            if (col < 0)
                return;

            // The found cell may be in another row. When none exists, the current cell stays
            // selected with its edit already committed.
            if (TryFindNextEditableCell(row, col, columnDelta, out var nextRow, out var nextColIdx)
                && nextRow != null)
            {
                var nextColumn = _activeGrid.Columns[nextColIdx];
                SelectSpreadsheetCell(nextRow, nextColumn);
            }
        }

        /// <summary>Finds the next editable data cell, first in the same row and then in the adjacent rows.</summary>
        private bool TryFindNextEditableCell(RowViewModel row, int fromCol, int delta,
            out RowViewModel? targetRow, out int targetCol)
        {
            // A null row and -1 are the outputs when no cell is found.
            targetRow = null;
            targetCol = -1;
            int minCol = 0;
            int maxCol = _activeGrid.Columns.Count;
            int firstYearCol = FirstPlanYearColumnIndex();

            // First search remaining cells in the same row
            for (int c = fromCol + delta; c >= minCol && c < maxCol; c += delta)
            {
                // Example: with delta 1 from column 4 in a grid of 7 columns, columns 5 and 6 are
                // tried. Columns with no data year, or not editable for this row, are passed over.
                if (TryGetDataYearFromColumnIndex(row, c, out var y) && row.IsCellEditable(y))
                {
                    targetRow = row;
                    targetCol = c;
                    return true;
                }
            }

            // No editable cell in this row left — try the adjacent row
            int rowIdx = _activeGrid.Items.IndexOf(row);
            // A row that is not in Items cannot serve as a starting point for the search in other
            // rows.
            if (rowIdx < 0)
                return false;

            if (delta > 0)
            {
                // Moving forward, later rows are scanned from the first plan-year column to the
                // last, so columns before it are never entered in other rows. Items that are not
                // RowViewModel are skipped.
                for (int r = rowIdx + 1; r < _activeGrid.Items.Count; r++)
                {
                    if (_activeGrid.Items[r] is not RowViewModel nextRow)
                        continue;
                    for (int c = firstYearCol; c < maxCol; c++)
                    {
                        if (TryGetDataYearFromColumnIndex(nextRow, c, out var y) && nextRow.IsCellEditable(y))
                        {
                            targetRow = nextRow;
                            targetCol = c;
                            return true;
                        }
                    }
                }
            }
            else
            {
                // Moving backward, earlier rows are scanned from their last column down to the
                // first plan-year column, which gives the last editable cell of the nearest row
                // above.
                for (int r = rowIdx - 1; r >= 0; r--)
                {
                    if (_activeGrid.Items[r] is not RowViewModel prevRow)
                        continue;
                    for (int c = maxCol - 1; c >= firstYearCol; c--)
                    {
                        if (TryGetDataYearFromColumnIndex(prevRow, c, out var y) && prevRow.IsCellEditable(y))
                        {
                            targetRow = prevRow;
                            targetCol = c;
                            return true;
                        }
                    }
                }
            }
            // No row in that direction has an editable cell.
            return false;
        }

        private void _activeGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typing only starts an edit from navigation mode; in edit mode the character goes to
            // the open editor.
            if (_isEditing)
                return;

            var ci = _activeGrid.CurrentCell;
            if (ci.Column == null || ci.Item == null)
                return;

            if (ci.Item is not RowViewModel row)
                return;

            int colIdx = ColumnIndexInGrid(ci.Column);
            if (colIdx < 0)
                return;

            int year;
            // Only the pre-year and year columns start an edit by typing; the cell must be
            // editable for its resolved year.
            if (_vm.ShowPreYearColumn && colIdx == IbColumnIndex())
            {
                year = row.PrePlanYear;
                if (!row.IsCellEditable(year))
                    return;
            }
            else
            {
                int firstYearCol = FirstPlanYearColumnIndex();
                int yearIdx = colIdx - firstYearCol;
                if (yearIdx < 0 || yearIdx >= _vm.YearColumns.Count)
                    return;

                year = _vm.YearColumns[yearIdx];
                if (!row.IsCellEditable(year))
                    return;
            }

            // Enter edit mode — the first typed character will seed the editor.
            _pendingEditChar = e.Text;
            // BeginEdit raises BeginningEdit. If that cancels, _isEditing stays false and the
            // pending character is dropped so it cannot seed a later edit.
            _activeGrid.BeginEdit();
            if (!_isEditing)
                _pendingEditChar = null;
            // Marking the input handled stops the grid from receiving the character as well.
            e.Handled = true;
        }

        /// <summary>
        /// Queues <see cref="RunDeferredGridItemsRefresh"/> at background priority.
        /// </summary>
        private void DeferredGridRefresh()
        {
            // At Background priority the refresh runs after the input and layout work already
            // queued at higher priorities.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new Action(RunDeferredGridItemsRefresh));
        }

        private void RunDeferredGridItemsRefresh()
        {
            var currentCell = _activeGrid.CurrentCell;
            var column = currentCell.Column;
            // The row is remembered by its position in Items, so after the row commit the cell at
            // the same position and column is selected again.
            int rowIndex = currentCell.Item != null
                ? _activeGrid.Items.IndexOf(currentCell.Item)
                : -1;

            // Commit the row edit, then re-select the same cell.
            _activeGrid.CommitEdit(DataGridEditingUnit.Row, true);

            if (column != null
                && rowIndex >= 0 && rowIndex < _activeGrid.Items.Count
                && _activeGrid.Items[rowIndex] is RowViewModel targetRow)
            {
                SelectSpreadsheetCell(targetRow, column);
            }
            else
            {
                _activeGrid.Focus();
            }

            // The formula bar update is deferred as well, after the reselection.
            DeferUpdateFormulaBar();
        }

        private static T? FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            // The search is depth-first: each child is tested before its own descendants, and the
            // first match in that order is returned. The parent itself is never tested, and null
            // is returned when nothing matches.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                    return t;
                var found = FindDescendant<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        // ── Row styling ────────────────────────────────────────────────────

        private void _activeGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.Item is not RowViewModel row)
                return;

            if (row.IsSpacer)
            {
                // Spacer rows are collapsed rather than removed, so they keep their place in
                // Items, where the navigation methods skip them by IsSpacer.
                e.Row.Visibility = Visibility.Collapsed;
                return;
            }

            // Reset — DataGrid recycles rows and old visibility/sizing leaks across tabs.
            e.Row.Visibility = Visibility.Visible;
            // NaN height restores automatic sizing after a recycled row.
            e.Row.Height = double.NaN;

            // Heading rows get a light grey brush created for each row; all other rows use white.
            e.Row.Background = row.IsHeading
                ? new SolidColorBrush(Color.FromRgb(0xE8, 0xEA, 0xED))
                : System.Windows.Media.Brushes.White;
            e.Row.FontWeight = row.RowFontWeight;
            // Headings, key-result rows and highlighted total rows use the row's label font size;
            // all other rows use 12.5.
            e.Row.FontSize = row.IsHeading || row.IsKeyResultRow || row.IsHighlightTotalRow
                ? row.LabelFontSize
                : 12.5;
            e.Row.IsEnabled = true;

            if (row.IsBalanceSheetBlueOutlineRow)
            {
                e.Row.BorderBrush = BalanceSheetRowOutlineBrush;
                e.Row.BorderThickness = new Thickness(1);
            }
            else
            {
                // Inte «Transparent»: på vissa rader gav den vita celler utan synlig rad-ram.
                e.Row.ClearValue(BorderBrushProperty);
                // Clearing the values returns the border brush and thickness to the row style
                // instead of keeping the outline from a recycled row.
                e.Row.ClearValue(BorderThicknessProperty);
            }
        }

        private void ShowPaneExportMenu(Button anchor, int paneIndex)
        {
            // A pane index outside Panes shows no menu.
            if (paneIndex < 0 || paneIndex >= _vm.Panes.Count)
                return;

            var pane = _vm.Panes[paneIndex];
            var menu = new ContextMenu();

            // Chart panes offer PNG export and image copy; table panes offer CSV export and
            // tab-separated copy.
            if (pane.IsShowingChart)
            {
                var miPng = new MenuItem { Header = "Exportera PNG…" };
                miPng.Click += (_, _) =>
                {
                    // Each item closes the menu itself before starting its action.
                    menu.IsOpen = false;
                    ExportPaneChartPng(paneIndex);
                };
                var miCopy = new MenuItem { Header = "Kopiera bild" };
                miCopy.Click += (_, _) =>
                {
                    menu.IsOpen = false;
                    CopyPaneChartToClipboard(paneIndex);
                };
                menu.Items.Add(miPng);
                menu.Items.Add(miCopy);
            }
            else
            {
                var miCsv = new MenuItem { Header = "Exportera CSV…" };
                miCsv.Click += (_, _) =>
                {
                    menu.IsOpen = false;
                    ExportPaneTableCsv(paneIndex);
                };
                var miTsv = new MenuItem { Header = "Kopiera tabell" };
                miTsv.Click += (_, _) =>
                {
                    menu.IsOpen = false;
                    CopyPaneTableTsv(paneIndex);
                };
                menu.Items.Add(miCsv);
                menu.Items.Add(miTsv);
            }

            // The menu opens below the button that was clicked.
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Invalid file-name characters become '_' and the result is cut to 120 characters. Null or
        /// whitespace input gives "Valravan".
        /// </summary>
        private static string SanitizeFileNameSegment(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "Valravan";
            var t = s.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                t = t.Replace(c, '_');
            // Replacement keeps the length unchanged, so the 120-character cut applies to the
            // sanitized text.
            if (t.Length > 120)
                t = t.Substring(0, 120);
            return string.IsNullOrEmpty(t) ? "Valravan" : t;
        }

        private string SuggestExportBaseName(GridPaneViewModel pane)
        {
            // The two segments are sanitized separately, so each one that is blank falls back to
            // the default name on its own.
            var plan = SanitizeFileNameSegment(_vm.PlanDisplayName);
            var paneLabel = SanitizeFileNameSegment(pane.PaneHeaderLabel);
            // For example, plan "Budget" with pane "Resultat" gives "Budget_Resultat", and with
            // both blank it gives "Valravan_Valravan". No extension is added.
            return $"{plan}_{paneLabel}";
        }
    }
}
