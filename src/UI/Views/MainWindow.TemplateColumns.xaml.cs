using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
{
    // ---- Pane layout and side panel widths ----

    /// <summary>
    /// Rebuilds every pane from the view model. The old grids are dropped together with any open
    /// cell editor, so no edit state is kept from them.
    /// </summary>
    private void RebuildPaneLayout()
    {
        _isEditing = false;
        _cellEditingTextBox = null;
        UiBusyCursor.RunUntilIdle(RebuildPaneLayoutCore);
    }

    /// <summary>
    /// The splitters between panes have no autofit: their double-click is consumed here so it
    /// reaches no other handler.
    /// </summary>
    private static void SuppressSplitterDoubleClickAutofit(GridSplitter splitter)
        => splitter.PreviewMouseDoubleClick += (_, e) => e.Handled = true;

    /// <summary>
    /// Fits the side panel column to the widest visible panel, measured without limits, with the
    /// column's minimum as the floor. The width is kept for expanding and recorded in the plan.
    /// </summary>
    private void AutofitSideContextPanelToContent()
    {
        if (!IsLoaded || _vagnToolsPaneCollapsed || !_vm.HasPlan)
            return;

        double contentWidth = 0;
        foreach (var panel in new FrameworkElement[]
                 {
                     VagnToolsBorder, ProjektrapportToolsBorder, EgenRapportToolsBorder,
                     DupontToolsBorder, SnabbdiagramToolsBorder, KombodiagramToolsBorder,
                 })
        {
            if (panel.Visibility != Visibility.Visible)
                continue;
            panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            contentWidth = Math.Max(contentWidth, Math.Ceiling(panel.DesiredSize.Width));
        }

        if (contentWidth <= 0)
            return;
        var targetWidth = Math.Max(VagnToolsColumn.MinWidth, contentWidth + 4);
        VagnToolsColumn.Width = new GridLength(targetWidth);
        _vagnToolsWidthBeforeCollapse = VagnToolsColumn.Width;
        _vm.RecordSidePanelWidths(null, targetWidth);
    }

    /// <summary>
    /// Fits the formula reference column to its content, kept within 120–800, the range the plan
    /// reads back.
    /// </summary>
    private void AutofitFormulaRefPanelToContent()
    {
        if (!IsLoaded || FormulaRefPanelBorder.Visibility != Visibility.Visible)
            return;

        FormulaRefPanelBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var targetWidth = Math.Clamp(Math.Ceiling(FormulaRefPanelBorder.DesiredSize.Width) + 4, 120, 800);
        FormulaRefPanelColumn.Width = new GridLength(targetWidth);
        _vm.RecordSidePanelWidths(null, null, targetWidth);
    }

    // ---- User blocks ----

    /// <summary>Adds a column to the right block or a row to the block below the table.</summary>
    private void OnGrowButtonClick(int paneIndex, UserBlockRegionKind kind)
    {
        var sheet = _vm.Panes.ElementAtOrDefault(paneIndex)?.SelectedSheet?.Sheet;
        if (sheet is null)
            return;
        if (kind == UserBlockRegionKind.Right)
            _vm.AddUserBlockColumn(sheet, kind);
        else
            _vm.AddUserBlockRow(sheet, kind);
        RefreshUserBlockGridsForPane(paneIndex);
    }

    /// <summary>
    /// Sets value type (text or number), alignment, decimals and optionally the % suffix of one
    /// block cell, then rebuilds the block hosts of every pane showing the sheet.
    /// </summary>
    private void ApplyUserBlockFormatting(SheetInstance sheet, UserBlockRegionKind kind, int row, int col,
        bool asText, TextAlignment align, int decimals, bool? showPercentSuffix = null)
    {
        _vm.SetUserBlockCellFormat(sheet, kind, row, col,
            valueKind: asText ? UserBlockCellValueKind.Text : UserBlockCellValueKind.Number,
            horizontalAlign: align == TextAlignment.Right ? UserBlockCellHorizontalAlign.Right : UserBlockCellHorizontalAlign.Left,
            decimalPlaces: decimals,
            showPercentSuffix: showPercentSuffix);
        for (int i = 0; i < _vm.Panes.Count; i++)
        {
            if (ReferenceEquals(_vm.Panes[i].SelectedSheet?.Sheet, sheet))
                RefreshUserBlockGridsForPane(i);
        }
    }

    // ---- kr/m² template editor columns ----

    /// <summary>
    /// One editable column per template, in template order, then a column whose header adds a
    /// template. The ids are kept in the same order, so column 1 + n is template n. A template
    /// header's context menu renames or removes it.
    /// </summary>
    private void BuildKvmTemplateColumns(DataGrid grid)
    {
        var canEdit = !_vm.IsReadOnly;
        var dialogs = _vm.DialogService;

        // Every pane showing the editor gets the new template set.
        void RebuildEditorColumns()
        {
            for (int i = 0; i < _paneGrids.Count && i < _vm.Panes.Count; i++)
            {
                if (_vm.Panes[i].ShowKvmTemplateColumns)
                    RebuildColumnsForGrid(_paneGrids[i], _vm.Panes[i]);
            }
        }

        MenuItem TemplateMenuItem(string header, Action action)
        {
            var item = new MenuItem { Header = header, IsEnabled = canEdit };
            item.Click += (_, _) => action();
            return item;
        }

        _kvmTemplateColumnIds.Clear();
        foreach (var template in _vm.KvmTemplateSorted)
        {
            var templateId = template.Id;
            var label = template.Label;
            _kvmTemplateColumnIds.Add(templateId);

            var menu = new ContextMenu();
            menu.Items.Add(TemplateMenuItem("Byt namn…", () =>
            {
                var name = dialogs.PromptForText("Byt namn på mall", "Namn:", label);
                if (string.IsNullOrWhiteSpace(name))
                    return;
                _vm.RenameKvmTemplate(templateId, name);
                RebuildEditorColumns();
            }));
            menu.Items.Add(TemplateMenuItem("Ta bort mall", () =>
            {
                if (_vm.Plan?.KvmTemplates.IsTemplateLinked(templateId) == true)
                {
                    dialogs.ShowError($"Mallen «{label}» är länkad till en sektion och kan inte tas bort.", "Ta bort mall");
                    return;
                }
                if (dialogs.ShowYesNo($"Ta bort mallen «{label}»?", "Ta bort mall") && _vm.TryRemoveKvmTemplate(templateId))
                    RebuildEditorColumns();
            }));

            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = new TextBlock { Text = label, ContextMenu = menu },
                HeaderStyle = CenteredColumnHeaderStyle,
                Width = new DataGridLength(110),
                IsReadOnly = false,
                CellTemplate = CreateKvmTemplateDisplayTemplate(templateId),
                CellEditingTemplate = CreateKvmTemplateEditTemplate(templateId),
            });
        }

        var addButton = new Button
        {
            Content = "+ Ny mall",
            ToolTip = "Lägg till kr/m²-mall",
            IsEnabled = canEdit,
            Focusable = false,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 0, 6, 0),
        };
        addButton.Click += (_, _) =>
        {
            var name = dialogs.PromptForText("Ny mall", "Namn:", "Ny mall");
            if (!string.IsNullOrWhiteSpace(name) && _vm.AddKvmTemplate(name) != null)
                RebuildEditorColumns();
        };
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = addButton,
            HeaderStyle = CenteredColumnHeaderStyle,
            Width = DataGridLength.Auto,
            IsReadOnly = true,
        });
    }

    private static DataTemplate CreateKvmTemplateDisplayTemplate(string templateId)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is Border { DataContext: RowViewModel row } b)
                b.Background = row.KvmTemplateCellBackground(templateId);
        }));
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding("Item[" + templateId + "]") { Mode = BindingMode.OneWay });
        text.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(RowViewModel.CellFontSize)));
        text.SetBinding(TextBlock.FontWeightProperty, new Binding(nameof(RowViewModel.CellFontWeight)));
        text.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(TextBlock.PaddingProperty, new Thickness(6, 2, 6, 2));
        text.SetValue(TextBlock.FontFamilyProperty, new FontFamily("Segoe UI"));
        border.AppendChild(text);
        return new DataTemplate { VisualTree = border };
    }

    /// <summary>
    /// Same typed-first-character rule as the year editors; otherwise the stored template value is
    /// loaded and selected.
    /// </summary>
    private DataTemplate CreateKvmTemplateEditTemplate(string templateId)
    {
        var box = new FrameworkElementFactory(typeof(TextBox));
        box.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right);
        box.SetValue(Control.FontFamilyProperty, new FontFamily("Segoe UI"));
        box.SetBinding(Control.FontSizeProperty, new Binding(nameof(RowViewModel.CellFontSize)));
        box.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        box.SetValue(Control.PaddingProperty, new Thickness(4, 1, 4, 1));
        box.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, _) =>
        {
            if (s is not TextBox tb)
                return;
            if (_pendingEditChar != null)
            {
                tb.Text = _pendingEditChar;
                tb.CaretIndex = tb.Text.Length;
                _pendingEditChar = null;
            }
            else
            {
                if (tb.DataContext is RowViewModel row)
                    tb.Text = row.GetKvmTemplateRawInput(templateId) ?? "";
                tb.SelectAll();
            }
            tb.Focus();
            _cellEditingTextBox = tb;
        }));
        return new DataTemplate { VisualTree = box };
    }

    private void FocusKvmTemplateEditorCell(string rowId, int year)
        => Dispatcher.BeginInvoke(new Action(() => FocusStructuredUserFormulaCell(rowId, year)), DispatcherPriority.Background);

    /// <summary>Section menu on Vagn headings: save as, fill from, link to or unlink a template.</summary>
    private void KvmTemplateSectionMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: RowViewModel row } button || row.KvmTemplateSectionHeading is not { } heading)
            return;
        e.Handled = true;

        var sheetId = row.SheetId;
        var canEdit = !_vm.IsReadOnly;
        var hasTemplates = _vm.KvmTemplateSorted.Count > 0;
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };

        string? Pick(string title) => _vm.DialogService.PickKvmTemplate(title,
            _vm.KvmTemplateSorted.Select(t => new KvmTemplateListItem { Id = t.Id, Label = t.Label }).ToList());

        void Add(string header, bool enabled, Action action)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        Add("Spara som mall…", canEdit, () =>
        {
            var name = _vm.DialogService.PromptForText("Spara som mall", "Namn:", heading);
            if (!string.IsNullOrWhiteSpace(name))
                _vm.SaveSectionAsKvmTemplate(sheetId, heading, name);
        });
        Add("Hämta värden från mall…", canEdit && hasTemplates, () =>
        {
            if (Pick("Hämta värden från mall") is { } id)
                _vm.CopySectionFromKvmTemplate(sheetId, heading, id);
        });
        Add("Länka till mall…", canEdit && hasTemplates, () =>
        {
            if (Pick("Länka till mall") is not { } id)
                return;
            _vm.LinkSectionToKvmTemplate(sheetId, heading, id);
            row.InvalidateAllBindings();
        });
        Add("Ta bort länk till mall", canEdit && _vm.IsSectionLinked(sheetId, heading), () =>
        {
            _vm.UnlinkSectionFromKvmTemplate(sheetId, heading);
            row.InvalidateAllBindings();
        });
        menu.IsOpen = true;
    }

    /// <summary>The "Mall: …" mark on a linked heading opens the template editor at the section.</summary>
    private void KvmTemplateLinkIndicator_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: RowViewModel row } || row.KvmTemplateSectionHeading is not { } heading)
            return;
        e.Handled = true;
        _vm.NavigateToKvmTemplateFromLinkedSection(row.SheetId, heading);
    }

    // ---- Procentkurvor ----

    /// <summary>Add button on section headings, remove button on curve rows.</summary>
    private DataTemplate CreateProcentkurvorCurveActionCellTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        panel.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(CreateProcentkurvorActionButton("\uE710", "Lägg till kurva",
            nameof(RowViewModel.ShowProcentkurvorAddInLabelColumn), ProcentkurvorAddButton_Click));
        panel.AppendChild(CreateProcentkurvorActionButton("\uE74D", "Ta bort kurva",
            nameof(RowViewModel.ShowProcentkurvorRemoveInLabelColumn), ProcentkurvorRemoveButton_Click));
        return new DataTemplate { VisualTree = panel };
    }

    private static FrameworkElementFactory CreateProcentkurvorActionButton(string glyph, string tooltip,
        string visibleWhenPath, RoutedEventHandler click)
    {
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetValue(ContentControl.ContentProperty, glyph);
        button.SetValue(Control.FontFamilyProperty, new FontFamily("Segoe MDL2 Assets"));
        button.SetValue(Control.FontSizeProperty, 11.0);
        button.SetValue(Control.PaddingProperty, new Thickness(4, 1, 4, 1));
        button.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        button.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        button.SetValue(Control.ForegroundProperty, new SolidColorBrush(Color.FromRgb(30, 58, 95)));
        button.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        // Not focusable, so the click leaves keyboard focus in the grid.
        button.SetValue(UIElement.FocusableProperty, false);
        button.SetValue(FrameworkElement.ToolTipProperty, tooltip);
        button.SetBinding(UIElement.VisibilityProperty, new Binding(visibleWhenPath) { Converter = BoolToVis });
        button.AddHandler(ButtonBase.ClickEvent, click);
        return button;
    }

    /// <summary>Puts the caret in the curve-name editor of the row, e.g. after a curve is added.</summary>
    private void FocusProcentkurvorNameEditorForRow(string rowId)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            var row = _activeGrid?.Items.OfType<RowViewModel>().FirstOrDefault(r => r.RowId == rowId);
            if (row == null || _activeGrid!.Columns.Count == 0)
                return;
            _activeGrid.UpdateLayout();
            _activeGrid.ScrollIntoView(row);
            SelectSpreadsheetCell(row, _activeGrid.Columns[0]);
            // The first TextBox of the row is the name editor in the label column.
            if (_activeGrid.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow dgRow
                && FindDescendant<TextBox>(dgRow) is { } editor)
            {
                editor.Focus();
                editor.SelectAll();
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>The binding has written the new name when focus leaves; this saves it.</summary>
    private void ProcentkurvorNameTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: RowViewModel row })
            _vm.OnProcentkurvorCurveLabelCommitted(row);
    }

    // ---- Snabbdiagram ----

    /// <summary>
    /// A double-click on a row label opens the row's snabbdiagram in a new pane, creating it first
    /// when the row has none. Not while a formula is being edited, where clicks insert references.
    /// </summary>
    private void LabelCell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount != 2 || sender is not FrameworkElement { DataContext: RowViewModel row })
            return;
        if (row.IsHeading || row.IsSpacer || _vm.Plan is null || TryGetActiveFormulaEditor(out _))
            return;

        var chart = _vm.FindExistingSingleValueChartForRow(row.SheetId, row.RowId);
        if (chart is null)
        {
            chart = new ChartDefinition
            {
                Name = row.Label,
                Kind = ChartKind.SingleValue,
                ChartType = ChartType.Bar,
                RowReferences = [new ChartRowReference { SheetId = row.SheetId, RowId = row.RowId }],
            };
            _vm.AddChart(chart);
            // AddChart declines when the plan cannot be edited.
            if (!_vm.Plan.Charts.Contains(chart))
                return;
        }

        var newIdx = _vm.OpenChartInNewPane(chart);
        _vm.SetActivePaneIndex(newIdx);
        ShowChartInPane(newIdx, chart, nudgeFullPaneLayoutIfSingle: true);
        e.Handled = true;
    }
}
