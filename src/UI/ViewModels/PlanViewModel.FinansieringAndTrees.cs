/*
 * Keeps the financing settings (automatic financing, start year, opening liquid funds text and the
 * recalculate-on-every-change flag) in step between view-model fields and the plan's Settings, and
 * rebuilds the sheet, chart and scenario navigation trees. SyncFinansieringFromPlanSettings loads
 * the fields from the plan, PersistFinansieringToPlan writes them back, and
 * OnFinansieringParameterChanged either recalculates at once or marks the model dirty. BuildTree
 * sorts the visible sheets into clusters and then calls BuildChartTree and BuildScenarioTree. The
 * chart methods edit _plan.Charts, clear any pane still showing a removed chart, rebuild the chart
 * tree and autosave. Progress reporting pumps the WPF dispatcher so the window can repaint, and
 * accept a cancel click, during long synchronous work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Microsoft.Win32;

using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.ViewModels
{
    public partial class PlanViewModel : ViewModelBase
    {
        private void BuildYearColumns()
        {
            // Cleared before the null check, so an unloaded plan leaves no year columns. The start
            // year is checked again afterwards because it has to be one of these years.
            YearColumns.Clear();
            if (_plan == null) return;
            foreach (var y in _plan.Settings.Years)
                YearColumns.Add(y);
            SyncFinansieringStartYearAfterPlanChange();
            OnPropertyChanged(nameof(SelectedVagnBaseYear));
        }

        private void SyncFinansieringStartYearAfterPlanChange()
        {
            if (_plan == null) return;
            var years = _plan.Settings.Years.ToList();
            if (years.Count == 0) return;
            // A start year missing from the plan falls back to the first year. For example, years
            // 2025–2029 with a stored 2024 gives 2025. Both branches raise the notification, so
            // bound controls refresh even when the value stays the same.
            if (!years.Contains(_finansieringStartYear))
            {
                _finansieringStartYear = years[0];
                OnPropertyChanged(nameof(FinansieringStartYear));
            }
            else
                OnPropertyChanged(nameof(FinansieringStartYear));
        }

        private void SetModelDirty(bool value)
        {
            // Returns early on an unchanged value, so no notifications are raised. Otherwise the
            // flag is mirrored into plan settings so it is saved with the plan, and every property
            // derived from it is refreshed.
            if (_isModelDirty == value) return;
            _isModelDirty = value;
            if (_plan != null)
                _plan.Settings.ModelDirty = value;
            OnPropertyChanged(nameof(IsModelDirty));
            OnPropertyChanged(nameof(FinansieringBeraknaButtonText));
            OnPropertyChanged(nameof(ShowFinansieringBeraknaButton));
            OnPropertyChanged(nameof(ShowFinansieringLocalRecalcHint));
            OnPropertyChanged(nameof(FinansieringBeraknaNuStaleHighlight));
            NotifyActiveScenarioDisplayChanged();
        }

        private void SetFinansieringAwaitingFirstRecalcAfterEnable(bool value)
        {
            // Same pattern as SetModelDirty. This is the only place the flag changes, so the
            // button text, visibility and highlight notifications always follow it.
            if (_finansieringAwaitingFirstRecalcAfterEnable == value) return;
            _finansieringAwaitingFirstRecalcAfterEnable = value;
            OnPropertyChanged(nameof(FinansieringAwaitingFirstRecalcAfterEnable));
            OnPropertyChanged(nameof(ShowFinansieringBeraknaButton));
            OnPropertyChanged(nameof(FinansieringBeraknaButtonText));
            OnPropertyChanged(nameof(FinansieringBeraknaNuStaleHighlight));
        }

        /// <summary>
        /// Visar beräkningsförloppet i statusfältet och låter WPF rita om gränssnittet.
        /// </summary>
        private void ReportRecalculationProgress(string message)
        {
            // The message goes both to the progress text and to the right-hand part of the status
            // bar.
            CalculationProgressText = message;
            _statusBarProgressRight = message;
            OnPropertyChanged(nameof(StatusBarRightText));
            // While a goal seek can be cancelled, the checkpoint also processes input so the
            // cancel button stays responsive. Otherwise only a background-priority flush runs,
            // which lets pending rendering happen.
            if (ShowGoalSeekCancelButton)
                GoalSeekCheckpoint();
            else
            {
                FlushWpfDispatcherForUiRefresh(DispatcherPriority.Background);
            }
        }

        private void FlushWpfDispatcherForUiRefresh(DispatcherPriority priority)
        {
            if (Application.Current?.Dispatcher == null)
                return;
            try
            {
                // Synchronously invokes an empty delegate at the given priority. The call returns
                // only once the dispatcher reaches that priority, so work queued at higher
                // priorities (bindings, rendering) runs first.
                Application.Current.Dispatcher.Invoke(static () => { }, priority);
            }
            catch (InvalidOperationException)
            {
                /* Ingen dispatcher i kontexten / avstängt */
            }
        }

        /// <summary>
        /// Låter dispatchern behandla bindningar och indata under målsökning, så att t.ex. <b>Avbryt</b> kan tas emot.
        /// </summary>
        private void GoalSeekCheckpoint()
        {
            // Input is a lower priority than DataBind and Render, so the second flush lets queued
            // rendering and user input, such as a click on Avbryt, be handled as well.
            FlushWpfDispatcherForUiRefresh(DispatcherPriority.DataBind);
            FlushWpfDispatcherForUiRefresh(DispatcherPriority.Input);
        }

        private void CancelGoalSeek()
        {
            // Does nothing when no goal seek is running or cancellation was already requested.
            if (_goalSeekCts == null || _goalSeekCts.IsCancellationRequested)
                return;

            if (!UserPreferences.Instance.SuppressGoalSeekCancelConfirmDialog)
            {
                var dr = _dialogService.ShowGoalSeekCancelConfirmDialog();
                // Declining in the dialog keeps the goal seek running. Any other result falls
                // through to cancellation.
                if (dr is GoalSeekCancelConfirmDialogCancelled)
                    return;
                // When the user confirms and ticks the option to stop asking, the preference is
                // saved at once, so later cancels skip the dialog.
                if (dr is GoalSeekCancelConfirmDialogConfirmed confirmed && confirmed.SuppressFuturePrompts)
                {
                    var prefs = UserPreferences.Instance;
                    prefs.SuppressGoalSeekCancelConfirmDialog = true;
                    prefs.Save();
                }
            }

            // Only signals the token. The goal-seek loop stops when it next observes cancellation.
            _goalSeekCts.Cancel();
        }

        /// <summary>
        /// Återställer huvudfönstret om det är minimerat och aktiverar det.
        /// </summary>
        private static void ReactivateMainWindowIfNeeded()
        {
            var mw = Application.Current?.MainWindow;
            if (mw == null)
                return;
            try
            {
                // A minimized window is restored first, because activating it alone would leave it
                // minimized.
                if (mw.WindowState == WindowState.Minimized)
                    mw.WindowState = WindowState.Normal;
                mw.Activate();
            }
            catch (InvalidOperationException)
            {
                /* Huvudfönstret är stängt i detta läge */
            }
        }

        /// <summary>
        /// Read-only for bindings. It is changed only through
        /// SetFinansieringAwaitingFirstRecalcAfterEnable, which also refreshes the dependent button
        /// properties.
        /// </summary>
        public bool FinansieringAwaitingFirstRecalcAfterEnable => _finansieringAwaitingFirstRecalcAfterEnable;

        private void OnFinansieringParameterChanged()
        {
            if (_plan == null) return;
            // Nothing is saved or recalculated when the plan cannot be edited.
            if (!EnsureCanEditPlan()) return;
            TryAutoSave();
            // With both flags on, the plan is recalculated immediately and any error is shown in
            // the status bar instead of being thrown. With recalculate-on-change off, the model is
            // only marked dirty. With it on but automatic financing off, nothing beyond the
            // autosave happens.
            if (_beraknaVidVarjeForandring && _automatiskFinansiering)
            {
                try
                {
                    RecalculateAfterCellEdit();
                }
                catch (Exception ex)
                {
                    StatusText = "Beräkningsfel: " + ex.Message;
                }
            }
            else if (!_beraknaVidVarjeForandring)
                SetModelDirty(true);
        }

        /// <summary>
        /// Keeps digits and at most one decimal separator, normalized to a comma, and accepts a
        /// separator only after at least one digit. For example, "-1 234.5,6" becomes "1234,56":
        /// the minus and space are dropped, '.' becomes ',', and the second ',' is ignored. The
        /// result is therefore never negative.
        /// </summary>
        private static string FilterBeloppTkr(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder();
            bool hasDecimal = false;
            foreach (char c in value)
            {
                if (char.IsDigit(c))
                    sb.Append(c);
                else if ((c == ',' || c == '.') && !hasDecimal && sb.Length > 0)
                {
                    sb.Append(',');
                    hasDecimal = true;
                }
            }

            return sb.ToString();
        }

        private void FinansieringBeraknaNu()
        {
            if (_plan == null) return;
            try
            {
                // Runs the same recalculation as an automatic change, but regardless of the
                // recalculate-on-change and automatic-financing flags.
                RecalculateAfterCellEdit();
            }
            catch (Exception ex)
            {
                StatusText = "Beräkningsfel: " + ex.Message;
            }
        }

        private void SyncFinansieringFromPlanSettings()
        {
            if (_plan == null) return;
            // Writes backing fields directly and raises the notifications at the end, so loading
            // settings does not go through the property setters.
            _automatiskFinansiering = _plan.Settings.BLAuto;
            var years = _plan.Settings.Years.ToList();
            // With an empty year list, only the automatic-financing flag has been loaded; the
            // other fields keep their previous values.
            if (years.Count == 0) return;
            int saved = _plan.Settings.FinansieringStartYear;
            // A saved year is used only if it is positive and one of the plan years. Otherwise the
            // first year is used.
            _finansieringStartYear = saved > 0 && years.Contains(saved) ? saved : years[0];
            if (_plan.Settings.UbLikvidaMedelTkr.HasValue)
                _ubLikvidaMedelTkr = FormatUbForDisplay(_plan.Settings.UbLikvidaMedelTkr.Value);
            else
                _ubLikvidaMedelTkr = "";
            _beraknaVidVarjeForandring = _plan.Settings.BeraknaVidVarjeForandring;
            // A stored dirty flag is restored only when recalculate-on-change is off. With it on,
            // the model is treated as up to date.
            SetModelDirty(!_beraknaVidVarjeForandring && _plan.Settings.ModelDirty);
            // Freshly loaded settings never wait for a first recalculation.
            SetFinansieringAwaitingFirstRecalcAfterEnable(false);
            OnPropertyChanged(nameof(AutomatiskFinansiering));
            OnPropertyChanged(nameof(FinansieringStartYear));
            OnPropertyChanged(nameof(UbLikvidaMedelTkrText));
            OnPropertyChanged(nameof(BeraknaVidVarjeForandring));
            OnPropertyChanged(nameof(ShowFinansieringBeraknaButton));
            OnPropertyChanged(nameof(ShowFinansieringLocalRecalcHint));
            OnPropertyChanged(nameof(ShowFinansieringDetailControls));
            OnPropertyChanged(nameof(SkatteberakningActive));
        }

        private static string FormatUbForDisplay(double v)
        {
            // Values within 1e-9 of a whole number are shown as integers, e.g. 1500.0 gives
            // "1500". Others use Swedish formatting with at most two decimals, e.g. 1500.456 gives
            // "1500,46".
            if (Math.Abs(v - Math.Round(v)) < 1e-9)
                return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
            return v.ToString("0.##", CultureInfo.GetCultureInfo("sv-SE"));
        }

        private static bool TryParseUbLikvidaMedel(string? text, out double ub)
        {
            // The output is 0 whenever parsing fails, including for blank text.
            ub = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string t = text.Trim();
            /* Enbart kommatecken tolkas som svenskt decimalkommatecken. */
            if (t.Contains(',') && !t.Contains('.') &&
                double.TryParse(t, NumberStyles.Any, CultureInfo.GetCultureInfo("sv-SE"), out ub))
                return true;
            // Text with a period, or with neither separator, is tried with invariant culture
            // first, so "12.5" gives 12.5. Swedish culture is the last attempt.
            if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out ub))
                return true;
            return double.TryParse(t, NumberStyles.Any, CultureInfo.GetCultureInfo("sv-SE"), out ub);
        }

        private void PersistFinansieringToPlan()
        {
            if (_plan == null) return;
            _plan.Settings.BLAuto = _automatiskFinansiering;
            _plan.Settings.FinansieringStartYear = _finansieringStartYear;
            // Blank or unparseable text is stored as null (no opening value), not as zero. The
            // dirty flag is not written here; SetModelDirty keeps it in settings.
            _plan.Settings.UbLikvidaMedelTkr = TryParseUbLikvidaMedel(_ubLikvidaMedelTkr, out var ub) ? ub : null;
            _plan.Settings.BeraknaVidVarjeForandring = _beraknaVidVarjeForandring;
        }

        // ── Navigation tree ─────────────────────────────────────────────

        private void BuildTree()
        {
            // Rebuilds TreeNodes from scratch on every call.
            TreeNodes.Clear();
            if (_plan == null) return;

            // Read once and passed to the AO and vagn nodes. The report cluster and its nodes are
            // always created unlocked.
            bool locked = ScenariosLockStructure;

            // Only sheets visible in the navigator get a view model. The project, own-report and
            // notes loops below look sheets up here, so hidden sheets are skipped there too. An
            // unknown sheet type id leaves sheetType null.
            var sheetVms = new Dictionary<string, SheetViewModel>();
            foreach (var sheet in _plan.Sheets)
            {
                if (!SheetNavigatorVisibility.IsVisibleInNavigator(sheet, ShowDevTools))
                    continue;
                _model.SheetTypes.TryGetValue(sheet.SheetTypeId, out var sheetType);
                sheetVms[sheet.Id] = new SheetViewModel(sheet, sheetType);
            }

            var aoCluster = new SheetTreeNode("AO", null, null, null, locked);
            var vagnCluster = new SheetTreeNode("Vagnar", null, null, null, locked);
            var reportCluster = new SheetTreeNode("Rapporter", null, null, null, false);

            // Only the first visible AO sheet gets the Ctrl+A hint.
            string? firstForAo = FirstVisibleAoSheetIdForShortcut();
            foreach (var vm in sheetVms.Values)
            {
                switch (vm.SheetTypeId)
                {
                    case "ao":
                        {
                            string? shortcut = firstForAo != null && string.Equals(vm.Sheet.Id, firstForAo, StringComparison.Ordinal)
                                ? "Ctrl+A"
                                : null;
                            // AO and vagn sheets pass a callback for changes to their summera
                            // inclusion, with false for AO and true for vagn. Summary sheets get
                            // no callback.
                            aoCluster.Children.Add(new SheetTreeNode(
                                vm.Label,
                                vm,
                                () => OnSheetSummeraInclusionChanged(false),
                                ResolveNavRowBackgroundBrush(vm),
                                locked,
                                shortcut));
                            break;
                        }
                    case "summa_ao":
                        aoCluster.Children.Add(new SheetTreeNode(vm.Label, vm, null, ResolveNavRowBackgroundBrush(vm), locked));
                        break;
                    case "vagn":
                        vagnCluster.Children.Add(new SheetTreeNode(vm.Label, vm, () => OnSheetSummeraInclusionChanged(true), ResolveNavRowBackgroundBrush(vm), locked));
                        break;
                    case "summa_vagnar":
                        vagnCluster.Children.Add(new SheetTreeNode(vm.Label, vm, null, ResolveNavRowBackgroundBrush(vm), locked));
                        break;
                    // The tax calculation sheet is not added here. It is inserted into the report
                    // cluster after sorting, by InsertSkatteberakningNavAfterResultatrakning.
                    case "skatteberakning":
                        break;
                    default:
                        // Every remaining type goes into the report cluster, except the three
                        // types that get their own clusters further down.
                        if (!string.Equals(vm.SheetTypeId, "projektrapport", StringComparison.Ordinal)
                            && !string.Equals(vm.SheetTypeId, "egen_rapport", StringComparison.Ordinal)
                            && !string.Equals(vm.SheetTypeId, "user_tab", StringComparison.Ordinal))
                        {
                            string? rapportTillgangligGenvag = ShortcutHintForReportSheetTypeId(vm.SheetTypeId);
                            reportCluster.Children.Add(new SheetTreeNode(
                                vm.Label,
                                vm,
                                null,
                                ResolveNavRowBackgroundBrush(vm),
                                false,
                                rapportTillgangligGenvag));
                        }

                        break;
                }
            }

            // Maps each sheet id to its position in the plan. This map is passed to
            // SortClusterChildren together with each cluster's type order from the catalogue.
            // ToDictionary throws if two sheets share an id.
            var orderIndex = _plan.Sheets
                .Select((s, i) => (s.Id, i))
                .ToDictionary(x => x.Id, x => x.i);
            SortClusterChildren(aoCluster.Children, TableStructureLayoutCatalog.AoSheetTypeNavOrder, orderIndex);
            SortClusterChildren(vagnCluster.Children, TableStructureLayoutCatalog.VagnSheetTypeNavOrder, orderIndex);
            SortClusterChildren(reportCluster.Children, TableStructureLayoutCatalog.ReportSheetTypeNavOrder, orderIndex);
            InsertSkatteberakningNavAfterResultatrakning(reportCluster, sheetVms);

            // The AO and vagn clusters appear only when they have children.
            if (aoCluster.Children.Count > 0)
                TreeNodes.Add(aoCluster);
            if (vagnCluster.Children.Count > 0)
                TreeNodes.Add(vagnCluster);

            {
                // The parameter cluster is always added because the amount-per-square-metre entry
                // is always present. The percentage-curve entry appears only when the plan has
                // curve rows and the model defines curve types.
                var paramCluster = new SheetTreeNode("Parametrar", null, null, null);
                if (_plan.RateCurves.Rows.Count > 0 && _model.RateCurveTypes.Count > 0)
                {
                    // A sheet instance that exists only in the navigation tree, identified by a
                    // fixed navigation id and created with no sheet type.
                    var procentkurvorSheet = new SheetInstance
                    {
                        Id = ProcentkurvorNavigationSheetId,
                        SheetTypeId = "procentkurvor_editor",
                        Label = "Procentkurvor",
                        Summera = false
                    };
                    paramCluster.Children.Add(new SheetTreeNode(
                        procentkurvorSheet.Label,
                        new SheetViewModel(procentkurvorSheet, null),
                        null,
                        null));
                }

                {
                    var kvmTemplates = new SheetInstance
                    {
                        Id = KvmTemplateNavigationSheetId,
                        SheetTypeId = "kvm_template_editor",
                        Label = "Belopp per kvadratmeter",
                        Summera = false
                    };
                    paramCluster.Children.Add(new SheetTreeNode(
                        kvmTemplates.Label,
                        new SheetViewModel(kvmTemplates, null),
                        null,
                        null));
                    TreeNodes.Add(paramCluster);
                }
            }

            // Reports appear only when non-empty, while the project, own-report and notes clusters
            // below are always added, even when empty.
            if (reportCluster.Children.Count > 0)
                TreeNodes.Add(reportCluster);

            var projektCluster = new SheetTreeNode("Projektrapporter", null, null, null);
            // Project reports are ordered by label using the current culture, not by their
            // position in the plan.
            foreach (var sheet in _plan.Sheets
                .Where(s => string.Equals(s.SheetTypeId, "projektrapport", StringComparison.Ordinal))
                .OrderBy(s => s.Label, StringComparer.CurrentCulture))
            {
                if (sheetVms.TryGetValue(sheet.Id, out var vm))
                {
                    projektCluster.Children.Add(new SheetTreeNode(
                        vm.Label,
                        vm,
                        null,
                        ResolveNavRowBackgroundBrush(vm)));
                }
            }

            TreeNodes.Add(projektCluster);

            var egenCluster = new SheetTreeNode("Egna rapporter", null, null, null);
            foreach (var sheet in _plan.Sheets
                .Where(s => string.Equals(s.SheetTypeId, "egen_rapport", StringComparison.Ordinal))
                .OrderBy(s => s.Label, StringComparer.CurrentCulture))
            {
                if (sheetVms.TryGetValue(sheet.Id, out var vm))
                {
                    egenCluster.Children.Add(new SheetTreeNode(
                        vm.Label,
                        vm,
                        null,
                        ResolveNavRowBackgroundBrush(vm)));
                }
            }

            TreeNodes.Add(egenCluster);

            var notesCluster = new SheetTreeNode("Egna anteckningar", null, null, null);
            foreach (var sheet in _plan.Sheets
                .Where(s => string.Equals(s.SheetTypeId, "user_tab", StringComparison.Ordinal))
                .OrderBy(s => s.Label, StringComparer.CurrentCulture))
            {
                if (sheetVms.TryGetValue(sheet.Id, out var vm))
                {
                    notesCluster.Children.Add(new SheetTreeNode(
                        vm.Label,
                        vm,
                        null,
                        ResolveNavRowBackgroundBrush(vm)));
                }
            }

            TreeNodes.Add(notesCluster);

            // The chart and scenario trees are rebuilt together with the sheet tree, so one call
            // refreshes all three navigators.
            BuildChartTree();
            BuildScenarioTree();
            OnPropertyChanged(nameof(IsVagnOrderAlphabetical));
            OnPropertyChanged(nameof(IsVagnOrderGroupByPrimarEtikett));
            RefreshTitleAndPaneHeaderChrome();
            OnPropertyChanged(nameof(ScenariosLockStructure));
            RefreshVagnEtikettTooltips();
        }

        /// <summary>
        /// False with no plan, because a null count compared with 0 is false.
        /// </summary>
        public bool HasCharts => _plan?.Charts.Count > 0;

        private void BuildChartTree()
        {
            ChartNodes.Clear();
            if (_plan == null)
            {
                OnPropertyChanged(nameof(HasCharts));
                return;
            }

            var root = new ChartTreeNode("Diagram");

            // A single "Diagram" root holds the charts in SortOrder. The root is added even when
            // there are no charts.
            foreach (var chart in _plan.Charts.OrderBy(c => c.SortOrder))
                root.Children.Add(new ChartTreeNode(chart.Name, chart));

            ChartNodes.Add(root);
            OnPropertyChanged(nameof(HasCharts));
        }

        /// <summary>Diagrammet som visas i aktiv flik. Att sätta det nollställer flikens valda blad.</summary>
        public ChartDefinition? SelectedChart
        {
            get => ActivePane.SelectedChart;
            set
            {
                // A pane shows either a chart or a sheet, so selecting a chart clears the sheet.
                // The notifications and panel updates that follow refresh every side panel that
                // depends on this choice.
                ActivePane.SelectedChart = value;
                ActivePane.SelectedSheet = null;
                OnPropertyChanged(nameof(SelectedChart));
                OnPropertyChanged(nameof(SelectedSheet));
                OnPropertyChanged(nameof(ShowVagnSidePanel));
                OnPropertyChanged(nameof(IsProjektrapportPanelVisible));
                OnPropertyChanged(nameof(IsEgenRapportPanelVisible));
                OnPropertyChanged(nameof(IsDupontPanelVisible));
                OnPropertyChanged(nameof(IsSnabbdiagramPanelVisible));
                OnPropertyChanged(nameof(IsKombodiagramPanelVisible));
                SyncChartTreeToActivePaneChart();
                SyncTreeToActivePaneSheet();
                UpdateActiveProjektrapportPanel();
                UpdateActiveEgenRapportPanel();
                UpdateActiveDupontPanel();
                UpdateActiveSnabbdiagramPanel();
                UpdateActiveKombodiagramPanel();
            }
        }

        /// <summary>Växlar till en annan flik som redan visar diagrammet, annars visas det i aktiv flik.</summary>
        public void SelectChart(ChartDefinition chart)
        {
            // The active pane is skipped. The first other pane showing a chart with the same id
            // becomes active instead of opening the chart a second time.
            for (int i = 0; i < _panes.Count; i++)
            {
                if (i == _activePaneIndex)
                    continue;
                var c = _panes[i].SelectedChart;
                if (c != null && string.Equals(c.Id, chart.Id, StringComparison.Ordinal))
                {
                    SetActivePaneIndex(i);
                    return;
                }
            }

            SelectedChart = chart;
        }

        /// <summary>Första sparade envärdesdiagram som visar exakt raden <paramref name="rowId"/> i bladet <paramref name="sheetId"/>.</summary>
        public ChartDefinition? FindExistingSingleValueChartForRow(string sheetId, string rowId)
        {
            if (_plan == null) return null;
            // Matches on ordinal sheet and row ids and takes the lowest SortOrder when several
            // charts qualify.
            return _plan.Charts
                .Where(c =>
                    c.Kind == ChartKind.SingleValue
                    && c.RowReferences.Count == 1
                    && string.Equals(c.RowReferences[0].SheetId, sheetId, StringComparison.Ordinal)
                    && string.Equals(c.RowReferences[0].RowId, rowId, StringComparison.Ordinal))
                .OrderBy(c => c.SortOrder)
                .FirstOrDefault();
        }

        public void AddChart(ChartDefinition chart)
        {
            if (_plan == null) return;
            if (!EnsureCanEditPlan()) return;
            // The new chart's SortOrder is the current count, so it sorts last; with 3 charts it
            // gets 3.
            chart.SortOrder = _plan.Charts.Count;
            _plan.Charts.Add(chart);
            BuildChartTree();
            TryAutoSave();
        }

        /// <summary>Öppnar diagrammet i en ny flik (högst 4 flikar); finns redan 4 används första fliken som inte är aktiv.</summary>
        public int OpenChartInNewPane(ChartDefinition chart)
        {
            int newPaneIndex;
            if (_panes.Count < MaxPanes)
            {
                // The current view is captured as the back target before the new pane is created.
                CapturePaneBackTargetFromCurrentView(null);
                var newPane = new GridPaneViewModel(_panes.Count, BuildPaneHeaderLabel, BuildPaneHeaderChromeBrush);
                _panes.Add(newPane);
                newPaneIndex = _panes.Count - 1;
                OnPropertyChanged(nameof(PaneCount));
                CommandManager.InvalidateRequerySuggested();
                PaneLayoutChanged?.Invoke();
            }
            else
            {
                // When the pane limit is reached, the first pane that is not active is reused. For
                // example, with 4 panes and pane 0 active, pane 1 gets the chart. The last index
                // is only a fallback.
                newPaneIndex = _panes.Count - 1;
                for (var i = 0; i < _panes.Count; i++)
                {
                    if (i != _activePaneIndex)
                    {
                        newPaneIndex = i;
                        break;
                    }
                }
            }

            // The chart is set directly on the pane without changing the active pane. The index is
            // returned so the caller can activate it.
            _panes[newPaneIndex].SelectedChart = chart;
            _panes[newPaneIndex].SelectedSheet = null;
            return newPaneIndex;
        }

        public void RemoveChart(ChartDefinition chart)
        {
            if (_plan == null) return;
            if (!EnsureCanEditPlan()) return;
            _plan.Charts.Remove(chart);
            foreach (var pane in _panes)
            {
                // Panes are matched by chart id, not by reference.
                if (pane.SelectedChart?.Id == chart.Id)
                {
                    pane.SelectedChart = null;
                    pane.SelectedSheet = null;
                }
            }

            BuildChartTree();
            TryAutoSave();
            UpdateActiveSnabbdiagramPanel();
            UpdateActiveKombodiagramPanel();
            OnPropertyChanged(nameof(IsSnabbdiagramPanelVisible));
            OnPropertyChanged(nameof(IsKombodiagramPanelVisible));
            OnPropertyChanged(nameof(SelectedChart));
        }

        public void RemoveAllCharts()
        {
            if (_plan == null) return;
            if (!EnsureCanEditPlan()) return;
            // Every pane showing any chart is cleared, along with its selected sheet.
            _plan.Charts.Clear();
            foreach (var pane in _panes)
            {
                if (pane.SelectedChart != null)
                {
                    pane.SelectedChart = null;
                    pane.SelectedSheet = null;
                }
            }

            BuildChartTree();
            TryAutoSave();
            UpdateActiveSnabbdiagramPanel();
            UpdateActiveKombodiagramPanel();
            OnPropertyChanged(nameof(IsSnabbdiagramPanelVisible));
            OnPropertyChanged(nameof(IsKombodiagramPanelVisible));
            OnPropertyChanged(nameof(SelectedChart));
        }

        /// <summary>Efter redigering: bygg om diagramträdet, uppdatera flikar som visar diagrammet och spara.</summary>
        public void UpdateChart(ChartDefinition chart)
        {
            if (_plan == null) return;
            if (!EnsureCanEditPlan()) return;
            // The chart is edited in place, so only the tree (names, order) is rebuilt and panes
            // showing it, matched by id, are told to redraw.
            BuildChartTree();
            foreach (var pane in _panes)
            {
                if (pane.SelectedChart?.Id == chart.Id)
                    pane.RaiseChartChanged();
            }

            TryAutoSave();
            ChartsNeedVisualRefresh?.Invoke();
        }

        public bool HasScenarios => _plan != null;

        /// <summary>
        /// Structure is locked as soon as the plan has any user scenario.
        /// </summary>
        public bool ScenariosLockStructure => _plan != null && ScenarioManager.HasUserScenarios(_plan);

        public string AoVagnStructureLockTooltip =>
            "AO och vagnar kan inte läggas till, tas bort eller döpas om när planen innehåller scenarier. Ta bort användarscenarierna om du vill ändra strukturen.";

        private static void RefreshScenariosLockStructureRecursive(SheetTreeNode node, bool locked)
        {
            // Updates the existing node and all its descendants without rebuilding the tree.
            node.RefreshScenariosLockStructure(locked);
            foreach (var c in node.Children)
                RefreshScenariosLockStructureRecursive(c, locked);
        }

        private void RefreshSheetTreeLockVisuals()
        {
            bool locked = ScenariosLockStructure;
            foreach (var n in TreeNodes)
                RefreshScenariosLockStructureRecursive(n, locked);
            OnPropertyChanged(nameof(ScenariosLockStructure));
            // Commands whose availability depends on the lock are asked to re-evaluate.
            CommandManager.InvalidateRequerySuggested();
        }

        private void BuildScenarioTree()
        {
            ScenarioNodes.Clear();
            if (_plan == null)
            {
                OnPropertyChanged(nameof(HasScenarios));
                return;
            }

            // Holds only user scenarios. The root is added even when there are none.
            var root = new ScenarioTreeNode("Scenarion");
            foreach (var scenario in ScenarioManager.GetUserScenarios(_plan))
                root.Children.Add(new ScenarioTreeNode(scenario.Name, scenario));
            ScenarioNodes.Add(root);
            OnPropertyChanged(nameof(HasScenarios));
        }

        private static string SuggestDefaultScenarioName(PlanState plan)
        {
            // Names are trimmed and compared case-insensitively, so an existing "scenario 1 "
            // blocks "Scenario 1".
            var used = new HashSet<string>(plan.Scenarios.Select(s => (s.Name ?? "").Trim()), StringComparer.OrdinalIgnoreCase);
            // Returns the first free "Scenario k". With "Scenario 1" and "Scenario 2" taken, it
            // returns "Scenario 3".
            for (int k = 1; k < 10000; k++)
            {
                var candidate = $"Scenario {k}";
                if (!used.Contains(candidate))
                    return candidate;
            }

            // Fallback after 9999 taken names: a time-of-day suffix.
            return $"Scenario {DateTime.Now:HHmmss}";
        }
    }
}
