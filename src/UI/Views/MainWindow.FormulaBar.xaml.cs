/*
 * Keeps the formula bar in step with the selected grid cell. When the selection changes, pending
 * bar text is committed first, then the column index is mapped to a data year, the view model
 * fills in the bar text, and that text is copied into the text box. After a formula-bar edit, a
 * pending flag plus a stored row and column let the next arrow key move the selection from that
 * cell; any other non-modifier key or any mouse press cancels it. The file also builds the label
 * column's cell template and header in code, and activates the pane that owns a clicked element.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using MahApps.Metro.Controls;
using Valravan.Welvoria.UI.ViewModels;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

public partial class MainWindow : MetroWindow
{
    /// <summary>
    /// SetCurrentValue changes the displayed text without replacing any binding or style value on
    /// TextProperty, so whatever else drives the box keeps working.
    /// </summary>
    private void SyncFormulaBarTextBox()
    {
        FormulaBarTextBox.SetCurrentValue(TextBox.TextProperty, _vm.FormulaBarText);
    }

    private void OnFormulaBarUiSyncRequested()
    {
        // While an in-cell editor is open, the bar is left alone so it does not overwrite text
        // being typed in the cell.
        if (_isEditing && _cellEditingTextBox is not null)
            return;
        // The view model is refreshed first because SyncFormulaBarTextBox reads
        // _vm.FormulaBarText, which would otherwise be stale.
        _vm.RefreshFormulaBarAfterEgenRapportLabelChange();
        SyncFormulaBarTextBox();
    }

    private static void DebugTrace(string msg)
    {
        // Appends one timestamped line to a file in the user's temp folder. Any exception is
        // swallowed, so a failed write never interrupts the UI handler that called it.
        try
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "valravan_debug.txt"), $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Preview key events tunnel down before the focused element sees them, so this override can
    /// redirect an arrow key to the grid while focus is still in the formula bar or elsewhere.
    /// </summary>
    protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Pane-back shortcut runs before the pending-focus handling.
        if (TryHandlePaneBackKeyboardShortcut(e))
            return;

        // After a formula-bar edit, arrow keys move from the pending cell.
        if (_pendingGridFocusAfterFormulaEdit)
        {
            // While Alt is held, Key reports as System with the real key in SystemKey. Resolve the effective key.
            var effectiveKey = e.Key == Key.System ? e.SystemKey : e.Key;
            DebugTrace($"PreviewKeyDown flag=true e.Key={e.Key} systemKey={e.SystemKey} resolved={effectiveKey} row={_pendingGridNavRow?.RowId} col={_pendingGridNavCol?.Header}");
            var wasNav = effectiveKey is Key.Up or Key.Down or Key.Left or Key.Right;
            if (wasNav)
            {
                // The flag and both stored fields are cleared before anything is selected, so one
                // arrow press uses up the pending state. The row and column are copied to locals
                // first because they are still needed below.
                _pendingGridFocusAfterFormulaEdit = false;
                var pendingRow = _pendingGridNavRow;
                var pendingCol = _pendingGridNavCol;
                _pendingGridNavRow = null;
                _pendingGridNavCol = null;
                if (pendingRow is not null && pendingCol is not null)
                {
                    if (effectiveKey is Key.Up or Key.Down)
                    {
                        // Vertical moves step from the pending row's index and skip spacer rows.
                        // For example, with the pending row at index 3 and Down pressed, a spacer
                        // at 4 and a normal row at 5 selects row 5. If the walk runs off either
                        // end, the pending cell is selected again. If the row is not in Items,
                        // IndexOf gives -1, so Down starts at item 0 and Up falls back to the
                        // pending cell.
                        var delta = effectiveKey == Key.Down ? 1 : -1;
                        var newIdx = _activeGrid!.Items.IndexOf(pendingRow) + delta;
                        while (newIdx >= 0 && newIdx < _activeGrid!.Items.Count &&
                               _activeGrid!.Items[newIdx] is RowViewModel rv && rv.IsSpacer)
                            newIdx += delta;
                        if (newIdx >= 0 && newIdx < _activeGrid!.Items.Count &&
                            _activeGrid!.Items[newIdx] is RowViewModel newRow)
                            SelectSpreadsheetCell(newRow, pendingCol);
                        else
                            SelectSpreadsheetCell(pendingRow, pendingCol);
                    }
                    else
                    {
                        // Horizontal moves treat the index from ColumnIndexInGrid as a position in
                        // Columns and do not skip any column. From index 2, Right selects column 3
                        // if it exists; at the first or last column the pending cell is selected
                        // again.
                        var colIdx = ColumnIndexInGrid(pendingCol);
                        var delta = effectiveKey == Key.Right ? 1 : -1;
                        var newColIdx = colIdx + delta;
                        if (newColIdx >= 0 && newColIdx < _activeGrid!.Columns.Count)
                            SelectSpreadsheetCell(pendingRow, _activeGrid!.Columns[newColIdx]);
                        else
                            SelectSpreadsheetCell(pendingRow, pendingCol);
                    }
                }
                // Marking the key handled stops the grid or text box from also acting on the same
                // arrow press.
                e.Handled = true;
                return;
            }

            // Any other non-modifier key — clear without stealing focus.
            if (effectiveKey is not
                (Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt))
            {
                _pendingGridFocusAfterFormulaEdit = false;
                _pendingGridNavRow = null;
                _pendingGridNavCol = null;
            }
        }

        // This is reached only when the key was not used for pending navigation.
        base.OnPreviewKeyDown(e);
    }

    protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // Any mouse press cancels pending arrow navigation. Only the flag is reset here; the
        // stored row and column are read only while the flag is true.
        _pendingGridFocusAfterFormulaEdit = false;
        base.OnPreviewMouseDown(e);
    }

    private void FormulaBarTextBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // An editable bar keeps the TextBox's own context menu. In read-only mode that menu is
        // suppressed and replaced by a single copy item.
        if (!_vm.FormulaBarIsReadOnly) return;
        e.Handled = true;
        // The full text is captured when the menu opens, but the selection is read at click time.
        // The item copies the selected part if there is one, otherwise the whole captured text,
        // and it is disabled when the bar is empty.
        var fullText = FormulaBarTextBox.Text ?? "";
        var copyItem = new MenuItem { Header = "Kopiera" };
        copyItem.IsEnabled = fullText.Length > 0;
        copyItem.Click += (_, _) =>
        {
            if (FormulaBarTextBox.SelectionLength > 0)
                Clipboard.SetText(FormulaBarTextBox.SelectedText);
            else
                Clipboard.SetText(fullText);
        };
        var cm = new ContextMenu();
        cm.Items.Add(copyItem);
        cm.PlacementTarget = FormulaBarTextBox;
        // MousePoint opens the menu at the cursor rather than at the text box's edge.
        cm.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        cm.IsOpen = true;
    }

    private void UbLikvidaMedelTextBox_LostFocus(object sender, RoutedEventArgs e)
        => _vm.CommitUbLikvidaMedel();

    private void UbLikvidaMedelTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits the value and hands keyboard focus back to the active grid. Handled keeps
        // Enter from being processed again further along.
        if (e.Key != Key.Enter)
            return;
        _vm.CommitUbLikvidaMedel();
        _activeGrid!.Focus();
        e.Handled = true;
    }

    /// <summary>
    /// Maps a grid column index to the year whose data it shows. When the pre-year column is shown,
    /// the IB column maps to the row's own PrePlanYear. Other columns are offsets from the first
    /// plan-year column: with that column at index 3, index 5 gives YearColumns[2]. Indexes before
    /// it or past the end of the list return false and leave year at 0.
    /// </summary>
    private bool TryGetDataYearFromColumnIndex(RowViewModel row, int colIndex, out int year)
    {
        year = 0;
        if (_vm.ShowPreYearColumn && colIndex == IbColumnIndex())
        {
            year = row.PrePlanYear;
            return true;
        }

        var firstYearCol = FirstPlanYearColumnIndex();
        var yearIdx = colIndex - firstYearCol;
        if (yearIdx < 0 || yearIdx >= _vm.YearColumns.Count)
            return false;
        year = _vm.YearColumns[yearIdx];
        return true;
    }

    private void UpdateFormulaBarFromCurrentCell()
    {
        DebugTrace($"UpdateFBFromCurrentCell TextBox=[{FormulaBarTextBox.Text}] vmBar=[{_vm.FormulaBarText}]");
        // Commit pending formula-bar text before moving on.
        _vm.CommitFormulaBarIfNeeded(FormulaBarTextBox.Text);

        // The first selected cell is preferred, and CurrentCell is the fallback when nothing is
        // selected.
        var cellInfo = _activeGrid.SelectedCells.Count > 0 ? _activeGrid.SelectedCells[0] : _activeGrid.CurrentCell;
        // A non-row item or a missing column clears the bar and disables fill-right with no row.
        if (cellInfo.Item is not RowViewModel row || cellInfo.Column == null)
        {
            _vm.SyncFormulaBarFromSelection(null, null, false, false);
            SyncFormulaBarTextBox();
            UpdateFillRightButton(null, 0, false);
            return;
        }

        // Rapport panel selection follows the row for any cell in a row, including label and
        // action columns, before the column is examined.
        _vm.SyncEgenRapportPanelSelectionFromRow(row);
        _vm.SyncProjektrapportPanelSelectionFromRow(row);
        ScrollActiveRapportPanelBrickIntoView();

        var colIdx = ColumnIndexInGrid(cellInfo.Column);
        if (colIdx < 0)
        {
            _vm.SyncFormulaBarFromSelection(null, null, false, false);
            SyncFormulaBarTextBox();
            UpdateFillRightButton(row, 0, false);
            return;
        }

        // Column 0 is the label column, so the bar gets the row with no year.
        if (colIdx == 0)
        {
            _vm.SyncFormulaBarFromSelection(row, null, isLabelColumn: true, false);
            SyncFormulaBarTextBox();
            UpdateFillRightButton(row, 0, false);
            return;
        }

        if (_vm.ShowAoRateCurveActionsColumn && colIdx == AoRateCurveActionsColumnIndex())
        {
            _vm.SyncFormulaBarFromSelection(row, null, false, isAoRateCurveColumn: true);
            SyncFormulaBarTextBox();
            UpdateFillRightButton(row, 0, false);
            return;
        }

        // The fill-right button column returns without touching the bar or the button. The bar
        // keeps showing the previous cell, although its pending text has already been committed
        // above.
        if (_vm.HasPlan && colIdx == FillRightColumnIndex())
            return;

        // A column past the mapped years clears the bar but still passes the row, with year 0, to
        // the fill-right button.
        if (!TryGetDataYearFromColumnIndex(row, colIdx, out var year))
        {
            _vm.SyncFormulaBarFromSelection(null, null, false, false);
            SyncFormulaBarTextBox();
            UpdateFillRightButton(row, 0, false);
            return;
        }

        // The IB column is flagged separately because its year comes from the row's PrePlanYear
        // and not from YearColumns.
        if (_vm.ShowPreYearColumn && colIdx == IbColumnIndex())
            _vm.SyncFormulaBarFromSelection(row, year, false, false, isPreYearColumn: true);
        else
            _vm.SyncFormulaBarFromSelection(row, year, false, false);
        SyncFormulaBarTextBox();

        // Fyll höger: aktiv om någon senare årskolumn är ett fyllmål.
        var fillRightEnabled = false;
        // The scan walks every column to the right until TryGetDataYearFromColumnIndex fails,
        // which is the end of the year columns. If the current column is the third-to-last year
        // and only the last year is a fill target, the loop reaches it and enables the button.
        if (row.IsEditable && !row.IsSpacer && !row.IsHeading)
        {
            for (var col = colIdx + 1; TryGetDataYearFromColumnIndex(row, col, out var nextYear); col++)
            {
                if (row.IsFillTargetYear(nextYear))
                {
                    fillRightEnabled = true;
                    break;
                }
            }
        }
        UpdateFillRightButton(row, year, fillRightEnabled);
    }

    private DataTemplate CreateLabelCellTemplate()
    {
        // Builds the label-column cell template in code: a vertical stack holding a dock row (menu
        // button, template link, label text), a green name editor, and a hyperlink-style label.
        // Each part's visibility is bound to a row property, so one template serves every kind of
        // row.
        var dt = new DataTemplate();
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Vertical);

        var dock = new FrameworkElementFactory(typeof(DockPanel));

        var tb = new FrameworkElementFactory(typeof(TextBlock));
        tb.SetBinding(TextBlock.TextProperty, new Binding("Label"));
        tb.SetBinding(TextBlock.FontWeightProperty, new Binding("RowFontWeight"));
        tb.SetBinding(TextBlock.FontStyleProperty, new Binding("RowFontStyle"));
        tb.SetBinding(TextBlock.FontSizeProperty, new Binding("LabelFontSize"));
        tb.SetBinding(UIElement.VisibilityProperty, new Binding("LabelReadOnlyVisibility"));
        tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        tb.SetBinding(TextBlock.PaddingProperty, new Binding("LabelPadding"));
        tb.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
        // handledEventsToo makes this handler run even when another element has already marked the
        // mouse press handled.
        tb.AddHandler(UIElement.MouseLeftButtonDownEvent,
            new MouseButtonEventHandler(LabelCell_MouseLeftButtonDown), handledEventsToo: true);

        var menuBtn = new FrameworkElementFactory(typeof(Button));
        menuBtn.SetValue(ContentControl.ContentProperty, "⋮");
        menuBtn.SetValue(FrameworkElement.WidthProperty, 22.0);
        menuBtn.SetValue(FrameworkElement.HeightProperty, 20.0);
        menuBtn.SetValue(Control.PaddingProperty, new Thickness(0));
        menuBtn.SetValue(Control.FontSizeProperty, 13.0);
        menuBtn.SetValue(Control.FontWeightProperty, System.Windows.FontWeights.Bold);
        menuBtn.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        // A non-focusable button does not take keyboard focus away from the grid cell when it is
        // clicked.
        menuBtn.SetValue(UIElement.FocusableProperty, false);
        menuBtn.SetValue(FrameworkElement.ToolTipProperty, "Mallåtgärder (kr/m²)");
        menuBtn.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
        menuBtn.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        menuBtn.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
        menuBtn.SetValue(DockPanel.DockProperty, Dock.Right);
        menuBtn.SetBinding(UIElement.VisibilityProperty,
            new Binding("ShowKvmTemplateSectionMenu") { Converter = BoolToVis });
        menuBtn.AddHandler(Button.ClickEvent, new RoutedEventHandler(KvmTemplateSectionMenuButton_Click));

        var mallLink = new FrameworkElementFactory(typeof(Button));
        mallLink.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        mallLink.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        mallLink.SetValue(Control.PaddingProperty, new Thickness(0));
        mallLink.SetValue(UIElement.FocusableProperty, false);
        mallLink.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        mallLink.SetValue(FrameworkElement.ToolTipProperty, "Redigera mallen");
        mallLink.SetBinding(UIElement.VisibilityProperty,
            new Binding("ShowKvmTemplateLinkIndicator") { Converter = BoolToVis });
        mallLink.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        mallLink.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        mallLink.SetValue(DockPanel.DockProperty, Dock.Right);
        mallLink.AddHandler(Button.ClickEvent, new RoutedEventHandler(KvmTemplateLinkIndicator_Click));

        var innerPanel = new FrameworkElementFactory(typeof(StackPanel));
        innerPanel.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        var linkMark = new FrameworkElementFactory(typeof(TextBlock));
        linkMark.SetValue(TextBlock.TextProperty, "\uE71B");
        linkMark.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe MDL2 Assets"));
        linkMark.SetValue(TextBlock.FontSizeProperty, 10.5);
        linkMark.SetValue(TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x75, 0x75, 0x75)));
        linkMark.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        linkMark.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 0));
        var linkLbl = new FrameworkElementFactory(typeof(TextBlock));
        linkLbl.SetBinding(TextBlock.TextProperty, new Binding("KvmTemplateLinkMallLabel"));
        linkLbl.SetValue(TextBlock.FontStyleProperty, System.Windows.FontStyles.Italic);
        linkLbl.SetValue(TextBlock.FontSizeProperty, 10.5);
        linkLbl.SetValue(TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x75, 0x75, 0x75)));
        linkLbl.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        innerPanel.AppendChild(linkMark);
        innerPanel.AppendChild(linkLbl);
        mallLink.AppendChild(innerPanel);

        // Both buttons are docked right and added before the label. DockPanel's last child fills
        // the remaining width, so the label takes the space left of them.
        dock.AppendChild(menuBtn);
        dock.AppendChild(mallLink);
        dock.AppendChild(tb);

        stack.AppendChild(dock);

        var pcHost = new FrameworkElementFactory(typeof(Border));
        pcHost.SetBinding(UIElement.VisibilityProperty, new Binding("ProcentkurvorNameEditorVisibility"));
        pcHost.SetValue(Border.BackgroundProperty,
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0xF5, 0xE9)));
        pcHost.SetValue(Border.BorderThicknessProperty, new Thickness(0));
        pcHost.SetValue(Border.PaddingProperty, new Thickness(4, 1, 4, 1));
        pcHost.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        pcHost.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 1, 4, 1));

        var pcTb = new FrameworkElementFactory(typeof(TextBox));
        // TwoWay with LostFocus writes the edited name back to the row only when the box loses
        // focus. The LostFocus handler attached below runs on that same event.
        pcTb.SetBinding(TextBox.TextProperty, new Binding("ProcentkurvorRowLabel")
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.LostFocus
        });
        pcTb.SetBinding(Control.FontSizeProperty, new Binding("LabelFontSize"));
        pcTb.SetValue(Control.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
        pcTb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        pcTb.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        pcTb.SetValue(Control.PaddingProperty, new Thickness(4, 2, 4, 2));
        pcTb.SetValue(Control.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        pcTb.AddHandler(UIElement.LostFocusEvent,
            new RoutedEventHandler(ProcentkurvorNameTextBox_LostFocus));
        pcHost.AppendChild(pcTb);
        stack.AppendChild(pcHost);

        // Hyperlänk under etiketten i kolumn A.
        var overblickHyperlink = new FrameworkElementFactory(typeof(TextBlock));
        // Shows the same Label as the plain text block, but its visibility comes from a separate
        // row property, so a row can present its label as a link instead.
        overblickHyperlink.SetBinding(UIElement.VisibilityProperty, new Binding("OverblickVagnHyperlinkVisibility"));
        overblickHyperlink.SetBinding(TextBlock.TextProperty, new Binding("Label"));
        overblickHyperlink.SetValue(TextBlock.ForegroundProperty,
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0B, 0x57, 0xD0)));
        overblickHyperlink.SetValue(TextBlock.TextDecorationsProperty, System.Windows.TextDecorations.Underline);
        overblickHyperlink.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        overblickHyperlink.SetValue(TextBlock.PaddingProperty, new Thickness(8, 2, 4, 2));
        overblickHyperlink.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        overblickHyperlink.SetValue(TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
        overblickHyperlink.SetBinding(TextBlock.FontSizeProperty, new Binding("LabelFontSize"));
        overblickHyperlink.SetBinding(TextBlock.FontWeightProperty, new Binding("RowFontWeight"));
        // As with the plain label, handledEventsToo lets the click reach this handler even if the
        // press is already handled.
        overblickHyperlink.AddHandler(UIElement.MouseLeftButtonDownEvent,
            new MouseButtonEventHandler(OverblickVagnHyperlink_MouseLeftButtonDown), handledEventsToo: true);
        stack.AppendChild(overblickHyperlink);

        dt.VisualTree = stack;
        return dt;
    }

    /// <summary>Rubriken för kolumn A, med kundens vattenmärke när distributionen är kundmärkt.</summary>
    private object CreateLabelColumnHeader(bool isOverblickValdaVagnar)
    {
        // The header is either the row chooser, with the customer watermark stacked below it when
        // branded, or just the watermark. An unbranded, non-chooser header is an empty string.
        var dis = DistributionIdentityService.Instance;
        if (isOverblickValdaVagnar)
        {
            var mainPart = CreateOverblickValdaVagnarHeader();
            if (!dis.IsCustomerBranded)
                return mainPart;
            var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            stack.Children.Add(mainPart);
            stack.Children.Add(CreateCustomerWatermarkTextBlock(dis.CustomerDisplayName));
            return stack;
        }

        if (!dis.IsCustomerBranded)
            return "";

        return CreateCustomerWatermarkTextBlock(dis.CustomerDisplayName);
    }

    /// <summary>
    /// The watermark is not hit-test visible, so clicks pass through it to the header underneath.
    /// </summary>
    private static TextBlock CreateCustomerWatermarkTextBlock(string customerDisplayName) =>
        new()
        {
            Text = customerDisplayName,
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.Normal,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9E, 0x9E, 0x9E)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(2, 0, 2, 2),
            IsHitTestVisible = false
        };

    /// <summary>Väljare för vilken rad som visas i rubriken för kolumn A; valet sparas i planens inställningar.</summary>
    private FrameworkElement CreateOverblickValdaVagnarHeader()
    {
        var combo = new System.Windows.Controls.ComboBox
        {
            MinWidth = 230,
            MaxWidth = 248,
            Margin = new Thickness(4, 2, 4, 2),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        combo.FontWeight = System.Windows.FontWeights.Normal;

        // Without a plan, an empty chooser is returned so the header still has its normal size.
        if (_vm.Plan is null)
            return combo;

        // The choices are rebuilt from the current model and plan each time the header is created.
        var nm = NameRegistry.Build(_vm.Model, _vm.Plan);
        var choices = OverblickValdaVagnarViewModel.BuildAvailableRowChoices(_vm.Model, nm);
        combo.ItemsSource = choices;
        combo.DisplayMemberPath = "Label";
        combo.SelectedValuePath = "Id";

        // A null saved id becomes empty. Any saved id not among the choices falls back to the
        // fixed default id.
        var saved = _vm.Plan.Settings.OverblickValdaVagnarSelectedRowId ?? "";
        var selected = choices.Any(c => c.Id == saved)
            ? saved
            : "fastighet_dir_avk";
        // The initial value is set before SelectionChanged is attached, so restoring the saved
        // choice does not write back to the plan settings.
        combo.SelectedValue = selected;
        combo.SelectionChanged += (s, _) =>
        {
            // Empty or non-string selections are ignored, so clearing the combo never stores an
            // empty id.
            if (s is System.Windows.Controls.ComboBox cb
                && cb.SelectedValue is string id
                && !string.IsNullOrEmpty(id))
            {
                _vm.SetOverblickValdaVagnarSelectedRowId(id);
            }
        };

        return combo;
    }

    private void OverblickVagnHyperlink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not RowViewModel row)
            return;
        // The owning pane is activated before the row action runs, so that action happens with the
        // clicked pane already active.
        ActivatePaneContainingElement(fe);
        row.OnOverblickVagnHyperlinkClicked();
        e.Handled = true;
    }

    private void ActivatePaneContainingElement(DependencyObject start)
    {
        // Walks up the visual tree to the nearest DataGrid and stops there, even when that grid is
        // not one of the pane grids. A matching pane grid is activated by its index in _paneGrids,
        // unless it is already the first active pane. If no pane is active, FindIndex gives -1 and
        // the matched pane is always activated.
        DependencyObject? current = start;
        while (current is not null)
        {
            if (current is DataGrid grid)
            {
                for (var i = 0; i < _paneGrids.Count; i++)
                {
                    if (ReferenceEquals(_paneGrids[i], grid))
                    {
                        if (i != _vm.Panes.ToList().FindIndex(p => p.IsActive))
                            _vm.SetActivePaneIndex(i);
                        return;
                    }
                }

                return;
            }

            current = VisualTreeHelper.GetParent(current);
        }
    }
}
