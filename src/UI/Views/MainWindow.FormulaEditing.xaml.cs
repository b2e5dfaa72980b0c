/*
 * Keeps grid selection and scrolling consistent across navigation and report reloads, routes
 * mouse-wheel input, and drives formula editing in the formula bar and in cells. The grid restore
 * methods look rows up by RowId in _activeGrid.Items, and most of them defer the selection through
 * the dispatcher so layout can settle first. RefreshCompletionProvider builds formula completion
 * from a NameRegistry, and it must run before AttachCellAutoComplete can attach anything. Both
 * completion popups share one provider and one state callback, which opens or hides the formula
 * reference panel. Auto-calculation is switched off while a formula is edited and switched back on
 * only if this code turned it off, which _formulaBarEditSuppressedAutoCalc tracks.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;
using Valravan.Welvoria.UI.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using WpfKeyboard = System.Windows.Input.Keyboard;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridSelectionUnit = System.Windows.Controls.DataGridSelectionUnit;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Valravan.Welvoria.UI.Views
{
    public partial class MainWindow
    {
        /// <summary>
        /// Selects the first-column cell of the row with the given id once pending dispatcher work
        /// has run. It does nothing for a null or empty id, when no grid is active, or when no item
        /// matches.
        /// </summary>
        private void FocusActiveGridRowAfterNavigation(string rowId)
        {
            if (string.IsNullOrEmpty(rowId))
                return;

            // Background priority runs the lookup after higher-priority dispatcher work such as
            // layout and data binding, so the grid's Items reflect the navigation that just
            // happened.
            Dispatcher.BeginInvoke(() =>
            {
                if (_activeGrid == null)
                    return;

                // Hitta rad via .Items (DataGridRow med samma DataContext kan vara virtualiserad ur UI-trädet)
                RowViewModel row = null;
                foreach (var item in _activeGrid.Items)
                {
                    if (item is RowViewModel vm && string.Equals(vm.RowId, rowId, StringComparison.Ordinal))
                    {
                        row = vm;
                        break;
                    }
                }
                if (row == null)
                    return;

                // UpdateLayout runs before ScrollIntoView so the scroll works against current
                // sizes; ScrollIntoView then realizes the row so SelectSpreadsheetCell can reach
                // it.
                _activeGrid.UpdateLayout();
                _activeGrid.ScrollIntoView(row);

                // The first column is the landing cell. With no columns the row is scrolled into
                // view but left unselected.
                if (_activeGrid.Columns.Count > 0)
                    SelectSpreadsheetCell(row, _activeGrid.Columns[0]);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Only one report panel is scrolled. When the EgenRapport panel is visible it wins, and
        /// the Projektrapport panel is not touched even if it is also visible.
        /// </summary>
        private void ScrollActiveRapportPanelBrickIntoView()
        {
            if (_vm.IsEgenRapportPanelVisible)
            {
                EgenRapportPanelControl.ScrollSelectedBrickIntoView();
                return;
            }

            if (_vm.IsProjektrapportPanelVisible)
            {
                ProjektrapportPanelControl.ScrollSelectedBrickIntoView();
            }
        }

        /// <summary>
        /// Records which cell to reselect after an EgenRapport reload into _egenRapportReloadRowId
        /// and _egenRapportReloadColumn, which RestoreActiveGridSelectionAfterEgenRapportReload
        /// consumes. Both fields are cleared first so no earlier capture survives.
        /// </summary>
        private void CaptureActiveGridSelectionBeforeEgenRapportReload()
        {
            _egenRapportReloadRowId = null;
            _egenRapportReloadColumn = null;

            if (_activeGrid == null)
                return;

            var info = _activeGrid.CurrentCell;
            string source;
            // The grid's current cell is preferred. Its item must be a RowViewModel, so a
            // placeholder or empty current cell falls through to the cached last active cell.
            if (info.Item is RowViewModel && info.Column != null)
            {
                _egenRapportReloadRowId = ((RowViewModel)info.Item).RowId;
                _egenRapportReloadColumn = info.Column;
                source = "CurrentCell";
            }
            else if (ReferenceEquals(_lastActiveCellGrid, _activeGrid) &&
                     _lastActiveCellRowId != null &&
                     _lastActiveCellColumn != null)
            {
                // The cache is used only when it was recorded for this same grid instance, so the
                // column belongs to the grid being captured.
                _egenRapportReloadRowId = _lastActiveCellRowId;
                _egenRapportReloadColumn = _lastActiveCellColumn;
                source = "cache";
            }
            else
                source = "none";

            DebugTrace(
                $"EgenRapport capture source={source} rowId={_egenRapportReloadRowId} col={_egenRapportReloadColumn?.Header} cellItem={info.Item?.GetType().Name}");
        }

        /// <summary>
        /// Copies the captured row id and column and clears the fields at once, so each capture is
        /// restored at most once even if the deferred work below gives up.
        /// </summary>
        private void RestoreActiveGridSelectionAfterEgenRapportReload()
        {
            var rowId = _egenRapportReloadRowId;
            var column = _egenRapportReloadColumn;
            _egenRapportReloadRowId = null;
            _egenRapportReloadColumn = null;

            if (rowId == null || column == null)
                return;

            Dispatcher.BeginInvoke(() =>
            {
                if (_activeGrid == null)
                    return;

                // The column is resolved to an index via ColumnIndexInGrid and then taken from the
                // grid's current Columns. An index outside that range aborts the restore.
                var columnIndex = ColumnIndexInGrid(column);
                if (columnIndex < 0 || columnIndex >= _activeGrid.Columns.Count)
                    return;

                var targetColumn = _activeGrid.Columns[columnIndex];

                foreach (var item in _activeGrid.Items)
                {
                    // Rows are matched by RowId with an ordinal comparison rather than by object
                    // identity, and the first match wins.
                    if (item is not RowViewModel vm || !string.Equals(vm.RowId, rowId, StringComparison.Ordinal))
                        continue;

                    var target = new DataGridCellInfo(vm, targetColumn);
                    // SelectedCells is cleared before CurrentCell is set and the cell added,
                    // leaving a single selected cell. Only ArgumentOutOfRangeException is caught
                    // and traced, ending without a selection; other exceptions propagate.
                    try
                    {
                        _activeGrid.SelectedCells.Clear();
                        _activeGrid.CurrentCell = target;
                        _activeGrid.SelectedCells.Add(target);
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        DebugTrace("EgenRapport restore BringIndex miss rowId=" + rowId);
                        return;
                    }

                    DebugTrace($"EgenRapport restore OK rowId={rowId} col={targetColumn.Header}");
                    return;
                }

                // Reached only when no item in the grid carries the captured row id.
                DebugTrace(
                    $"EgenRapport restore MISS rowId={rowId} col={column.Header} itemsCount={_activeGrid.Items.Count}");
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Reselects a cell when going back in a pane, using the snapshot's RowId to find the row
        /// and its Kind to pick a column. Unlike the methods above it runs synchronously, so it
        /// sees only the items the grid holds at the moment of the call.
        /// </summary>
        private void TryRestorePaneBackSelection(PaneBackRestoreSnapshot snapshot)
        {
            if (snapshot == null || _activeGrid == null)
                return;

            RowViewModel row = null;
            foreach (var item in _activeGrid.Items)
            {
                if (item is RowViewModel vm && string.Equals(vm.RowId, snapshot.RowId, StringComparison.Ordinal))
                {
                    row = vm;
                    break;
                }
            }

            if (row == null)
                return;

            // LabelColumn takes the first column. AoRateCurveColumn and DataYearIb take their
            // helper's index only when it lies within the column range, and DataYearIb also needs
            // ShowPreYearColumn. DataYearPlan needs a DataYear value. Example: with 5 columns and
            // an IB index of 5, the bounds check fails and the result is null.
            DataGridColumn column = snapshot.Kind switch
            {
                PaneBackRestoreKind.LabelColumn => _activeGrid.Columns.Count > 0 ? _activeGrid.Columns[0] : null,
                PaneBackRestoreKind.AoRateCurveColumn => AoRateCurveActionsColumnIndex() is var aoIdx &&
                                                         aoIdx >= 0 && aoIdx < _activeGrid.Columns.Count
                    ? _activeGrid.Columns[aoIdx]
                    : null,
                PaneBackRestoreKind.DataYearIb => _vm.ShowPreYearColumn &&
                                                  IbColumnIndex() is var ibIdx &&
                                                  ibIdx >= 0 && ibIdx < _activeGrid.Columns.Count
                    ? _activeGrid.Columns[ibIdx]
                    : null,
                PaneBackRestoreKind.DataYearPlan when snapshot.DataYear.HasValue =>
                    FindColumnForYear(snapshot.DataYear.Value),
                _ => null
            };

            // A null column, including any kind not listed above, leaves the selection unchanged.
            if (column != null)
                SelectSpreadsheetCell(row, column);
        }

        /// <summary>
        /// Ctrl plus the wheel zooms: a positive delta zooms in, zero or negative zooms out, and
        /// the event is consumed. Modifiers is compared for equality, so Ctrl+Shift triggers
        /// neither zoom nor horizontal scrolling.
        /// </summary>
        private void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (WpfKeyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                if (e.Delta > 0)
                    _vm.ZoomInFromShortcut();
                else
                    _vm.ZoomOutFromShortcut();
                return;
            }

            // Shift plus the wheel scrolls horizontally only over the pane host. e.Handled is set
            // only when a scroll actually happened, so otherwise the wheel keeps its default
            // behaviour.
            if (WpfKeyboard.Modifiers == ModifierKeys.Shift &&
                IsUnderPaneHostGrid(e.OriginalSource as DependencyObject) &&
                TryScrollActivePaneGridHorizontally(e))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// With no modifier keys, the tree view's wheel handling is replaced by one line step of
        /// TreeNavScrollViewer per event, and the event is marked handled. Any modifier leaves the
        /// event untouched.
        /// </summary>
        private void TreeNavTreeView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (WpfKeyboard.Modifiers != ModifierKeys.None)
                return;

            e.Handled = true;
            if (e.Delta > 0)
                TreeNavScrollViewer.LineUp();
            else
                TreeNavScrollViewer.LineDown();
        }

        /// <summary>
        /// Walks up through GetVisualOrLogicalParent until it reaches PaneHostGrid or runs out of
        /// parents. A null source returns false.
        /// </summary>
        private bool IsUnderPaneHostGrid(DependencyObject source)
        {
            while (source != null)
            {
                if (ReferenceEquals(source, PaneHostGrid))
                    return true;
                source = GetVisualOrLogicalParent(source);
            }

            return false;
        }

        /// <summary>
        /// Returns false, which leaves the wheel event unhandled, when there is no active grid, the
        /// pane shows a chart, the grid has no ScrollViewer, or there is nothing to scroll
        /// sideways.
        /// </summary>
        private bool TryScrollActivePaneGridHorizontally(MouseWheelEventArgs e)
        {
            if (_activeGrid == null)
                return false;

            if (_vm.ActivePane.IsShowingChart)
                return false;

            var gridScrollViewer = FindDescendant<ScrollViewer>(_activeGrid);
            if (gridScrollViewer == null)
                return false;

            // The half-pixel tolerance treats a rounding-sized overflow as not scrollable. For
            // example, an extent of 800.4 with a viewport of 800 returns false.
            if (gridScrollViewer.ExtentWidth <= gridScrollViewer.ViewportWidth + 0.5)
                return false;

            // A positive delta moves left, mirroring the vertical mapping where a positive delta
            // moves up.
            if (e.Delta > 0)
                gridScrollViewer.LineLeft();
            else
                gridScrollViewer.LineRight();

            return true;
        }

        /// <summary>
        /// Rebuilds the name registry from the current model and plan and gives a new provider to
        /// the formula bar popup. With no plan, the previous provider stays. The cell popup picks
        /// up the new provider the next time AttachCellAutoComplete runs.
        /// </summary>
        private void RefreshCompletionProvider()
        {
            if (_vm.Plan == null) return;
            var registry = NameRegistry.Build(_vm.Model, _vm.Plan);
            _completionProvider = new FormulaCompletionProvider(registry);
            FormulaBarAutoComplete.SetProvider(_completionProvider);
            FormulaBarAutoComplete.OnStateChanged = HandleAutoCompleteStateChanged;
            // The sheet context is passed as a callback, so completion sees the sheet selected at
            // query time rather than at refresh time.
            FormulaBarAutoComplete.SheetContextProvider = GetFormulaCompletionSheetContext;
            FormulaBarAutoComplete.AttachTo(FormulaBarTextBox);
            FunctionRefList.ItemsSource = FormulaLanguageReference.Functions;
        }

        /// <summary>
        /// Returns default, a pair of nulls, when the active pane has no selected sheet.
        /// </summary>
        private (string sheetTypeId, string sheetId) GetFormulaCompletionSheetContext()
        {
            var selected = _vm.ActivePane.SelectedSheet?.Sheet;
            if (selected == null)
                return default;
            return (selected.SheetTypeId, selected.Id);
        }

        /// <summary>
        /// Creates the cell popup once and reuses it for every cell editor. Later calls refresh
        /// only the provider and sheet context, because the callbacks set at creation stay the
        /// same. Nothing is attached until RefreshCompletionProvider has produced a provider.
        /// </summary>
        private void AttachCellAutoComplete(TextBox cellTextBox)
        {
            if (_completionProvider == null) return;
            if (_cellAutoComplete == null)
            {
                _cellAutoComplete = new FormulaAutoCompletePopup();
                _cellAutoComplete.SetProvider(_completionProvider);
                _cellAutoComplete.OnStateChanged = HandleAutoCompleteStateChanged;
                _cellAutoComplete.OnTextUpdated = SyncFormulaBarFromCell;
                _cellAutoComplete.SheetContextProvider = GetFormulaCompletionSheetContext;
            }
            else
            {
                _cellAutoComplete.SetProvider(_completionProvider);
                _cellAutoComplete.SheetContextProvider = GetFormulaCompletionSheetContext;
            }
            _cellAutoComplete.AttachTo(cellTextBox);
        }

        /// <summary>
        /// Mirrors text typed in a cell into the formula bar. SetCurrentValue changes the value
        /// without replacing a binding on TextProperty, which assigning Text would do.
        /// </summary>
        private void SyncFormulaBarFromCell(string text)
        {
            FormulaBarTextBox.SetCurrentValue(TextBox.TextProperty, text);
            _vm.KeepFormulaBarSyncedDuringCellEdit(text);
        }

        /// <summary>
        /// Turns off calculation on every change only if it is on and was not already turned off
        /// here. The flag records that this code did it, so RestoreAutoCalcAfterFormulaEditing
        /// never switches on a setting the user had turned off.
        /// </summary>
        private void SuppressAutoCalcForFormulaEditing()
        {
            if (!_vm.BeraknaVidVarjeForandring || _formulaBarEditSuppressedAutoCalc)
                return;

            _formulaBarEditSuppressedAutoCalc = true;
            _vm.BeraknaVidVarjeForandring = false;
        }

        /// <summary>
        /// Does nothing unless SuppressAutoCalcForFormulaEditing turned the setting off, so a
        /// second call is harmless.
        /// </summary>
        private void RestoreAutoCalcAfterFormulaEditing()
        {
            if (!_formulaBarEditSuppressedAutoCalc)
                return;

            _formulaBarEditSuppressedAutoCalc = false;
            _vm.BeraknaVidVarjeForandring = true;
        }

        /// <summary>
        /// Shared by both popups. Opening shows the reference panel unless the user suppressed it.
        /// Closing always hides the panel, even one opened with the help button. The string
        /// argument is ignored.
        /// </summary>
        private void HandleAutoCompleteStateChanged(bool isOpen, string _)
        {
            _autoCompleteIsOpen = isOpen;
            if (isOpen)
            {
                if (!UserPreferences.Instance.SuppressFormulaRefPanel)
                    ShowFormulaRefPanel();
            }
            else
                HideFormulaRefPanel();

            SyncFormulaRefHelpButtonVisibility();
        }

        /// <summary>
        /// Resets the panel column to the view model's default width on every open, so a width
        /// dragged earlier is not kept. The splitter column becomes Auto so it takes the splitter's
        /// own width.
        /// </summary>
        private void ShowFormulaRefPanel()
        {
            FormulaRefPanelBorder.Visibility = Visibility.Visible;
            double w = _vm.DefaultFormulaRefPanelWidthPx;
            FormulaRefPanelColumn.Width = new GridLength(w);
            FormulaRefSplitterColumn.Width = GridLength.Auto;
            FormulaRefSplitter.Visibility = Visibility.Visible;
            FormulaRefPanelDontShowCheckBox.IsChecked = UserPreferences.Instance.SuppressFormulaRefPanel;
            SyncFormulaRefHelpButtonVisibility();
        }

        /// <summary>
        /// Zero widths on both columns remove the space the panel and splitter took, not just their
        /// visuals.
        /// </summary>
        private void HideFormulaRefPanel()
        {
            FormulaRefPanelBorder.Visibility = Visibility.Collapsed;
            FormulaRefPanelColumn.Width = new GridLength(0);
            FormulaRefSplitterColumn.Width = new GridLength(0);
            FormulaRefSplitter.Visibility = Visibility.Collapsed;
            SyncFormulaRefHelpButtonVisibility();
        }

        /// <summary>
        /// The help button shows exactly when the panel is collapsed, so there is always a way to
        /// bring the panel back.
        /// </summary>
        private void SyncFormulaRefHelpButtonVisibility()
        {
            FormulaRefHelpButton.Visibility = FormulaRefPanelBorder.Visibility == Visibility.Collapsed
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void FormulaRefPanelCloseButton_Click(object sender, RoutedEventArgs e)
        {
            HideFormulaRefPanel();
        }

        /// <summary>
        /// Saves immediately on each change. A null (indeterminate) check state counts as
        /// unchecked.
        /// </summary>
        private void FormulaRefPanelDontShow_Changed(object sender, RoutedEventArgs e)
        {
            var prefs = UserPreferences.Instance;
            prefs.SuppressFormulaRefPanel = FormulaRefPanelDontShowCheckBox.IsChecked == true;
            prefs.Save();
        }

        private void FormulaRefHelpButton_Click(object sender, RoutedEventArgs e)
        {
            if (FormulaRefPanelBorder.Visibility == Visibility.Visible)
                HideFormulaRefPanel();
            else
                ShowFormulaRefPanel();
        }

        /// <summary>
        /// Only elements whose DataContext is a FunctionDoc react. Marking the event handled stops
        /// further bubbling handlers.
        /// </summary>
        private void FunctionRefItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is FunctionDoc doc)
            {
                    ShowFormulaFunctionHelp(doc);
                e.Handled = true;
            }
        }

        private void FormulaHandlingGuideLink_Click(object sender, RoutedEventArgs e)
        {
            ShowFormulaHandlingGuide();
            e.Handled = true;
        }

        /// <summary>
        /// This method and ShowFormulaFunctionHelp share one help window in
        /// _formulaFunctionHelpWindow. The first call creates it, clears the field when it closes
        /// so a later call builds a new one, and centers it on the work area. Later calls only
        /// change its content and show it again.
        /// </summary>
        private void ShowFormulaHandlingGuide()
        {
            if (_formulaFunctionHelpWindow == null)
            {
                _formulaFunctionHelpWindow = WithClosingWaitCursor(new FormulaFunctionHelpWindow { Owner = this });
                _formulaFunctionHelpWindow.Closed += (_, _) => _formulaFunctionHelpWindow = null;
                _formulaFunctionHelpWindow.ShowFormulaHandlingGuide();
                ShowAuxiliary(
                    _formulaFunctionHelpWindow,
                    () => CenterAuxiliaryWindowOnWorkArea(_formulaFunctionHelpWindow));
            }
            else
            {
                _formulaFunctionHelpWindow.ShowFormulaHandlingGuide();
                ShowAuxiliary(_formulaFunctionHelpWindow);
            }
        }

        /// <summary>
        /// Follows the same single-window lifecycle as ShowFormulaHandlingGuide, but shows the
        /// given function's documentation.
        /// </summary>
        private void ShowFormulaFunctionHelp(FunctionDoc doc)
        {
            if (_formulaFunctionHelpWindow == null)
            {
                _formulaFunctionHelpWindow = WithClosingWaitCursor(new FormulaFunctionHelpWindow { Owner = this });
                _formulaFunctionHelpWindow.Closed += (_, _) => _formulaFunctionHelpWindow = null;
                _formulaFunctionHelpWindow.ShowFunction(doc);
                ShowAuxiliary(
                    _formulaFunctionHelpWindow,
                    () => CenterAuxiliaryWindowOnWorkArea(_formulaFunctionHelpWindow));
            }
            else
            {
                _formulaFunctionHelpWindow.ShowFunction(doc);
                ShowAuxiliary(_formulaFunctionHelpWindow);
            }
        }

        /// <summary>
        /// OnEditEnding runs before Detach, while the popup is still attached to the cell. Both
        /// calls are skipped if no cell popup was ever created.
        /// </summary>
        private void DetachCellAutoComplete()
        {
            _cellAutoComplete?.OnEditEnding();
            _cellAutoComplete?.Detach();
        }

        /// <summary>True if formula bar / faktaruta should open for editing (plan has formula).</summary>
        private bool CellHasFormula(RowViewModel row, int year)
        {
            // The decision rests on TryGetExpression over that year's raw input; the parsed
            // expression itself is discarded.
            return UserCellFormula.TryGetExpression(row.GetRawInput(year), out _);
        }

        /// <summary>
        /// Builds a modal hint in code each time, unless the user chose not to see it again. The
        /// checkbox is read after ShowDialog returns, so the choice is saved however the window
        /// closes, including the title-bar close.
        /// </summary>
        private void ShowFormulaBarRedirectHint()
        {
            var prefs = UserPreferences.Instance;
            if (prefs.SuppressFormulaBarRedirectDialog)
                return;

            var win = new Window
            {
                Title = "Formelredigering",
                Width = 380,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = "Redigera egna formler i formelfältet",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 16),
            });

            var dontShow = new CheckBox
            {
                Content = "Visa inte igen",
                Margin = new Thickness(0, 0, 0, 16),
            };
            panel.Children.Add(dontShow);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            // Enabled only when a plan is loaded and the catalog holds at least one user formula
            // for it.
            var searchButton = new Button
            {
                Content = "Sök egna formler",
                MinWidth = 120,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 0, 8, 0),
                IsEnabled = _vm.Plan != null && UserFormulaCatalog.HasAny(_vm.Model, _vm.Plan),
            };
            // Setting DialogResult closes the dialog, and the same click also sets the view model
            // flag for the user formula window.
            searchButton.Click += (_, _) =>
            {
                win.DialogResult = true;
                _vm.ShowAnvandarformlerWindow = true;
            };
            buttons.Children.Add(searchButton);
            var okButton = new Button { Content = "OK", IsDefault = true, MinWidth = 88, Padding = new Thickness(12, 6, 12, 6) };
            okButton.Click += (_, _) => win.DialogResult = true;
            buttons.Children.Add(okButton);
            panel.Children.Add(buttons);

            win.Content = panel;
            win.ShowDialog();

            if (dontShow.IsChecked == true)
            {
                prefs.SuppressFormulaBarRedirectDialog = true;
                prefs.Save();
            }
        }

        /// <summary>
        /// Moves formula editing from a cell to the formula bar. It shows the hint, which blocks
        /// while open, then suspends auto-calc, optionally seeds the bar with the caret at the end,
        /// and finally focuses the bar.
        /// </summary>
        private void RedirectFormulaEditToBar(string initialText = null)
        {
            ShowFormulaBarRedirectHint();
            SuppressAutoCalcForFormulaEditing();
            if (initialText != null)
            {
                FormulaBarTextBox.SetCurrentValue(TextBox.TextProperty, initialText);
                FormulaBarTextBox.CaretIndex = initialText.Length;
            }

            // Focus is deferred at Input priority so it runs after the current input processing.
            // The caret is set again after focusing, and completions are refreshed for the seeded
            // text.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                FormulaBarTextBox.Focus();
                if (initialText != null)
                {
                    FormulaBarTextBox.CaretIndex = initialText.Length;
                    FormulaBarAutoComplete.RefreshCompletions();
                }
            }));
        }

        /// <summary>
        /// A frozen brush is immutable, so it can be shared between controls and threads without
        /// change notification.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Marks a cell editor with a 2-pixel ValidationErrorBrush border and the message as its
        /// tooltip. ClearCellValidationError undoes this with ClearValue, so style values apply
        /// again instead of fixed local values.
        /// </summary>
        private static void ShowCellValidationError(TextBox textBox, string errorMessage)
        {
            textBox.BorderBrush = ValidationErrorBrush;
            textBox.BorderThickness = new Thickness(2);
            textBox.ToolTip = "Syntaxfel: " + errorMessage;
        }

        private static void ClearCellValidationError(TextBox textBox)
        {
            textBox.ClearValue(Control.BorderBrushProperty);
            textBox.ClearValue(Control.BorderThicknessProperty);
            textBox.ToolTip = null;
        }

        /// <summary>
        /// Applies the plan's stored widths to the tree and side tool columns. The widths kept for
        /// after a collapse are always updated, so expanding later uses the plan's values. A column
        /// is resized, with MinWidth 150, only when it is not collapsed; the side column also needs
        /// one of its panels shown.
        /// </summary>
        private void ApplyPersistedSidePanelWidthsFromPlan()
        {
            if (!_vm.HasPlan) return;
            double treeW = _vm.DefaultTreeNavPanelWidthPx;
            _treeNavWidthBeforeCollapse = new GridLength(treeW);
            if (!_treePaneCollapsed)
            {
                TreeNavColumn.Width = new GridLength(treeW);
                TreeNavColumn.MinWidth = 150;
            }

            double sideW = _vm.DefaultVagnToolsPanelWidthPx;
            _vagnToolsWidthBeforeCollapse = new GridLength(sideW);
            if ((_vm.ShowVagnSidePanel || _vm.ShowAoSidePanel || _vm.IsProjektrapportPanelVisible ||
                 _vm.IsEgenRapportPanelVisible || _vm.IsDupontPanelVisible || _vm.IsSnabbdiagramPanelVisible ||
                 _vm.IsKombodiagramPanelVisible) &&
                !_vagnToolsPaneCollapsed)
            {
                VagnToolsColumn.Width = new GridLength(sideW);
                VagnToolsColumn.MinWidth = 150;
            }
        }

        /// <summary>
        /// Records a width only after a finished, non-canceled drag. Loaded priority defers the
        /// read until layout has run, so ActualWidth reflects the drag. The side width counts only
        /// when a side panel is visible and not collapsed.
        /// </summary>
        private void SidePanelSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            if (e.Canceled)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // MarkTreeCollapsed/Expand sätter _treeNavWidthBeforeCollapse — får inte räknas när vyn kollapsat med 0 px.
                if (ReferenceEquals(sender, TreeNavSplitter) && !_treePaneCollapsed)
                    _vm.RecordSidePanelWidths(treeNavColumn: TreeNavColumn.ActualWidth);
                else if (ReferenceEquals(sender, VagnToolsSplitter))
                {
                    if ((_vm.ShowVagnSidePanel || _vm.ShowAoSidePanel || _vm.IsProjektrapportPanelVisible ||
                         _vm.IsEgenRapportPanelVisible || _vm.IsDupontPanelVisible || _vm.IsSnabbdiagramPanelVisible ||
                         _vm.IsKombodiagramPanelVisible) &&
                        !_vagnToolsPaneCollapsed)
                        _vm.RecordSidePanelWidths(vagnToolsColumn: VagnToolsColumn.ActualWidth);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Double-clicking a splitter autofits its panel. The event is marked handled even when the
        /// sender is none of the three splitters.
        /// </summary>
        private void SidePanelSplitter_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender == TreeNavSplitter)
                AutofitTreeNavPanelToContent();
            else if (sender == VagnToolsSplitter)
                AutofitSideContextPanelToContent();
            else if (sender == FormulaRefSplitter)
                AutofitFormulaRefPanelToContent();

            e.Handled = true;
        }

        /// <summary>
        /// Measures the tree content with unlimited space to get its natural width, then adds 32
        /// pixels and keeps at least 150. Example: a desired width of 200.3 rounds up to 201,
        /// giving 28 + 201 + 4 = 233. The result also becomes the pre-collapse width and is
        /// recorded in the view model.
        /// </summary>
        private void AutofitTreeNavPanelToContent()
        {
            if (!IsLoaded || _treePaneCollapsed || !_vm.HasPlan)
                return;

            TreePaneContentPanel.UpdateLayout();
            TreePaneContentPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var contentWidth = Math.Ceiling(TreePaneContentPanel.DesiredSize.Width);
            var targetWidth = Math.Max(150, 28 + contentWidth + 4);
            TreeNavColumn.Width = new GridLength(targetWidth);
            _treeNavWidthBeforeCollapse = TreeNavColumn.Width;
            _vm.RecordSidePanelWidths(treeNavColumn: targetWidth);
        }
    }
}
