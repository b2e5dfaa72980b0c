/*
 * Extends the main window's code-behind with the spreadsheet grid's extra columns, its right-click
 * menu, a popup editor for cell comments, patch saving and undo and clipboard menu commands.
 * Column positions are computed from the first plan-year column and the view model's year columns,
 * and the code-built cell templates route button and link clicks to the view model with the row
 * view model taken from the clicked element's DataContext. A right click first activates the pane
 * and selects the cell under the pointer, so the menu-opened handler and every menu command read
 * that same cell from the active grid through TryGetSpreadsheetClipboardCell. The comment editor
 * keeps its target row, year and popup in shared fields from opening until DetachCellCommentEditor
 * clears them, whether it is closed by keys or by losing focus.
 */
using Microsoft.Win32;
using Valravan.Welvoria.UI.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Valravan.Welvoria.UI.Views;

public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
{
    /// <summary>
    /// Index för den avslutande ➡-kolumnen: efter första plan-årskolumnen och alla plan-år.
    /// </summary>
    private int FillRightColumnIndex()
    {
        // Without a plan there is no fill-right column, so -1 is returned. With a plan it sits
        // right after the last year column: first plan-year column 3 and 5 year columns give 3 + 5
        // = 8.
        if (!_vm.HasPlan)
            return -1;
        return FirstPlanYearColumnIndex() + _vm.YearColumns.Count;
    }

    private int AoRateCurveActionsColumnIndex()
    {
        // The curve-action column follows the year columns and, only when a plan exists, the
        // fill-right column as well: first plan-year column 3 and 5 year columns give 9 with a
        // plan and 8 without.
        return FirstPlanYearColumnIndex()
            + _vm.YearColumns.Count
            + (_vm.HasPlan ? 1 : 0);
    }

    /// <summary>
    /// Index i <see cref="DataGrid.Columns"/> för kolumnen; faller tillbaka på kolumnens DisplayIndex.
    /// </summary>
    private int ColumnIndexInGrid(DataGridColumn col)
    {
        if (col == null)
            return -1;
        // IndexOf finds the column by reference, which is the normal case.
        int idx = _activeGrid.Columns.IndexOf(col);
        if (idx >= 0)
            return idx;
        // Fallback: return the position in Columns of the first column whose DisplayIndex equals
        // the given column's.
        int disp = col.DisplayIndex;
        for (int i = 0; i < _activeGrid.Columns.Count; i++)
        {
            if (_activeGrid.Columns[i].DisplayIndex == disp)
                return i;
        }
        // -1 means the column could not be placed; TryGetSpreadsheetClipboardCell treats that as
        // no usable cell.
        return -1;
    }

    // ── DataGrid template helpers ──────────────────────────────────────────

    private DataTemplate CreateSummaCellTemplate()
    {
        // Built in code with FrameworkElementFactory; every binding resolves against the cell's
        // DataContext, the row item, so background, text, font size and weight all come from the
        // row view model.
        var dt = new DataTemplate();
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("SummaCellBackground"));

        var tb = new FrameworkElementFactory(typeof(TextBlock));
        tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("SummaDisplay"));
        tb.SetValue(TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
        tb.SetValue(TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        tb.SetValue(TextBlock.PaddingProperty, new Thickness(6, 2, 6, 2));
        tb.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI"));
        tb.SetBinding(TextBlock.FontSizeProperty, new System.Windows.Data.Binding("CellFontSize"));
        tb.SetBinding(TextBlock.FontWeightProperty, new System.Windows.Data.Binding("CellFontWeight"));
        tb.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);

        border.AppendChild(tb);
        dt.VisualTree = border;
        return dt;
    }

    private DataTemplate CreateFillRightCellTemplate()
    {
        // The template is a single button showing an arrow; its tooltip describes copying the
        // cell's value or formula to the input cells to its right.
        var dt = new DataTemplate();
        var btn = new FrameworkElementFactory(typeof(Button));
        btn.SetValue(ContentControl.ContentProperty, "➡");
        btn.SetValue(Control.FontSizeProperty, 13.0);
        btn.SetValue(Control.PaddingProperty, new Thickness(2, 0, 2, 0));
        btn.SetValue(FrameworkElement.MinWidthProperty, 28.0);
        btn.SetValue(FrameworkElement.HeightProperty, 22.0);
        btn.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        btn.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        // Not focusable, so clicking the button does not move keyboard focus onto it.
        btn.SetValue(UIElement.FocusableProperty, false);
        btn.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
        btn.SetValue(Control.BackgroundProperty, new SolidColorBrush(Color.FromRgb(232, 245, 233)));
        btn.SetValue(Control.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(76, 175, 80)));
        btn.SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(30, 58, 95)));
        btn.SetValue(FrameworkElement.ToolTipProperty, "Kopiera cellens värde eller formel till alla inmatningsceller till höger på denna rad");
        // Each row decides through its own view model property whether the arrow is shown.
        btn.SetBinding(
            UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(RowViewModel.FillRightButtonVisibility)));
        // The click goes to FillRightButton_Click with the button as sender, so the row is
        // reachable through the button's DataContext.
        btn.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(FillRightButton_Click));

        dt.VisualTree = btn;
        return dt;
    }

    /// <summary>
    /// Stacks three independently visible parts: a bulk-action button row, a per-row curve link and
    /// a vacancy-curve link, each with its own Visibility binding, so a row can show any
    /// combination of them.
    /// </summary>
    private DataTemplate CreateAoRateCurveActionCellTemplate()
    {
        var dt = new DataTemplate();
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Vertical);
        panel.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 2, 4, 2));

        var button = new FrameworkElementFactory(typeof(Button));
        // The glyph comes from the Segoe MDL2 Assets icon font set on the next line.
        button.SetValue(ContentControl.ContentProperty, "\uE70F");
        button.SetValue(Control.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        button.SetValue(Control.FontSizeProperty, 12.0);
        button.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
        button.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        button.SetValue(Control.PaddingProperty, new Thickness(6, 2, 6, 2));
        button.SetValue(FrameworkElement.MinHeightProperty, 22.0);
        button.SetValue(UIElement.FocusableProperty, false);
        button.SetBinding(
            FrameworkElement.ToolTipProperty,
            new System.Windows.Data.Binding(nameof(RowViewModel.AoRateCurveBulkTooltip)));
        // The bulk button acts on the row's whole section, unlike the link below, which acts on a
        // single row.
        button.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(AoRateCurveBulkButton_Click));

        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetValue(TextBlock.TextProperty, "Vald kurva");
        label.SetValue(TextBlock.FontStyleProperty, System.Windows.FontStyles.Italic);
        label.SetValue(TextBlock.FontSizeProperty, 10.5);
        label.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(85, 85, 85)));
        label.SetValue(TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));

        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        // The button and its fixed "Vald kurva" label are hidden and shown together through this
        // row panel.
        row.SetBinding(
            UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(RowViewModel.AoRateCurveBulkButtonVisibility)));
        row.AppendChild(button);
        row.AppendChild(label);

        // A Border serves as the link; its Transparent background, unlike a null one, makes the
        // whole padded area receive mouse clicks.
        var link = new FrameworkElementFactory(typeof(Border));
        link.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        link.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
        link.SetValue(Border.PaddingProperty, new Thickness(0, 2, 0, 2));
        link.SetValue(FrameworkElement.ToolTipProperty, "Klicka för att välja procentkurva för den här raden.");
        link.SetBinding(
            UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(RowViewModel.AoRateCurveLinkButtonVisibility)));
        // Border has no Click event, so the left mouse button press is handled instead.
        link.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(AoRateCurveLink_MouseLeftButtonDown));

        var linkText = new FrameworkElementFactory(typeof(TextBlock));
        linkText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(RowViewModel.AoRateCurveLinkText)));
        linkText.SetValue(TextBlock.FontSizeProperty, 10.5);
        linkText.SetValue(TextBlock.FontStyleProperty, System.Windows.FontStyles.Italic);
        linkText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(85, 85, 85)));
        linkText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        linkText.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI"));
        link.AppendChild(linkText);

        // Built like the curve link above, but with its own visibility, text, colour and handler.
        var vacancyLink = new FrameworkElementFactory(typeof(Border));
        vacancyLink.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        vacancyLink.SetValue(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand);
        vacancyLink.SetValue(Border.PaddingProperty, new Thickness(0, 2, 0, 2));
        vacancyLink.SetValue(FrameworkElement.ToolTipProperty, "Klicka för att välja vakanskurva.");
        vacancyLink.SetBinding(
            UIElement.VisibilityProperty,
            new System.Windows.Data.Binding(nameof(RowViewModel.VacancyCurveLinkVisibility)));
        vacancyLink.AddHandler(
            UIElement.MouseLeftButtonDownEvent,
            new MouseButtonEventHandler(VacancyCurveLink_MouseLeftButtonDown));

        var vacancyText = new FrameworkElementFactory(typeof(TextBlock));
        vacancyText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(RowViewModel.VacancyCurveLinkText)));
        vacancyText.SetValue(TextBlock.FontSizeProperty, 10.5);
        vacancyText.SetValue(TextBlock.FontStyleProperty, System.Windows.FontStyles.Italic);
        vacancyText.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(26, 106, 154)));
        vacancyText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        vacancyText.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI"));
        vacancyLink.AppendChild(vacancyText);

        panel.AppendChild(row);
        panel.AppendChild(link);
        panel.AppendChild(vacancyLink);

        dt.VisualTree = panel;
        return dt;
    }

    private void VacancyCurveLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Works on the current sheet as a whole, so the clicked row's DataContext is not read.
        _vm.PickVacancyCurveForCurrentSheet();
        // Marking the press handled stops it from bubbling on to the grid as an ordinary cell
        // click.
        e.Handled = true;
    }

    private void AoRateCurveBulkButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the sender is a Button whose DataContext is a RowViewModel.
        if (sender is not Button { DataContext: RowViewModel row })
            return;

        // The view model applies the choice to the section the row belongs to.
        _vm.PickAoRateCurveForSection(row);
    }

    private void AoRateCurveLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border { DataContext: RowViewModel row })
            return;

        // Unlike the bulk button, this picks a curve for the clicked row only.
        _vm.PickAoRateCurveForRow(row);
        e.Handled = true;
    }

    private void ProcentkurvorAddButton_Click(object sender, RoutedEventArgs e)
    {
        // The add request needs the row's section type id; a null or empty id adds nothing, but
        // the click is still marked handled.
        if (sender is Button { DataContext: RowViewModel row })
        {
            string? secType = row.ProcentkurvorSectionTypeId;
            if (!string.IsNullOrEmpty(secType))
                _vm.AddProcentkurvorCurveInSection(secType);
        }
        e.Handled = true;
    }

    private void ProcentkurvorRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // The view model decides whether this row can be removed; the click is handled either way.
        if (sender is Button { DataContext: RowViewModel row })
            _vm.TryRemoveProcentkurvorCurveRow(row);
        e.Handled = true;
    }

    private void _activeGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The clicked pane becomes active first, as a left click makes it, so the menu acts on a
        // cell of its own grid.
        if (sender is DataGrid dg)
            TryActivatePane(_paneGrids.IndexOf(dg));
        // Look up the visual tree from the originally clicked element to find the containing DataGridCell.
        System.Windows.DependencyObject? d = e.OriginalSource as System.Windows.DependencyObject;
        // The loop ends at null when the click was not inside a cell, for example on a header or
        // empty space, and then the selection is left as it was.
        while (d != null && d is not DataGridCell)
        {
            d = System.Windows.Media.VisualTreeHelper.GetParent(d);
        }

        // Selecting the cell here, before the menu opens, is what lets the menu-opened handler and
        // the menu commands read this cell. The event is not marked handled, so the context menu
        // still opens.
        if (d is DataGridCell cell && cell.DataContext is RowViewModel rowVm && cell.Column != null)
        {
            SelectSpreadsheetCell(rowVm, cell.Column);
        }
    }

    /// <summary>
    /// The state shared by all items is computed once, then each MenuItem is updated by its string
    /// Tag; items with any other tag, such as copy, are left as they are.
    /// </summary>
    private void _activeGrid_ContextMenuOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;

        bool canEdit = CanEditCurrentClipboardCell();
        bool goldenActive = _vm.GoldenKundfilActive;
        bool cellHasComment = false;
        // A comment is only looked up when the selected cell maps to a data year; otherwise
        // cellHasComment stays false.
        if (TryGetSpreadsheetClipboardCell(out var rowForComment, out _, out var yearForComment) &&
            yearForComment.HasValue)
        {
            cellHasComment = rowForComment!.HasCellComment(yearForComment.Value);
        }

        foreach (var obj in menu.Items)
        {
            if (obj is MenuItem mi && mi.Tag is string tag)
            {
                if (tag == "undo")
                {
                    mi.IsEnabled = _vm.CanUndoLastCellEdit;
                    continue;
                }

                // Cut and paste change cells, so they follow editability; undo follows only the
                // view model's undo state.
                if (tag == "cut" || tag == "paste")
                {
                    mi.IsEnabled = canEdit;
                    continue;
                }

                // Create is visible on editable cells but enabled only when the cell has no
                // comment yet and the view is not read-only. For an editable cell that already has
                // one, create shows disabled while edit and remove are enabled.
                if (tag == "comment_create")
                {
                    mi.Visibility = canEdit ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    mi.IsEnabled = canEdit && !cellHasComment && !_vm.IsReadOnly;
                    continue;
                }

                if (tag == "comment_edit" || tag == "comment_remove")
                {
                    mi.Visibility = canEdit ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    mi.IsEnabled = canEdit && cellHasComment && !_vm.IsReadOnly;
                    continue;
                }

                // The patch item is only shown or hidden; its enabled state is not changed here.
                if (tag == "save_patch")
                {
                    mi.Visibility = goldenActive
                        ? System.Windows.Visibility.Visible
                        : System.Windows.Visibility.Collapsed;
                    continue;
                }
            }

            // The separator uses the same condition, so it appears and disappears together with
            // the patch item.
            if (obj is Separator sep && sep.Tag is string sepTag && sepTag == "patch_sep")
            {
                sep.Visibility = goldenActive
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }
        }
    }

    private void SpreadsheetCommentCreate_Click(object sender, RoutedEventArgs e)
    {
        // Create opens the editor even when the cell has no comment yet, starting from empty text.
        OpenCellCommentEditor(createIfMissing: true);
    }

    private void SpreadsheetCommentEdit_Click(object sender, RoutedEventArgs e)
    {
        // Edit opens nothing when the cell has no comment.
        OpenCellCommentEditor(createIfMissing: false);
    }

    private void SpreadsheetCommentRemove_Click(object sender, RoutedEventArgs e)
    {
        // Removal needs a selected cell that maps to a data year; otherwise the method returns
        // before marking the event handled.
        if (!TryGetSpreadsheetClipboardCell(out var row, out _, out var year) || !year.HasValue)
            return;
        _vm.TryRemoveCellComment(row!, year.Value);
        e.Handled = true;
    }

    private void OpenCellCommentEditor(bool createIfMissing)
    {
        // The editor opens only when the view is not read-only, the selected cell has a data year
        // and that year's cell is editable.
        if (_vm.IsReadOnly)
            return;

        if (!TryGetSpreadsheetClipboardCell(out var row, out var colIndex, out var year) || !year.HasValue)
            return;
        if (!row!.IsCellEditable(year.Value))
            return;

        var existing = row.GetCellComment(year.Value);
        if (!createIfMissing && existing == null)
            return;

        // An editor that is still open is closed without saving, so text typed in it is discarded,
        // not committed to the old cell.
        CloseCellCommentEditor(commit: false);

        // The popup is anchored to the selected cell's container, or to the whole grid when that
        // container is not available.
        var popupTarget = TryGetSelectedDataGridCell() ?? (UIElement)_activeGrid;

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
            BorderBrush = DefaultWindowTitleBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            MinWidth = 180,
            MinHeight = 80,
            Width = 200,
            Height = 100,
            SnapsToDevicePixels = true,
        };

        var editor = new TextBox
        {
            Text = existing ?? "",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        // The thumb is nearly transparent yet still receives the mouse, so it works as an
        // invisible resize grip in the bottom-right corner.
        var resizeGrip = new Thumb
        {
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = System.Windows.Input.Cursors.SizeNWSE,
            Opacity = 0.01,
        };
        resizeGrip.DragDelta += (_, args) =>
        {
            // Sizes are clamped to the minimums: width 200 dragged by -50 gives 150, which becomes
            // 180.
            border.Width = Math.Max(border.MinWidth, border.Width + args.HorizontalChange);
            border.Height = Math.Max(border.MinHeight, border.Height + args.VerticalChange);
        };

        var content = new Grid();
        content.Children.Add(editor);
        content.Children.Add(resizeGrip);
        border.Child = content;

        // StaysOpen = false closes the popup when the user clicks elsewhere; that raises Closed,
        // which commits the text because the commit flag is set below.
        var popup = new Popup
        {
            PlacementTarget = popupTarget,
            Placement = PlacementMode.Right,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = border,
        };

        // These fields tie the open popup to its cell; CommitOpenCellComment reads them and
        // DetachCellCommentEditor clears them.
        _cellCommentPopup = popup;
        _cellCommentEditor = editor;
        _cellCommentRow = row!;
        _cellCommentYear = year.Value;
        _cellCommentCommitOnClose = true;

        // Both handlers are attached before the popup opens so no key press or close is missed.
        editor.PreviewKeyDown += CellCommentEditor_PreviewKeyDown;
        popup.Closed += CellCommentPopup_Closed;
        popup.IsOpen = true;

        // Focusing is queued at Input priority so it runs after the popup has opened; the caret
        // goes to the end of any existing text.
        Dispatcher.BeginInvoke((Action)(() =>
        {
            editor.Focus();
            editor.CaretIndex = editor.Text.Length;
        }), DispatcherPriority.Input);
    }

    private void CellCommentEditor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes without saving. Ctrl+Enter saves and closes, while plain Enter inserts a
        // new line because AcceptsReturn is true.
        if (e.Key == Key.Escape)
        {
            CloseCellCommentEditor(commit: false);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            CloseCellCommentEditor(commit: true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Runs only when the popup closes on its own, such as after an outside click, because
    /// CloseCellCommentEditor detaches this handler before closing the popup.
    /// </summary>
    private void CellCommentPopup_Closed(object? sender, EventArgs e)
    {
        if (_cellCommentCommitOnClose)
            CommitOpenCellComment();
        DetachCellCommentEditor();
    }

    private void CloseCellCommentEditor(bool commit)
    {
        // Without an open editor there is nothing to close.
        if (_cellCommentPopup == null)
            return;
        if (commit)
            CommitOpenCellComment();
        // Clearing the flag and detaching Closed before setting IsOpen to false keep the close
        // from committing the text a second time or committing discarded text.
        _cellCommentCommitOnClose = false;
        var popup = _cellCommentPopup;
        popup.Closed -= CellCommentPopup_Closed;
        popup.IsOpen = false;
        DetachCellCommentEditor();
    }

    private void CommitOpenCellComment()
    {
        if (_cellCommentRow == null || _cellCommentEditor == null)
            return;
        // The editor text is passed as it stands, including empty text; the view model decides
        // what is stored.
        _vm.TrySetCellComment(_cellCommentRow, _cellCommentYear, _cellCommentEditor.Text);
    }

    private void DetachCellCommentEditor()
    {
        if (_cellCommentEditor != null)
            _cellCommentEditor.PreviewKeyDown -= CellCommentEditor_PreviewKeyDown;
        if (_cellCommentPopup != null)
            _cellCommentPopup.Closed -= CellCommentPopup_Closed;
        _cellCommentPopup = null;
        _cellCommentEditor = null;
        _cellCommentRow = null;
        _cellCommentYear = 0;
        // The flag is reset to true so the next editor commits on an outside click by default.
        _cellCommentCommitOnClose = true;
    }

    /// <summary>Den markerade cellen när kommentarsredigeraren öppnas (höger-klick selekterar cellen först).</summary>
    private DataGridCell? TryGetSelectedDataGridCell()
    {
        if (_activeGrid == null)
            return null;

        // The first selected cell wins; CurrentCell is only the fallback when nothing is selected,
        // the same rule TryGetSpreadsheetClipboardCell uses.
        var current = _activeGrid.SelectedCells.Count > 0
            ? _activeGrid.SelectedCells[0]
            : _activeGrid.CurrentCell;
        if (current.Item == null || current.Column == null)
            return null;

        // A row without a generated container, for example one scrolled out of view, yields null,
        // and the caller then anchors to the grid.
        if (_activeGrid.ItemContainerGenerator.ContainerFromItem(current.Item) is not DataGridRow rowContainer)
            return null;

        var presenter = FindDescendant<DataGridCellsPresenter>(rowContainer);
        if (presenter == null)
            return null;

        // The cell container is looked up by the column's position in Columns within that row's
        // cells presenter.
        int colIndex = _activeGrid.Columns.IndexOf(current.Column);
        return presenter.ItemContainerGenerator.ContainerFromIndex(colIndex) as DataGridCell;
    }

    private void SpreadsheetSavePatch_Click(object sender, RoutedEventArgs e)
    {
        // Saving a patch needs a cell with a data year and an active golden customer file; either
        // missing ends the method silently.
        if (!TryGetSpreadsheetClipboardCell(out var row, out var colIndex, out var year) || !year.HasValue)
            return;

        if (!_vm.GoldenKundfilActive)
            return;

        var currentValue = _vm.GetCellStoredValue(row!.SheetId, row.RowId, year.Value);
        // An exact, case-sensitive match on "input_formula" preselects the kr/m² type; every other
        // row type preselects the amount type.
        string preferredType = string.Equals(row.RowType, "input_formula", StringComparison.Ordinal)
            ? SavePatchDialog.TypeKrM2
            : SavePatchDialog.TypeBelopp;
        string sheetLabel = _vm.GetSheetLabel(row.SheetId);

        var dlg = new SavePatchDialog
        {
            Owner = this,
            InfoText = $"Blad: {sheetLabel}\nRad: {row.RowId}  År: {year.Value}",
            Value = currentValue,
            SelectedType = preferredType,
        };
        // ShowDialog blocks until the dialog closes; nothing is saved unless it was confirmed.
        dlg.ShowDialog();
        if (!dlg.Confirmed)
            return;

        // The type and value the user left in the dialog are saved, which may differ from the
        // preselected ones.
        _vm.SaveGoldenKundfilPatch(sheetLabel, row.RowId, year.Value, dlg.SelectedType, dlg.Value);
    }

    /// <summary>
    /// Klipper ut markeringen i bladytan om den är redigerbar.
    /// </summary>
    private void SpreadsheetClipboardCut_Click(object sender, RoutedEventArgs e)
    {
        CutSpreadsheetSelectionIfEditable();
        e.Handled = true;
    }

    private void SpreadsheetUndo_Click(object sender, RoutedEventArgs e)
    {
        // The grid is refreshed only when the undo actually reverted an edit.
        if (_vm.UndoLastCellEdit())
            DeferredGridRefresh();
        e.Handled = true;
    }

    /// <summary>Ångrar senaste cellredigering (utanför textfält).</summary>
    private bool TryUndoLastCellEdit()
    {
        // Returns false, undoing nothing, while a cell is being edited or any text box has
        // keyboard focus, leaving undo inside text fields to those controls.
        if (_isEditing)
            return false;
        if (Keyboard.FocusedElement is TextBoxBase)
            return false;
        // CanUndoLastCellEdit is checked first so UndoLastCellEdit is only called when there is
        // something to undo.
        if (!_vm.CanUndoLastCellEdit)
            return false;
        if (!_vm.UndoLastCellEdit())
            return false;
        DeferredGridRefresh();
        return true;
    }

    private void SpreadsheetClipboardCopy_Click(object sender, RoutedEventArgs e)
    {
        CopySpreadsheetSelectionToClipboard();
        e.Handled = true;
    }

    private void SpreadsheetClipboardPaste_Click(object sender, RoutedEventArgs e)
    {
        PasteIntoSpreadsheetSelectionIfEditable();
        e.Handled = true;
    }

    private bool TryGetSpreadsheetClipboardCell(
        out RowViewModel? row,
        out int colIndex,
        out int? dataYear)
    {
        // All outputs get defaults first, so every false return leaves a null year and -1 for the
        // column unless set before that point.
        row = null;
        colIndex = -1;
        dataYear = null;
        var current = _activeGrid.SelectedCells.Count > 0
            ? _activeGrid.SelectedCells[0]
            : _activeGrid.CurrentCell;
        if (current.Item is not RowViewModel rv || current.Column == null)
            return false;
        row = rv;
        colIndex = ColumnIndexInGrid(current.Column);
        // When the column cannot be placed, false is returned although row has already been set.
        if (colIndex < 0)
            return false;
        // The result can be true with a null year when the column maps to no data year, which is
        // why callers that need a year also check HasValue.
        if (TryGetDataYearFromColumnIndex(rv, colIndex, out int y))
            dataYear = y;
        return true;
    }
}
