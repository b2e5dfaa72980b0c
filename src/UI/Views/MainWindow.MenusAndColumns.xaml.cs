/*
 * Handles the main window's side-pane toggles, tree-node and context-menu actions, chart display
 * inside grid panes, DataGrid column layout and the formula bar. Most handlers forward to the view
 * model `_vm`, often checking CanExecute before Execute, and then call view helpers such as
 * ApplySideContextPanelVisibility, RebuildColumnsForActiveGrid or UpdatePaneChartVisibility to
 * bring the visible layout back in line. The per-pane lists _paneGrids, _paneChartViews,
 * _paneDupontViews and _paneEgnaAnteckningHosts are indexed in step with _vm.Panes. Several UI
 * steps are posted to the Dispatcher so that they run after pending layout or input. A revision
 * counter lets only the latest formula-bar refresh run, and a shared flag between the Enter and
 * LostFocus handlers stops a single Enter from committing twice.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Win32;
using Valravan.Welvoria.UI.ViewModels;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using System.Printing;

using SkiaSharp;

namespace Valravan.Welvoria.UI.Views;

public partial class MainWindow : MahApps.Metro.Controls.MetroWindow
{
    /// <summary>
    /// Visar ett sekundärt fönster. Är fönstret redan synligt körs ev. efterföljande
    /// åtgärd direkt och fönstret aktiveras; annars öppnas det via
    /// <see cref="UiBusyCursor.ShowWithWait"/>.
    /// </summary>
    private static void ShowAuxiliary(Window window, Action? afterShow = null)
    {
        // When the window is already open, the follow-up action runs at once before activation.
        // Callers therefore get the same follow-up whether or not the window was visible.
        if (window.IsVisible)
        {
            afterShow?.Invoke();
            window.Activate();
            return;
        }
        UiBusyCursor.ShowWithWait(window, afterShow);
    }

    /// <summary>
    /// Centrerar fönstret på arbetsytan.
    /// </summary>
    private static void CenterAuxiliaryWindowOnWorkArea(Window window)
    {
        var work = SystemParameters.WorkArea;
        // Before the first layout pass ActualWidth and ActualHeight are 0, so the larger of the
        // set size and the minimum size is used instead.
        double w = window.ActualWidth > 0 ? window.ActualWidth : Math.Max(window.Width, window.MinWidth);
        double h = window.ActualHeight > 0 ? window.ActualHeight : Math.Max(window.Height, window.MinHeight);
        // Example: a work area 1920 wide starting at 0 and a window 800 wide give Left = 560.
        // Math.Max(0, …) pins a window wider than the work area to its left edge instead of
        // pushing it off-screen.
        window.Left = work.Left + Math.Max(0, (work.Width  - w) / 2.0);
        window.Top  = work.Top  + Math.Max(0, (work.Height - h) / 2.0);
    }

    /// <summary>Sätter titelradens färg.</summary>
    private void ApplyTitleBarChrome()
        => WindowTitleBrush = DefaultWindowTitleBrush;

    private void SideContextToolsPaneToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The toggle does nothing unless at least one side panel is shown, so there is nothing to
        // collapse or expand otherwise.
        if (!_vm.ShowVagnSidePanel && !_vm.ShowAoSidePanel && !_vm.IsProjektrapportPanelVisible
            && !_vm.IsEgenRapportPanelVisible && !_vm.IsDupontPanelVisible
            && !_vm.IsSnabbdiagramPanelVisible && !_vm.IsKombodiagramPanelVisible)
            return;
        // The width is saved only while the column is expanded and wider than 40. This keeps a
        // narrow or already collapsed column from overwriting the width to restore on expand.
        if (!_vagnToolsPaneCollapsed && VagnToolsColumn.Width.Value > 40)
            _vagnToolsWidthBeforeCollapse = VagnToolsColumn.Width;
        _vagnToolsPaneCollapsed = !_vagnToolsPaneCollapsed;
        // ApplySideContextPanelVisibility reads _vagnToolsPaneCollapsed, so the flag is flipped
        // before it is called.
        ApplySideContextPanelVisibility();
    }

    /// <summary>
    /// Shares the handler so that both buttons toggle the same collapse state.
    /// </summary>
    private void VagnToolsPaneToggleButton_Click(object sender, RoutedEventArgs e)
        => SideContextToolsPaneToggleButton_Click(sender, e);

    private void VagnTemplateListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The command runs only when the view model allows it. Several handlers below use the same
        // guard.
        if (_vm.VagnEditTemplateCommand.CanExecute(null))
            _vm.VagnEditTemplateCommand.Execute(null);
    }

    private void VagnMallarHeaderAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.VagnNewTemplateCommand.CanExecute(null))
            _vm.VagnNewTemplateCommand.Execute(null);
    }

    private void VagnMallarRowEdit_Click(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their list item in Tag. The item is made the selection first because
        // the edit command acts on SelectedVagnTemplateEntry.
        if (sender is not Button { Tag: VagnTemplateListItem row })
            return;
        _vm.SelectedVagnTemplateEntry = row;
        if (_vm.VagnEditTemplateCommand.CanExecute(null))
            _vm.VagnEditTemplateCommand.Execute(null);
    }

    private void VagnMallarRowDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: VagnTemplateListItem row })
            return;
        // The delete command also acts on the selection, so the clicked row is selected before the
        // command is checked.
        _vm.SelectedVagnTemplateEntry = row;
        if (_vm.VagnRemoveTemplateCommand.CanExecute(null))
            _vm.VagnRemoveTemplateCommand.Execute(null);
    }

    private void VagnEtiketterHeaderAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.EtikettNewCommand.CanExecute(null))
            _vm.EtikettNewCommand.Execute(null);
    }

    private void VagnEtikettRowEdit_Click(object sender, RoutedEventArgs e)
    {
        // Label rows are edited by Id directly, without changing any selection.
        if (sender is not Button { Tag: EtikettListRowViewModel row })
            return;
        _vm.EtikettRenameById(row.Id);
    }

    private void VagnEtikettRowDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: EtikettListRowViewModel row })
            return;
        _vm.EtikettRemoveById(row.Id);
    }

    private void PlanMenu_BeginEditPlanName_Click(object sender, RoutedEventArgs e) =>
        BeginEditPlanNameHeader();

    private void BeginEditPlanNameHeader()
    {
        // Without a plan there is no name to edit.
        if (!_vm.HasPlan)
            return;
        // The name box sits in the tree pane, so a collapsed pane is expanded first.
        if (_treePaneCollapsed)
        {
            _treePaneCollapsed = false;
            ApplyTreePaneCollapsedState();
        }

        // Posted at Input priority so the re-expanded pane has been laid out before the box takes
        // focus. A disabled box is left untouched.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            var tb = PlanNameHeaderTextBox;
            if (!tb.IsEnabled)
                return;
            tb.IsReadOnly = false;
            tb.Focus();
            tb.SelectAll();
        });
    }

    private void PlanNameHeaderTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click on a read-only, enabled box is caught: the box turns editable with all its
        // text selected. Handled stops that same click from placing the caret and dropping the
        // selection. Later clicks on the editable box pass through.
        if (sender is not TextBox tb || !tb.IsReadOnly || !tb.IsEnabled)
            return;
        tb.IsReadOnly = false;
        tb.Focus();
        tb.SelectAll();
        e.Handled = true;
    }

    private void PlanNameHeaderTextBox_EndReadOnly(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb)
            return;
        // Writes the typed text to the bound source explicitly before the box goes back to
        // read-only.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        tb.IsReadOnly = true;
    }

    private void TreeOverflowMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // The menu is opened from code rather than by right-click. Its target, DataContext and
        // placement are therefore set here, so its items bind to the button's node and the menu
        // drops below the button.
        if (sender is not Button btn || btn.ContextMenu is null)
            return;
        btn.ContextMenu.PlacementTarget = btn;
        btn.ContextMenu.DataContext = btn.DataContext;
        btn.ContextMenu.Placement = PlacementMode.Bottom;
        btn.ContextMenu.IsOpen = true;
    }

    private void VagnGroupMenu_ValjVagnarSummering_Click(object sender, RoutedEventArgs e) =>
        _vm.OpenVagnSummeringPanel();

    private void VagnGroupMenu_OrdnaOchFarglagg_Click(object sender, RoutedEventArgs e) =>
        _vm.ShowVagnOrdnaPanel = true;

    private void VagnGroupMenu_Vakanskurvor_Click(object sender, RoutedEventArgs e) =>
        _vm.OpenVakanskurvaBulkPanel();

    private void AoGroupMenu_Vakanskurvor_Click(object sender, RoutedEventArgs e) =>
        _vm.OpenVakanskurvaAoPanel();

    private void VagnGroupMenu_SkapaNy_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.AddVagnCommand.CanExecute(null))
            _vm.AddVagnCommand.Execute(null);
    }

    private void ScenarioTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only nodes that carry a scenario are handled. Scenarios from a legacy Excel import are
        // not loaded; the status text explains why instead.
        if (e.NewValue is ScenarioTreeNode { Scenario: { } s })
        {
            if (s.IsFromLegacyExcelImport)
            {
                _vm.StatusText = "Scenarion från Excel kan bara användas i diagram och egna rapporter — laddas inte som aktivt planläge.";
                return;
            }

            _vm.SwitchToScenario(s);
            // The active grid's columns are rebuilt after the switch so they match the scenario
            // now loaded.
            RebuildColumnsForActiveGrid();
        }
    }

    private void ChartTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selection changes made while the view model sets SuppressTreeSelection are ignored.
        if (_vm.SuppressTreeSelection)
            return;
        if (e.NewValue is ChartTreeNode { Chart: { } c })
        {
            // The back snapshot and the previous ids are read before SelectChart changes the pane.
            var back = _vm.GetPaneBackRestoreSnapshotForCurrentSelection();
            var prevChartId = _vm.ActivePane.SelectedChart?.Id;
            var prevSheetId = _vm.ActivePane.SelectedSheet?.Sheet.Id;
            // Uppdatera alltid navigeringsmål när vi lämnar ett kalkylark eller byter diagram.
            bool shouldCaptureBack =
                prevChartId == null ||
                !string.Equals(prevChartId, c.Id, StringComparison.Ordinal) ||
                prevSheetId != null;
            if (shouldCaptureBack)
                _vm.CapturePaneBackTargetFromCurrentView(back);
            _vm.SelectChart(c);
            ShowChartInActivePane(c);
        }
    }

    // ---- Diagram / Kombodiagram context menu handlers ----

    private void ChartGroupMenu_NyttKombo_Click(object sender, RoutedEventArgs e)
    {
        // No chart is created without a plan or in read-only mode.
        if (_vm.Plan is null || _vm.IsReadOnly)
            return;

        // The new combo chart starts with no row references.
        var def = new ChartDefinition
        {
            Name = "Kombinationsdiagram",
            Kind = ChartKind.Combo,
            ChartType = ChartType.Bar,
            RowReferences = []
        };
        _vm.AddChart(def);

        // The chart opens in a new pane that becomes active. The nudge rebuilds the layout if that
        // pane is the only one.
        var newIdx = _vm.OpenChartInNewPane(def);
        _vm.SetActivePaneIndex(newIdx);
        ShowChartInPane(newIdx, def, nudgeFullPaneLayoutIfSingle: true);
    }

    private void ChartInstanceMenu_Redigera_Click(object sender, RoutedEventArgs e)
    {
        var cn = TryGetChartTreeNodeFromActionSender(sender);
        if (cn?.Chart is not { } chart)
            return;
        _vm.SelectChart(chart);
        ShowChartInActivePane(chart);
    }

    private void ChartInstanceMenu_TaBort_Click(object sender, RoutedEventArgs e)
    {
        var cn = TryGetChartTreeNodeFromActionSender(sender);
        if (cn?.Chart is not { } chart)
            return;
        // Removal needs confirmation. Pane visibility is then recomputed, since a pane may have
        // been showing the removed chart.
        var confirm = MessageBox.Show($"Ta bort diagrammet \"{chart.Name}\"?", "Ta bort diagram",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm == MessageBoxResult.Yes)
        {
            _vm.RemoveChart(chart);
            UpdatePaneChartVisibility();
        }
    }

    private void ChartGroupMenu_TaBortAlla_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.Plan is null)
            return;
        // Only SingleValue charts count here; combo charts are kept. The matches are copied with
        // ToList before any removal, so the loop does not enumerate Plan.Charts while charts are
        // being removed.
        var charts = _vm.Plan.Charts
            .Where(c => c.Kind == ChartKind.SingleValue)
            .ToList();
        // With no matching charts, no dialog is shown.
        if (charts.Count == 0)
            return;
        var confirm = MessageBox.Show(
            $"Ta bort alla snabbdiagram ({charts.Count} st)?",
            "Ta bort alla snabbdiagram",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
            return;
        foreach (var chart in charts)
            _vm.RemoveChart(chart);
        UpdatePaneChartVisibility();
    }

    private static ChartTreeNode? TryGetChartNodeFromMenuItem(object? sender)
    {
        if (sender is not MenuItem mi)
            return null;
        // The menu item's own DataContext is tried first. Otherwise the code walks up logical
        // parents to a ContextMenu whose DataContext is a chart node, such as one set by
        // TreeOverflowMenuButton_Click. It returns null if neither holds one.
        if (mi.DataContext is ChartTreeNode ctn)
            return ctn;
        for (DependencyObject? d = LogicalTreeHelper.GetParent(mi); d is not null; d = LogicalTreeHelper.GetParent(d))
        {
            if (d is ContextMenu cm && cm.DataContext is ChartTreeNode ctn2)
                return ctn2;
        }
        return null;
    }

    private static ChartTreeNode? TryGetChartTreeNodeFromActionSender(object? sender)
    {
        // Inline buttons in the tree carry the node as their DataContext. Any other non-null
        // sender is treated as a menu item.
        if (sender is Button { DataContext: ChartTreeNode node })
            return node;
        return sender == null ? null : TryGetChartNodeFromMenuItem(sender);
    }

    // ---- Diagram display in grid panes ----

    private void ShowChartInActivePane(ChartDefinition chart)
    {
        // FindIndex gives -1 when no pane is active, and ShowChartInPane then returns without
        // effect because of its range check.
        var activePaneIdx = _vm.Panes.ToList().FindIndex(p => p.IsActive);
        ShowChartInPane(activePaneIdx, chart, nudgeFullPaneLayoutIfSingle: true);
    }

    private void EditChartInPane(int paneIdx)
    {
        // The pane is only made active, and only when it exists, has a selected chart and a plan
        // is loaded.
        if (paneIdx < 0 || paneIdx >= _vm.Panes.Count) return;
        if (_vm.Panes[paneIdx].SelectedChart is null || _vm.Plan is null) return;
        _vm.SetActivePaneIndex(paneIdx);
    }

    private void ShowChartInPane(int idx, ChartDefinition chart, bool nudgeFullPaneLayoutIfSingle = false)
    {
        // The index is checked against the chart-view list, and an empty slot is skipped.
        if (idx < 0 || idx >= _paneChartViews.Count) return;
        var chartView = _paneChartViews[idx];
        if (chartView is null) return;

        // A fresh view model is built from the plan and model on each call. This is what lets
        // RefreshChartPanesAfterRecalc show recalculated data.
        var cpVm = new ChartPaneViewModel();
        cpVm.Build(chart, _vm.Plan, _vm.Model);
        chartView.ApplyViewModel(cpVm);
        chartView.SetEmpty(false);
        UpdatePaneChartVisibility();
        // Layout work is done only if the pane is actually showing a chart after the visibility
        // update.
        if (!_vm.Panes[idx].IsShowingChart)
            return;

        // With a single pane, a full pane-layout rebuild is posted at ApplicationIdle instead of a
        // chart refresh. The nesting counter is raised around RebuildPaneLayout, so a
        // ShowChartInPane reached during the rebuild sees a nonzero count and posts no further
        // rebuild. The finally block restores the count even if the rebuild throws.
        if (nudgeFullPaneLayoutIfSingle && _vm.PaneCount == 1 && _chartLayoutRebuildNesting == 0)
        {
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                _chartLayoutRebuildNesting++;
                try
                {
                    RebuildPaneLayout();
                }
                finally
                {
                    _chartLayoutRebuildNesting--;
                }
            }), DispatcherPriority.ApplicationIdle);
            return;
        }

        // In every other case only the chart view's own delayed layout refresh is requested, with
        // 150 as its argument.
        chartView.RequestLayoutRefresh(150);
    }

    // ---- Vagn summering checkboxes (tree + pane sidebar) ----
    private void VagnSummeraCheckBox_Click(object sender, RoutedEventArgs e)
    {
        // Only tree nodes that show the summation checkbox react. Handled keeps the click from
        // bubbling further.
        if (sender is not CheckBox cb || cb.DataContext is not SheetTreeNode node)
            return;
        if (!node.ShowSummeraCheckbox)
            return;
        e.Handled = true;
        node.ApplySummeraInclusion(cb.IsChecked == true);
    }

    // ---- Year column header: VagnBase for first sortiment year, plain "YYYY" elsewhere ----

    private object CreatePlanYearColumnHeader(GridPaneViewModel pane, int year)
    {
        // A plain year string is used unless a plan is loaded and the pane's sheet type is "vagn",
        // compared without case. The base year is the sheet's StartYear, or the plan's FirstYear
        // when that is null. Example: StartYear null and FirstYear 2024 mark only the 2024 header.
        var plan = _vm.Plan;
        if (plan is null)
            return year.ToString();
        var inst = pane.SelectedSheet?.Sheet;
        if (inst is null || !string.Equals(inst.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return year.ToString();

        var baseY = inst.StartYear ?? plan.Settings.FirstYear;
        return VagnBaseYearColumnHeader.Create(year, isBaseYear: year == baseY);
    }

    /// <summary>
    /// Applies the same test as CreatePlanYearColumnHeader, so the header style chosen in
    /// RebuildColumnsForGrid matches the header content.
    /// </summary>
    private bool IsVagnBaseYearColumn(GridPaneViewModel pane, int year)
    {
        var plan = _vm.Plan;
        if (plan is null) return false;
        var inst = pane.SelectedSheet?.Sheet;
        if (inst is null || !string.Equals(inst.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return false;
        var baseY = inst.StartYear ?? plan.Settings.FirstYear;
        return year == baseY;
    }

    // ---- Grid management ----

    private void RebuildColumnsForGrid(DataGrid grid, GridPaneViewModel pane)
    {
        // Columns are rebuilt from scratch in a fixed order: label, optional curve action,
        // optional toggle, optional IB, then either the KVM template columns or the year columns
        // with Summa and fill-right, and finally the optional AO column. FindColumnForYear finds
        // year columns by position, so this order must match FirstPlanYearColumnIndex.
        grid.Columns.Clear();
        // The label header reads "Vagn" only for the overblick_valda_vagnar sheet type and "Post"
        // otherwise. The same comparison is passed on as the header flag.
        var ctxHeader = string.Equals(pane.SelectedSheet?.SheetTypeId, "overblick_valda_vagnar", StringComparison.OrdinalIgnoreCase)
            ? "Vagn"
            : "Post";
        grid.Columns.Add(new DataGridTemplateColumn
        {
            Header = CreateLabelColumnHeader(ctxHeader == "Vagn"),
            Width = new DataGridLength(260),
            IsReadOnly = true,
            CellTemplate = CreateLabelCellTemplate()
        });
        if (pane.ShowProcentkurvorCurveActionColumn)
        {
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "",
                Width = new DataGridLength(40),
                MinWidth = 36,
                IsReadOnly = true,
                CellTemplate = CreateProcentkurvorCurveActionCellTemplate()
            });
        }

        if (pane.ShowDualFaceToggleColumn)
        {
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = CreateToggleHeader(),
                Width = new DataGridLength(42),
                IsReadOnly = true,
                CellTemplate = CreateToggleCellTemplate()
            });
        }

        if (pane.ShowPreYearColumn)
        {
            // The IB header names the first year column, or 0 when there are none. Example: year
            // columns 2025 and 2026 give "IB 2025".
            int preYear = _vm.YearColumns.Count > 0 ? _vm.YearColumns[0] : 0;
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = $"IB {preYear}",
                HeaderStyle = CenteredColumnHeaderStyle,
                Width = new DataGridLength(90),
                IsReadOnly = false,
                CellTemplate = CreatePreYearCellTemplate(),
                CellEditingTemplate = CreatePreYearEditTemplate()
            });
        }

        if (pane.ShowKvmTemplateColumns)
        {
            BuildKvmTemplateColumns(grid);
        }
        else
        {
            foreach (var year in _vm.YearColumns)
            {
                var isVagnBase = IsVagnBaseYearColumn(pane, year);
                var col = new DataGridTemplateColumn
                {
                    Header = CreatePlanYearColumnHeader(pane, year),
                    HeaderStyle = isVagnBase ? VagnBaseYearColumnHeader.StretchColumnHeaderStyle : CenteredColumnHeaderStyle,
                    Width = new DataGridLength(90),
                    IsReadOnly = false,
                    CellTemplate = CreateYearDisplayTemplate(year),
                    CellEditingTemplate = CreateYearEditTemplate(year),
                };
                grid.Columns.Add(col);
            }

            if (pane.ShowSummaColumn)
            {
                grid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = "Summa",
                    HeaderStyle = CenteredColumnHeaderStyle,
                    Width = new DataGridLength(110),
                    IsReadOnly = true,
                    CellTemplate = CreateSummaCellTemplate(),
                });
            }

            // The fixed 36-wide fill-right column is added only when a plan is loaded.
            if (_vm.HasPlan)
            {
                grid.Columns.Add(new DataGridTemplateColumn
                {
                    Header = "",
                    Width = new DataGridLength(36),
                    MinWidth = 36,
                    MaxWidth = 36,
                    IsReadOnly = true,
                    CellTemplate = CreateFillRightCellTemplate(),
                });
            }
        }

        if (pane.ShowAoRateCurveActionsColumn)
        {
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = "",
                Width = new DataGridLength(200),
                MinWidth = MinTableExtentHeight,
                IsReadOnly = true,
                CellTemplate = CreateAoRateCurveActionCellTemplate()
            });
        }

        // Columns to the left of the first plan-year column stay frozen while scrolling. Math.Max
        // keeps at least the label column frozen.
        grid.FrozenColumnCount = Math.Max(1, FirstPlanYearColumnIndexForPane(pane));
        // Only the active grid drives the formula bar, so only its rebuild, which replaces the
        // column objects, schedules a refresh.
        if (ReferenceEquals(grid, _activeGrid))
            DeferUpdateFormulaBar();
    }

    /// <summary>
    /// Uppdaterar formelraden via dispatchern; endast den senast begärda uppdateringen körs.
    /// </summary>
    private void DeferUpdateFormulaBar()
    {
        // Each call bumps the revision, and a posted callback runs only if no newer call followed
        // it. Example: three calls in one pass post revisions 5, 6 and 7, and only the callback
        // for 7 updates the bar.
        var rev = ++_formulaBarUpdateRevision;
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (rev != _formulaBarUpdateRevision)
                return;
            UpdateFormulaBarFromCurrentCell();
        });
    }

    private void _activeGrid_SelectedCellsChanged(object? sender, SelectedCellsChangedEventArgs e)
    {
        // The last added cell is recorded for any grid, before the editing and active-grid checks.
        // The row is kept by RowId rather than by row object.
        if (sender is DataGrid changedGrid && e.AddedCells.Count > 0)
        {
            var added = e.AddedCells[^1];
            if (added.Item is RowViewModel addedRow && added.Column is not null)
            {
                _lastActiveCellGrid = changedGrid;
                _lastActiveCellRowId = addedRow.RowId;
                _lastActiveCellColumn = added.Column;
            }
        }

        // While a cell is being edited, the formula bar is not refreshed from selection changes.
        if (_isEditing) return;

        if (sender is not DataGrid dataGrid || !ReferenceEquals(dataGrid, _activeGrid))
            return;
        DeferUpdateFormulaBar();
    }

    // -- Formula bar --

    private void FormulaBarTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // After an Enter commit, focusing the grid makes the box lose focus. The flag makes that
        // LostFocus skip a second commit, and it resets itself.
        if (_formulaBarEnterHandled)
        {
            _formulaBarEnterHandled = false;
            return;
        }

        _vm.CommitFormulaBarIfNeeded(FormulaBarTextBox.Text);
        RestoreAutoCalcAfterFormulaEditing();
    }

    private void FormulaBarTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter while the autocomplete popup is open is left to the popup.
        if (FormulaBarAutoComplete.IsOpen) return;
        if (e.Key != Key.Enter) return;

        // The syntax of the trimmed text is checked first. On an error the message is shown, the
        // key is consumed and nothing is committed.
        var err = UserCellFormula.ValidateSyntax(FormulaBarTextBox.Text?.Trim());
        if (err is not null)
        {
            ShowCellValidationError(FormulaBarTextBox, err);
            e.Handled = true;
            return;
        }
        ClearCellValidationError(FormulaBarTextBox);

        // Row and year are read before the commit, so that navigation targets the cell that was
        // being edited.
        var row = _vm.FormulaContextRow;
        var year = _vm.FormulaContextYear;
        DebugTrace($"FB_KeyDown(Enter) row={row?.RowId} year={year} text=[{FormulaBarTextBox.Text}]");
        _vm.CommitFormulaBarIfNeeded(FormulaBarTextBox.Text);
        RestoreAutoCalcAfterFormulaEditing();
        FormulaBarAutoComplete.OnEditEnding();
        HideFormulaRefPanel();
        DebugTrace($"FB_KeyDown post-commit vmBar=[{_vm.FormulaBarText}]");
        // The box then shows the view model's text after the commit. SetCurrentValue sets it
        // without replacing any binding on Text.
        FormulaBarTextBox.SetCurrentValue(TextBox.TextProperty, _vm.FormulaBarText);

        _formulaBarEnterHandled = true;
        // Navigation is queued only when both row and year are known. The focus request is set
        // only if a matching column was found.
        if (row is not null && year is { } ey)
        {
            _pendingGridNavRow = row;
            _pendingGridNavCol = FindColumnForYear(ey);
            _pendingGridFocusAfterFormulaEdit = _pendingGridNavCol is not null;
        }

        // Moving focus to the grid triggers the LostFocus that the flag above makes skip.
        _activeGrid.Focus();
        e.Handled = true;
    }

    private DataGridColumn? FindColumnForYear(int year)
    {
        // A year column sits at the first year-column index plus the year's position in
        // YearColumns. Example: a first index of 2 and the third year give column 4. The result is
        // null if the grid has fewer columns than that.
        var firstYearCol = FirstPlanYearColumnIndex();
        var yearIndex = _vm.YearColumns.IndexOf(year);
        if (yearIndex >= 0)
            return _activeGrid.Columns.Count <= firstYearCol + yearIndex
                ? null
                : _activeGrid.Columns[firstYearCol + yearIndex];

        // A year outside YearColumns falls back to the IB column when it is shown.
        if (_vm.ShowPreYearColumn)
        {
            var ibCol = IbColumnIndex();
            if (ibCol >= 0 && ibCol < _activeGrid.Columns.Count)
                return _activeGrid.Columns[ibCol];
        }

        return null;
    }

    private void RefreshChartPanesAfterRecalc()
    {
        if (_vm.Plan is null)
            return;
        // After a recalculation, each pane that has a selected chart is rebuilt without the nudge,
        // so the pane layout itself is not rebuilt.
        for (int i = 0; i < _paneChartViews.Count && i < _vm.Panes.Count; i++)
        {
            if (_vm.Panes[i].SelectedChart is { } ch)
                ShowChartInPane(i, ch);
        }
    }

    private void UpdatePaneChartVisibility()
    {
        // Each pane shows exactly one view, with priority chart, then DuPont, then the Egna
        // anteckning host, and the grid otherwise. Example: a pane flagged for both chart and
        // DuPont shows the chart and hides the DuPont view.
        for (int i = 0; i < _paneGrids.Count && i < _paneChartViews.Count; i++)
        {
            var pane = _vm.Panes[i];
            bool isChart = pane.IsShowingChart;
            bool isDupont = !isChart && pane.IsShowingDupont;
            bool isEgen = !isChart && !isDupont && pane.IsShowingEgnaAnteckning;
            _paneGrids[i].Visibility = isChart || isDupont || isEgen ? Visibility.Collapsed : Visibility.Visible;
            if (_paneChartViews[i] is not null)
                _paneChartViews[i].Visibility = isChart ? Visibility.Visible : Visibility.Collapsed;
            if (i < _paneDupontViews.Count && _paneDupontViews[i] is not null)
                _paneDupontViews[i].Visibility = isDupont ? Visibility.Visible : Visibility.Collapsed;
            if (i < _paneEgnaAnteckningHosts.Count)
            {
                // The host is refilled when it is shown. When hidden, its child is removed and the
                // host is collapsed.
                if (isEgen)
                {
                    RefreshEgnaAnteckningHost(i);
                }
                else
                {
                    _paneEgnaAnteckningHosts[i].Child = null;
                    _paneEgnaAnteckningHosts[i].Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
