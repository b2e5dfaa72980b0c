/*
 * Builds the cell visuals for the main window's data grids in code with FrameworkElementFactory,
 * and handles the clicks those cells raise. Each display template binds its colours, tooltip and
 * comment marker to the row view model through multi-value converters. The edit templates fill a
 * borderless TextBox when it loads, either with a pending typed character or with the view model's
 * edit text. They also record that box in _cellEditingTextBox and push its text to the formula
 * bar. The toggle-cell handlers locate the owning pane grid, activate it, change the row's mode
 * through the view model and then ask for a deferred grid refresh. The column-index helpers
 * compute where the Ib and plan-year columns start from which optional columns are shown.
 */
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MahApps.Metro.Controls;
using Microsoft.Web.WebView2.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Microsoft.Win32;
using Valravan.Welvoria.UI.Diagnostics;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Display template for the pre-year column: a Grid that stacks a coloured Border holding
        /// right-aligned text, with the comment triangle added after it so it draws on top of the
        /// Border in the top-right corner.
        /// </summary>
        private DataTemplate CreatePreYearCellTemplate()
        {
            var template = new DataTemplate();
            var gridFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            var borderFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            var bgMb = new MultiBinding { Mode = BindingMode.OneWay, Converter = new IbColumnCellBackgroundMultiConverter() };
            // An empty Binding passes the whole row object (the DataContext) to the converter, and
            // the PreYearDisplay binding passes the value shown in the cell.
            bgMb.Bindings.Add(new Binding());
            bgMb.Bindings.Add(new Binding(nameof(RowViewModel.PreYearDisplay)));
            borderFactory.SetBinding(System.Windows.Controls.Border.BackgroundProperty, bgMb);
            var textBlockFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            var fgMb = new MultiBinding { Mode = BindingMode.OneWay, Converter = new IbColumnCellForegroundMultiConverter() };
            fgMb.Bindings.Add(new Binding());
            fgMb.Bindings.Add(new Binding(nameof(RowViewModel.PreYearDisplay)));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty, fgMb);
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding(nameof(RowViewModel.PreYearDisplay)));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.FontSizeProperty, new Binding(nameof(RowViewModel.CellFontSize)));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.FontWeightProperty, new Binding(nameof(RowViewModel.CellFontWeight)));
            textBlockFactory.SetValue(System.Windows.Controls.TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            textBlockFactory.SetValue(System.Windows.Controls.TextBlock.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            textBlockFactory.SetValue(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(6, 2, 6, 2));
            textBlockFactory.SetValue(System.Windows.Controls.TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
            borderFactory.AppendChild(textBlockFactory);
            // CommentNotifyVersion is bound only so that a change to it makes WPF re-run the
            // tooltip converter when a comment is added or removed.
            var borderTipMb = new MultiBinding { Mode = BindingMode.OneWay, Converter = new IbCellHoverTooltipMultiConverter() };
            borderTipMb.Bindings.Add(new Binding());
            borderTipMb.Bindings.Add(new Binding(nameof(RowViewModel.PreYearDisplay)));
            borderTipMb.Bindings.Add(new Binding(nameof(RowViewModel.CommentNotifyVersion)));
            borderFactory.SetBinding(System.Windows.FrameworkElement.ToolTipProperty, borderTipMb);
            gridFactory.AppendChild(borderFactory);
            // forIbColumn: true selects the Ib comment-visibility converter; the year argument
            // keeps its default of 0 and is not used on that path.
            gridFactory.AppendChild(CreateCellCommentTriangleFactory(forIbColumn: true));
            template.VisualTree = gridFactory;
            return template;
        }

        /// <summary>
        /// Edit template for the pre-year column: a borderless TextBox whose content is set once in
        /// its Loaded handler rather than through a binding.
        /// </summary>
        private DataTemplate CreatePreYearEditTemplate()
        {
            var template = new DataTemplate();
            var textBoxFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBox));
            textBoxFactory.SetValue(System.Windows.Controls.TextBox.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            textBoxFactory.SetValue(System.Windows.Controls.TextBox.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
            textBoxFactory.SetBinding(System.Windows.Controls.TextBox.FontSizeProperty, new Binding(nameof(RowViewModel.CellFontSize)));
            var fgMb = new MultiBinding { Mode = BindingMode.OneWay, Converter = new IbColumnCellForegroundMultiConverter() };
            fgMb.Bindings.Add(new Binding());
            fgMb.Bindings.Add(new Binding(nameof(RowViewModel.PreYearDisplay)));
            textBoxFactory.SetBinding(System.Windows.Controls.TextBox.ForegroundProperty, fgMb);
            textBoxFactory.SetValue(System.Windows.Controls.TextBox.BorderThicknessProperty, new Thickness(0));
            textBoxFactory.SetValue(System.Windows.Controls.TextBox.PaddingProperty, new Thickness(4, 1, 4, 1));
            // Loaded runs when the editing TextBox enters the visual tree, which is when the cell
            // switches into edit mode. Everything here needs a RowViewModel DataContext; without
            // one the box stays empty and unfocused.
            textBoxFactory.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
            {
                if (s is System.Windows.Controls.TextBox tb && tb.DataContext is RowViewModel row)
                {
                    AttachCellAutoComplete(tb);
                    // A non-null _pendingEditChar means a typed character started the edit. The
                    // box then holds just that character with the caret after it, and the field is
                    // cleared so the next edit does not reuse it.
                    if (_pendingEditChar != null)
                    {
                        tb.Text = _pendingEditChar;
                        tb.CaretIndex = tb.Text.Length;
                        _pendingEditChar = null;
                    }
                    else
                    {
                        // The pre-year cell has no fixed year of its own, so the row's PrePlanYear
                        // is the year passed to GetCellEditText.
                        int preYear = row.PrePlanYear;
                        tb.Text = _vm.GetCellEditText(row, preYear);
                        // Selecting all lets the first keystroke replace the loaded value.
                        tb.SelectAll();
                    }
                    tb.Focus();
                    // Stored so other window code can reach the active editor. The formula bar is
                    // then synced with whatever text the box now holds.
                    _cellEditingTextBox = tb;
                    SyncFormulaBarFromCell(tb.Text);
                }
            }));
            template.VisualTree = textBoxFactory;
            return template;
        }

        /// <summary>
        /// Display template for one plan-year column; year is captured by every converter so that
        /// each year column gets its own template instance.
        /// </summary>
        private DataTemplate CreateYearDisplayTemplate(int year)
        {
            var template = new DataTemplate();
            var gridFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Grid));
            var borderFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            var yearPlanBgMb = new MultiBinding { Mode = BindingMode.OneWay, Converter = new YearPlanCellBackgroundMultiConverter(year) };
            yearPlanBgMb.Bindings.Add(new Binding());
            // Indexer binding path into the row, for example year 2025 gives "Item[2025]". The
            // IsInputMode binding re-evaluates the background when the row switches mode.
            yearPlanBgMb.Bindings.Add(new Binding("Item[" + year + "]"));
            yearPlanBgMb.Bindings.Add(new Binding(nameof(RowViewModel.IsInputMode)));
            borderFactory.SetBinding(System.Windows.Controls.Border.BackgroundProperty, yearPlanBgMb);
            var yearBorderTipMb = new MultiBinding { Mode = BindingMode.OneWay, Converter = new YearCellHoverTooltipMultiConverter(year) };
            yearBorderTipMb.Bindings.Add(new Binding());
            yearBorderTipMb.Bindings.Add(new Binding("Item[" + year + "]"));
            yearBorderTipMb.Bindings.Add(new Binding(nameof(RowViewModel.CommentNotifyVersion)));
            borderFactory.SetBinding(System.Windows.FrameworkElement.ToolTipProperty, yearBorderTipMb);
            borderFactory.AppendChild(CreateYearDisplayTextBlockFactory(year));
            gridFactory.AppendChild(borderFactory);
            gridFactory.AppendChild(CreateCellCommentTriangleFactory(forIbColumn: false, year: year));
            template.VisualTree = gridFactory;
            return template;
        }

        /// <summary>
        /// Builds the small comment marker laid over a cell. It uses the shared
        /// CellCommentTriangleGeometry and CellCommentTriangleBrush and is pinned 1 pixel in from
        /// the top-right corner.
        /// </summary>
        private static FrameworkElementFactory CreateCellCommentTriangleFactory(bool forIbColumn, int year = 0)
        {
            var triFactory = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            triFactory.SetValue(System.Windows.Shapes.Path.DataProperty, CellCommentTriangleGeometry);
            triFactory.SetValue(System.Windows.Shapes.Shape.FillProperty, CellCommentTriangleBrush);
            triFactory.SetValue(System.Windows.FrameworkElement.WidthProperty, 8.0);
            triFactory.SetValue(System.Windows.FrameworkElement.HeightProperty, 8.0);
            triFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            triFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Top);
            triFactory.SetValue(System.Windows.FrameworkElement.MarginProperty, new Thickness(0, 1, 1, 0));
            // Not hit-testable, so mouse input over the triangle reaches the Border underneath and
            // its tooltip still shows.
            triFactory.SetValue(System.Windows.UIElement.IsHitTestVisibleProperty, false);
            var visMb = new MultiBinding { Mode = BindingMode.OneWay };
            // Ib cells and year cells use different visibility converters; only the year converter
            // receives the year.
            visMb.Converter = forIbColumn ? new IbCellCommentVisibilityMultiConverter() : new YearCellCommentVisibilityMultiConverter(year);
            visMb.Bindings.Add(new Binding());
            visMb.Bindings.Add(new Binding(nameof(RowViewModel.CommentNotifyVersion)));
            triFactory.SetBinding(System.Windows.UIElement.VisibilityProperty, visMb);
            return triFactory;
        }

        /// <summary>
        /// Builds the TextBlock for a year cell. Every visual property is driven by a converter
        /// that receives the row and that year's indexer value, so formatting can differ per row
        /// and per year.
        /// </summary>
        private static FrameworkElementFactory CreateYearDisplayTextBlockFactory(int year)
        {
            var textBlockFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            // Text depends on the row, the year's value and IsInputMode, so switching mode
            // re-renders the text without rebuilding the template.
            var multiBinding = new MultiBinding { Mode = BindingMode.OneWay, Converter = new YearDisplayMultiConverter(year) };
            multiBinding.Bindings.Add(new Binding());
            multiBinding.Bindings.Add(new Binding("Item[" + year + "]"));
            multiBinding.Bindings.Add(new Binding(nameof(RowViewModel.IsInputMode)));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.TextProperty, multiBinding);
            // These MultiBindings set no Mode; the TextBlock properties they target do not bind
            // two-way by default, so they behave one-way.
            var hMb = new MultiBinding { Converter = new VagnHeadingYearCellBlockHorizontalAlignmentConverter(year) };
            hMb.Bindings.Add(new Binding());
            hMb.Bindings.Add(new Binding("Item[" + year + "]"));
            textBlockFactory.SetBinding(System.Windows.FrameworkElement.HorizontalAlignmentProperty, hMb);
            textBlockFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            textBlockFactory.SetValue(System.Windows.Controls.TextBlock.PaddingProperty, new Thickness(6, 2, 6, 2));
            textBlockFactory.SetValue(System.Windows.Controls.TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
            var fsMb = new MultiBinding { Converter = new VagnHeadingYearCellFontSizeConverter(year) };
            fsMb.Bindings.Add(new Binding());
            fsMb.Bindings.Add(new Binding("Item[" + year + "]"));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.FontSizeProperty, fsMb);
            var fsyMb = new MultiBinding { Converter = new VagnHeadingYearCellFontStyleConverter(year) };
            fsyMb.Bindings.Add(new Binding());
            fsyMb.Bindings.Add(new Binding("Item[" + year + "]"));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.FontStyleProperty, fsyMb);
            var fwMb = new MultiBinding { Converter = new VagnHeadingYearCellFontWeightConverter(year) };
            fwMb.Bindings.Add(new Binding());
            fwMb.Bindings.Add(new Binding("Item[" + year + "]"));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.FontWeightProperty, fwMb);
            var twMb = new MultiBinding { Converter = new VagnHeadingYearCellTextWrappingConverter(year) };
            twMb.Bindings.Add(new Binding());
            twMb.Bindings.Add(new Binding("Item[" + year + "]"));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.TextWrappingProperty, twMb);
            var taMb = new MultiBinding { Converter = new VagnHeadingYearCellTextAlignmentConverter(year) };
            taMb.Bindings.Add(new Binding());
            taMb.Bindings.Add(new Binding("Item[" + year + "]"));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.TextAlignmentProperty, taMb);
            // Foreground uses the same three inputs as the Border background in
            // CreateYearDisplayTemplate, so text colour and fill follow the same state.
            var planFgMb = new MultiBinding { Mode = BindingMode.OneWay, Converter = new YearPlanCellForegroundMultiConverter(year) };
            planFgMb.Bindings.Add(new Binding());
            planFgMb.Bindings.Add(new Binding("Item[" + year + "]"));
            planFgMb.Bindings.Add(new Binding(nameof(RowViewModel.IsInputMode)));
            textBlockFactory.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty, planFgMb);
            return textBlockFactory;
        }

        /// <summary>
        /// Edit template for one plan-year column; it mirrors CreatePreYearEditTemplate but uses
        /// the captured year.
        /// </summary>
        private DataTemplate CreateYearEditTemplate(int year)
        {
            var template = new DataTemplate();
            var textBoxFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBox));
            textBoxFactory.SetValue(System.Windows.Controls.TextBox.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Right);
            textBoxFactory.SetValue(System.Windows.Controls.TextBox.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
            textBoxFactory.SetBinding(System.Windows.Controls.TextBox.FontSizeProperty, new Binding(nameof(RowViewModel.CellFontSize)));
            var multiEditFg = new MultiBinding { Mode = BindingMode.OneWay, Converter = new YearPlanCellForegroundMultiConverter(year) };
            multiEditFg.Bindings.Add(new Binding());
            multiEditFg.Bindings.Add(new Binding("Item[" + year + "]"));
            multiEditFg.Bindings.Add(new Binding(nameof(RowViewModel.IsInputMode)));
            textBoxFactory.SetBinding(System.Windows.Controls.TextBox.ForegroundProperty, multiEditFg);
            textBoxFactory.SetValue(System.Windows.Controls.TextBox.BorderThicknessProperty, new Thickness(0));
            textBoxFactory.SetValue(System.Windows.Controls.TextBox.PaddingProperty, new Thickness(4, 1, 4, 1));
            textBoxFactory.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
            {
                // Unlike the pre-year handler, this one runs for any TextBox. A non-RowViewModel
                // DataContext only skips loading the stored edit text.
                if (s is System.Windows.Controls.TextBox tb)
                {
                    AttachCellAutoComplete(tb);
                    if (_pendingEditChar != null)
                    {
                        tb.Text = _pendingEditChar;
                        tb.CaretIndex = tb.Text.Length;
                        _pendingEditChar = null;
                    }
                    else
                    {
                        // If the DataContext is not a row, the box keeps its empty text but is
                        // still selected, focused, recorded and synced to the formula bar.
                        if (tb.DataContext is RowViewModel row)
                            tb.Text = _vm.GetCellEditText(row, year);
                        tb.SelectAll();
                    }
                    tb.Focus();
                    _cellEditingTextBox = tb;
                    SyncFormulaBarFromCell(tb.Text);
                }
            }));
            template.VisualTree = textBoxFactory;
            return template;
        }

        /// <summary>
        /// Cell style shared by the grids: selection is drawn as a 2-pixel coloured border instead
        /// of a filled background, so the colours from the cell templates stay visible.
        /// </summary>
        private static Style CreateCellSelectionStyle()
        {
            var style = new Style(typeof(System.Windows.Controls.DataGridCell));
            var normalFg = new SolidColorBrush(Color.FromRgb(33, 33, 33));
            // Frozen brushes are read-only and can be shared across all cells that use this style.
            normalFg.Freeze();
            var selectionBg = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F));
            selectionBg.Freeze();
            style.Setters.Add(new Setter(System.Windows.Controls.DataGridCell.ForegroundProperty, normalFg));
            style.Setters.Add(new Setter(System.Windows.Controls.DataGridCell.BorderBrushProperty, System.Windows.Media.Brushes.Transparent));
            style.Setters.Add(new Setter(System.Windows.Controls.DataGridCell.BorderThicknessProperty, new Thickness(1)));
            // A null FocusVisualStyle removes the default dashed focus rectangle from cells.
            style.Setters.Add(new Setter(System.Windows.Controls.DataGridCell.FocusVisualStyleProperty, null));
            var selectedTrigger = new Trigger { Property = System.Windows.Controls.DataGridCell.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(System.Windows.Controls.DataGridCell.ForegroundProperty, normalFg));
            // The default selection background is replaced with Transparent, and the foreground is
            // reset to the normal colour, so selected cells keep their template colouring.
            selectedTrigger.Setters.Add(new Setter(System.Windows.Controls.DataGridCell.BackgroundProperty, System.Windows.Media.Brushes.Transparent));
            selectedTrigger.Setters.Add(new Setter(System.Windows.Controls.DataGridCell.BorderBrushProperty, selectionBg));
            selectedTrigger.Setters.Add(new Setter(System.Windows.Controls.DataGridCell.BorderThicknessProperty, new Thickness(2)));
            style.Triggers.Add(selectedTrigger);
            // Sealing makes the style immutable before it is handed out.
            style.Seal();
            return style;
        }

        /// <summary>
        /// Header for the toggle column: an empty Grid whose minimum size keeps the header row and
        /// column from collapsing.
        /// </summary>
        private FrameworkElement CreateToggleHeader()
        {
            return new System.Windows.Controls.Grid { MinHeight = 32, MinWidth = 28 };
        }

        /// <summary>
        /// The cell holds a button and a clickable text label side by side. Each one's visibility is bound separately.
        /// </summary>
        private DataTemplate CreateToggleCellTemplate()
        {
            // A horizontal StackPanel holds the pen button and the plain-input label; each binds
            // its own Visibility, so a row can show one, both or neither.
            var template = new DataTemplate();
            var stackPanel = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
            stackPanel.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
            stackPanel.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            stackPanel.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            var toggleButtonFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Button));
            // The button's content is a glyph from the Segoe MDL2 Assets icon font set just below.
            toggleButtonFactory.SetValue(System.Windows.Controls.Button.ContentProperty, "\uE70F");
            toggleButtonFactory.SetValue(System.Windows.Controls.Button.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe MDL2 Assets"));
            // These two bindings use string paths, not nameof, so a renamed property would only
            // surface as a binding failure at runtime.
            toggleButtonFactory.SetBinding(System.Windows.Controls.Button.BackgroundProperty, new Binding("ToggleCellBackground"));
            toggleButtonFactory.SetBinding(System.Windows.UIElement.VisibilityProperty, new Binding("ToggleColumnVisibility"));
            toggleButtonFactory.SetValue(System.Windows.FrameworkElement.CursorProperty, Cursors.Hand);
            toggleButtonFactory.SetValue(System.Windows.FrameworkElement.WidthProperty, 22.0);
            toggleButtonFactory.SetValue(System.Windows.FrameworkElement.HeightProperty, 22.0);
            toggleButtonFactory.SetValue(System.Windows.Controls.Button.PaddingProperty, new Thickness(0));
            toggleButtonFactory.SetValue(System.Windows.Controls.Button.FontSizeProperty, 12.0);
            // Not focusable, so clicking the button does not take keyboard focus away from the
            // grid. ClickMode.Press fires the click on mouse-down.
            toggleButtonFactory.SetValue(System.Windows.UIElement.FocusableProperty, false);
            toggleButtonFactory.SetValue(System.Windows.Controls.Primitives.ButtonBase.ClickModeProperty, System.Windows.Controls.ClickMode.Press);
            toggleButtonFactory.SetValue(System.Windows.Controls.Button.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC)));
            toggleButtonFactory.SetValue(System.Windows.Controls.Button.BorderThicknessProperty, new Thickness(1));
            toggleButtonFactory.SetValue(FrameworkElement.ToolTipProperty, "Växla mellan inmatningsläge och beräknat läge för rader baserade på kr/kvadratmeter");
            toggleButtonFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            toggleButtonFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            toggleButtonFactory.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(ToggleCellButton_Click));
            var plainInputHintBar = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
            // A Transparent (rather than null) background makes the whole padded Border area
            // receive mouse clicks, not only the text glyphs.
            plainInputHintBar.SetValue(System.Windows.Controls.Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            plainInputHintBar.SetValue(System.Windows.FrameworkElement.CursorProperty, Cursors.Hand);
            plainInputHintBar.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(2, 1, 2, 1));
            plainInputHintBar.SetBinding(System.Windows.UIElement.VisibilityProperty, new Binding(nameof(RowViewModel.PlainInputToggleVisibility)));
            plainInputHintBar.SetBinding(System.Windows.FrameworkElement.ToolTipProperty, new Binding(nameof(RowViewModel.PlainInputToggleTooltip)));
            // Clicking the label is handled on MouseLeftButtonDown, since a Border has no Click
            // event.
            plainInputHintBar.AddHandler(System.Windows.UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(PlainInputToggle_MouseLeftButtonDown));
            var plainHintText = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            plainHintText.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding(nameof(RowViewModel.PlainInputToggleLabel)));
            plainHintText.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 10.5);
            plainHintText.SetValue(System.Windows.Controls.TextBlock.FontStyleProperty, FontStyles.Italic);
            plainHintText.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)));
            plainHintText.SetValue(System.Windows.Controls.TextBlock.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            plainInputHintBar.AppendChild(plainHintText);
            stackPanel.AppendChild(toggleButtonFactory);
            stackPanel.AppendChild(plainInputHintBar);
            template.VisualTree = stackPanel;
            return template;
        }

        /// <summary>
        /// Walks up the visual tree, starting with d itself, and returns the first DataGrid found.
        /// Returns null when d is null or no ancestor is a DataGrid.
        /// </summary>
        private static System.Windows.Controls.DataGrid? FindAncestorDataGrid(DependencyObject? d)
        {
            while (d != null)
            {
                if (d is System.Windows.Controls.DataGrid g)
                    return g;
                d = VisualTreeHelper.GetParent(d);
            }
            return null;
        }

        /// <summary>
        /// Handles the pen button. Rows in a dual-face section toggle the whole section; a
        /// standalone dual-face row toggles only itself.
        /// </summary>
        private void ToggleCellButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button btn || btn.DataContext is not RowViewModel row)
                return;
            // Writes a diagnostic entry with the row's identifying and dual-face state before any
            // change.
            DebugAgentLog.Write("H4", "MainWindow.ToggleCellButton_Click", "pen_click", new
            {
                row.RowId,
                row.ShowVagnHeadingYearColumnHints,
                row.IsDualFace,
                row.DualFaceSectionId,
            });
            var sectionId = row.DualFaceSectionId;
            if (sectionId != null)
            {
                // The button's grid is matched against _paneGrids to find its pane. An index of -1
                // means no pane is activated and null rows are passed to the section toggle.
                var grid = FindAncestorDataGrid(btn);
                var idx = grid != null ? _paneGrids.IndexOf(grid) : -1;
                if (idx >= 0)
                    TryActivatePane(idx);
                var paneRows = idx >= 0 ? _vm.Panes[idx].Rows : null;
                // Only section-heading pen rows and dual-face rows toggle the section. Other rows
                // in a section still get a refresh but leave the event unhandled.
                if (row.ShowVagnDualFacePenOnSectionHeading || row.IsDualFace)
                {
                    _vm.ToggleDualFaceModesForSection(sectionId, paneRows);
                    e.Handled = true;
                }
                // The refresh runs for every row that reached this branch, including ones that did
                // not toggle, and the method returns so the single-row path below is skipped.
                DeferredGridRefresh();
                return;
            }
            if (!row.IsDualFace)
                return;
            row.ToggleMode();
            // Marking the event handled stops the click from bubbling further up to the grid's
            // handlers.
            e.Handled = true;
            DeferredGridRefresh();
        }

        /// <summary>
        /// Handles a click on the plain-input label. It skips rows that are not dual-face capable
        /// and heading or spacer rows.
        /// </summary>
        private void PlainInputToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.Border b || b.DataContext is not RowViewModel row)
                return;
            if (!row.IsDualFaceCapable || row.IsHeading || row.IsSpacer)
                return;
            // The pane containing the label is activated first, so the toggle applies while that
            // pane is current.
            var grid = FindAncestorDataGrid(sender as DependencyObject);
            var idx = grid != null ? _paneGrids.IndexOf(grid) : -1;
            if (idx >= 0)
                TryActivatePane(idx);
            _vm.TogglePlainInputModeForRow(row);
            e.Handled = true;
            DeferredGridRefresh();
        }

        /// <summary>
        /// Column index of the Ib column in the main layout: column 0 comes first, then one slot
        /// each for the curve-action and dual-face toggle columns when shown. With both shown, 1 +
        /// 1 + 1 = 3.
        /// </summary>
        private int IbColumnIndex()
        {
            return 1 + (_vm.ShowProcentkurvorCurveActionColumn ? 1 : 0) + (_vm.ShowDualFaceToggleColumn ? 1 : 0);
        }

        /// <summary>
        /// Same calculation as IbColumnIndex, but using one pane's own column flags instead of the
        /// window-level view model's.
        /// </summary>
        private static int IbColumnIndexForPane(GridPaneViewModel pane)
        {
            return 1 + (pane.ShowProcentkurvorCurveActionColumn ? 1 : 0) + (pane.ShowDualFaceToggleColumn ? 1 : 0);
        }

        /// <summary>
        /// The first plan-year column follows Ib and the optional pre-year column. With both
        /// optional columns and the pre-year column shown, 3 + 1 = 4.
        /// </summary>
        private static int FirstPlanYearColumnIndexForPane(GridPaneViewModel pane)
        {
            return IbColumnIndexForPane(pane) + (pane.ShowPreYearColumn ? 1 : 0);
        }

        /// <summary>
        /// Window-level version of FirstPlanYearColumnIndexForPane, built on IbColumnIndex and
        /// _vm.ShowPreYearColumn.
        /// </summary>
        private int FirstPlanYearColumnIndex()
        {
            return IbColumnIndex() + (_vm.ShowPreYearColumn ? 1 : 0);
        }
    }
}
