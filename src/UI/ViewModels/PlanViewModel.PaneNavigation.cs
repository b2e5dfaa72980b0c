/*
 * Handles the plan's recalculation mode, the formula bar's context, and sheet and chart navigation
 * across split grid panes. Most properties here read from the active pane, so selecting a sheet,
 * switching panes, adding panes and removing panes each raise the same long set of change
 * notifications and refresh the trees and side panels. The shared state is `_panes`,
 * `_activePaneIndex`, the `_formulaContext*` and `_userBlockContext*` fields, and one "back"
 * target held in the `_paneBack*` fields. Before leaving a view, navigation records where it came
 * from. Going back first activates the remembered pane, then reopens its sheet or chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    /// <summary>
    /// Turns automatic recalculation on every change on or off. The value is mirrored into the
    /// plan's settings, then the plan is recalculated when switching on, then the plan is
    /// auto-saved.
    /// </summary>
    public bool BeraknaVidVarjeForandring
    {
        get => _beraknaVidVarjeForandring;
        set
        {
            // With no plan loaded, the edit-permission check is skipped and only the field
            // changes; nothing is written to settings, recalculated or saved.
            if (_plan != null && _beraknaVidVarjeForandring != value)
            {
                if (!EnsureCanEditPlan())
                {
                    // The field is unchanged at this point, so raising PropertyChanged makes
                    // bindings read the old value again, and a toggle the user just flipped snaps
                    // back.
                    OnPropertyChanged(nameof(BeraknaVidVarjeForandring));
                    return;
                }
            }

            // When SetProperty reports no change, the rest of the setter is skipped, so setting
            // the same value twice never triggers a recalc or a save.
            if (!SetProperty(ref _beraknaVidVarjeForandring, value))
                return;

            // The setting is stored on the plan as well as in the field, so it is saved with the
            // plan by the TryAutoSave call below.
            if (_plan != null)
                _plan.Settings.BeraknaVidVarjeForandring = value;
            // These three computed properties read `_beraknaVidVarjeForandring` and have no
            // setters of their own, so they must be announced by name here.
            OnPropertyChanged(nameof(ShowFinansieringBeraknaButton));
            OnPropertyChanged(nameof(ShowFinansieringLocalRecalcHint));
            OnPropertyChanged(nameof(FinansieringBeraknaNuStaleHighlight));
            // Asks WPF to re-run CanExecute on bound commands, so that commands evaluate their
            // availability against the new mode.
            CommandManager.InvalidateRequerySuggested();

            // Switching from manual mode → auto mode: recalculate immediately so any
            // pending changes made while in manual mode are applied at once, rather
            // than waiting for the next cell edit.
            if (value && _plan != null)
            {
                // A failed recalculation is reported in StatusText instead of being thrown, so the
                // auto-save below still runs.
                try { RecalculateAfterCellEdit(); }
                catch (System.Exception exCalc) { StatusText = "Beräkningsfel: " + exCalc.Message; }
            }

            // Persist after the setting and the optional recalc.
            if (_plan != null)
                TryAutoSave();
        }
    }

    /// <summary>
    /// True when the model has pending changes that have not been recalculated.
    /// Used by the manual "Calculate now" / "Recalculate" button.
    /// </summary>
    public bool IsModelDirty => _isModelDirty;

    /// <summary>
    /// Label for the manual recalc button on the finance sheet.
    /// Shows "Calculate now" while awaiting the first recalc in automatic financing;
    /// otherwise shows "Recalculate" when pending edits exist.
    /// </summary>
    public string FinansieringBeraknaButtonText =>
        (_finansieringAwaitingFirstRecalcAfterEnable && _automatiskFinansiering) ? "Beräkna nu" : (_isModelDirty ? "Räkna om..." : "Beräkna nu");

    /// <summary>Manual recalc strip: visible when auto financing awaits its first recalc, or when auto recalc is off and the model is dirty.</summary>
    public bool ShowFinansieringBeraknaButton => (_automatiskFinansiering && _finansieringAwaitingFirstRecalcAfterEnable) || (!_beraknaVidVarjeForandring && _isModelDirty);

    /// <summary>Hint shown when manual mode has pending changes.</summary>
    public bool ShowFinansieringLocalRecalcHint => !_beraknaVidVarjeForandring && _isModelDirty;

    /// <summary>Highlight "Beräkna nu" when manual mode and there are pending model changes (dirty).</summary>
    public bool FinansieringBeraknaNuStaleHighlight => !_finansieringAwaitingFirstRecalcAfterEnable && _isModelDirty && !_beraknaVidVarjeForandring;

    /// <summary>
    /// Has no setter, so bindings refresh only when PropertyChanged is raised for this name.
    /// </summary>
    public bool ShowFinansieringDetailControls => _automatiskFinansiering;

    /// <summary>
    /// Several sync paths below write `_formulaBarText` directly and raise notification only when
    /// they clear a non-empty value. This setter is used when real text is shown.
    /// </summary>
    public string FormulaBarText
    {
        get => _formulaBarText;
        set => SetProperty(ref _formulaBarText, value);
    }

    /// <summary>
    /// Read-only when no plan is loaded or the view model is read-only. In a user-block context the
    /// bar is editable only while a user-block sheet is set. Otherwise it needs a row, a year, and
    /// a row that reports that year's cell as editable. Label and rate-curve contexts set the year
    /// to null, so they always end up read-only.
    /// </summary>
    public bool FormulaBarIsReadOnly
    {
        get
        {
            if (_plan == null || IsReadOnly)
                return true;
            if (_formulaContextKind == FormulaContextKind.UserBlock)
            {
                return _userBlockContextSheet == null;
            }

            return _formulaContextRow == null || _formulaContextYear == null
                || !_formulaContextRow.IsCellEditable(_formulaContextYear.Value);
        }
    }

    /// <summary>Convenience: selected sheet in the active pane.</summary>
    public SheetViewModel? SelectedSheet
    {
        // Reads through to the active pane, so its value changes when the pane switches without
        // this setter running. For that reason the pane methods announce SelectedSheet themselves.
        get => ActivePane.SelectedSheet;
        set
        {
            // When the active pane already holds an equal view model, this returns early.
            // Reselecting then neither reloads rows nor raises notifications.
            if (EqualityComparer<SheetViewModel?>.Default.Equals(ActivePane.SelectedSheet, value))
                return;
            ActivePane.SelectedSheet = value;
            // Clearing the chart makes the pane show the sheet rather than a previously opened
            // chart.
            ActivePane.SelectedChart = null;
            // Rows are reloaded for the new selection before any dependent property is announced.
            LoadSheetRows();
            OnPropertyChanged(nameof(SelectedSheet));
            OnPropertyChanged(nameof(ShowVagnSidePanel));
            OnPropertyChanged(nameof(IsProjektrapportPanelVisible));
            OnPropertyChanged(nameof(IsEgenRapportPanelVisible));
            OnPropertyChanged(nameof(IsDupontPanelVisible));
            OnPropertyChanged(nameof(IsSnabbdiagramPanelVisible));
            OnPropertyChanged(nameof(IsKombodiagramPanelVisible));
            OnPropertyChanged(nameof(VagnToolsPanelTitle));
            OnPropertyChanged(nameof(SelectedVagnBaseYear));
            OnPropertyChanged(nameof(VagnBaseYearPickerEnabled));
            OnPropertyChanged(nameof(ShowDualFaceToggleColumn));
            OnPropertyChanged(nameof(ShowProcentkurvorCurveActionColumn));
            OnPropertyChanged(nameof(IsCurrentVagnInvestmentParametersActive));
            OnPropertyChanged(nameof(CurrentVagnSheetId));
            // These window checks run on every sheet change, as they do in SetActivePaneIndex and
            // RemovePaneAtCore.
            CloseInvestmentParametersWindowIfVagnChanged();
            CloseInvesteringskalkylWindowIfVagnChanged();
            OnPropertyChanged(nameof(ShowKvmTemplateColumns));
            OnPropertyChanged(nameof(ShowAoRateCurveActionsColumn));
            OnPropertyChanged(nameof(ShowAoSidePanel));
            OnPropertyChanged(nameof(IsCurrentSheetVacancyCurveActive));
            OnPropertyChanged(nameof(CurrentSheetVacancyCurveName));
            RefreshTitleAndPaneHeaderChrome();
            CommandManager.InvalidateRequerySuggested();
            // Both tree syncs raise `_suppressTreeSelection` while they set IsSelected, so tree
            // selection handlers can tell these changes from user clicks.
            SyncTreeToActivePaneSheet();
            SyncChartTreeToActivePaneChart();
            UpdateActiveProjektrapportPanel();
            UpdateActiveEgenRapportPanel();
            UpdateActiveDupontPanel();
            UpdateActiveSnabbdiagramPanel();
            UpdateActiveKombodiagramPanel();

            // In manual recalculation mode with pending edits, the newly shown sheet is passed to
            // RefreshLocalRecalcForVisibleSheet. A null selection skips this call here, whereas
            // SetActivePaneIndex passes a possibly null sheet.
            if (!_beraknaVidVarjeForandring && _isModelDirty && value != null)
            {
                RefreshLocalRecalcForVisibleSheet(value.Sheet);
            }
        }
    }

    /// <summary>
    /// Pass-through to the active pane. Its value changes with the active pane's sheet and is
    /// announced by name in the SelectedSheet setter and the pane-switching methods.
    /// </summary>
    public bool ShowDualFaceToggleColumn => ActivePane.ShowDualFaceToggleColumn;

    public bool ShowSummaColumn => ActivePane.ShowSummaColumn;

    public bool ShowProcentkurvorCurveActionColumn => ActivePane.ShowProcentkurvorCurveActionColumn;

    public bool ShowKvmTemplateColumns => ActivePane.ShowKvmTemplateColumns;

    public bool ShowAoRateCurveActionsColumn => ActivePane.ShowAoRateCurveActionsColumn;

    /// <summary>
    /// A null sheet clears the active pane's selection. Otherwise, if another pane already shows a
    /// sheet with the same Id, that pane is activated and the current pane keeps its sheet. For
    /// example, with pane 0 active and pane 1 showing sheet X, selecting X switches to pane 1.
    /// </summary>
    public void SelectSheet(SheetViewModel? sheet)
    {
        if (sheet == null)
        {
            SelectedSheet = null;
            return;
        }

        // If another pane is already showing this exact sheet, activate that pane instead.
        for (int i = 0; i < _panes.Count; i++)
        {
            if (i == _activePaneIndex) continue;
            var otherPane = _panes[i];
            var otherSel = otherPane.SelectedSheet;
            // Sheets are matched by Id with an ordinal comparison, not by reference, because
            // callers such as the shortcut methods build a fresh SheetViewModel for each
            // navigation.
            if (otherSel != null && string.Equals(otherSel.Sheet.Id, sheet.Sheet.Id, System.StringComparison.Ordinal))
            {
                SetActivePaneIndex(i);
                return;
            }
        }

        SelectedSheet = sheet;
    }

    /// <summary>
    /// R / B / K / N / O / V: opens the first visible sheet instance of the matching sheet type
    /// (<c>resultatrakning</c>, <c>balansrakning</c>, <c>kassaflodesanalys</c>, <c>nyckeltal</c>,
    /// <c>overblick</c>, <c>overblick_valda_vagnar</c>).
    /// </summary>
    /// <returns>False when no such sheet exists or the key has no shortcut.</returns>
    public bool TryNavigateReportSheetFromAltKeyboardShortcut(Key key)
    {
        // Without a loaded plan, no shortcut navigates.
        if (_plan == null)
        {
            return false;
        }

        SheetInstance? inst;
        switch (key)
        {
            case Key.R:
                { inst = FindFirstVisibleSheetByTypeId("resultatrakning"); break; }
            case Key.B:
                { inst = FindFirstVisibleSheetByTypeId("balansrakning"); break; }

            case Key.K:
                { inst = FindFirstVisibleSheetByTypeId("kassaflodesanalys"); break; }
            case Key.N:
                { inst = FindFirstVisibleSheetByTypeId("nyckeltal"); break; }
            case Key.O:
                { inst = FindFirstVisibleSheetByTypeId("overblick"); break; }
            // The default label sits before `case Key.V`, but C# matches case labels regardless of
            // their order, so V still finds its sheet type.
            default:
                { inst = null; break; }
            case Key.V:
                { inst = FindFirstVisibleSheetByTypeId("overblick_valda_vagnar"); break; }
        }

        if (inst == null)
        {
            return false;
        }

        // An instance whose SheetTypeId is missing from `_model.SheetTypes` cannot be wrapped in a
        // view model, so the shortcut reports failure.
        if (!_model.SheetTypes.TryGetValue(inst.SheetTypeId, out var st))
        {
            return false;
        }

        // Goes through SelectSheet, so a pane that already shows this sheet is activated instead
        // of the current pane.
        SelectSheet(new SheetViewModel(inst, st));
        return true;
    }

    /// <summary>
    /// Keyboard shortcut: opens the AO sheet instance chosen for the shortcut.
    /// </summary>
    public bool TryNavigateAoSheetFromKeyboardShortcut()
    {
        if (_plan == null)
        {
            return false;
        }

        // A null result from FindFirstVisibleAoSheetInstanceForShortcut means there is no instance
        // to open, and the method returns false.
        var inst = FindFirstVisibleAoSheetInstanceForShortcut();
        if (inst == null)
        {
            return false;
        }

        if (!_model.SheetTypes.TryGetValue(inst.SheetTypeId, out var st))
        {
            return false;
        }

        SelectSheet(new SheetViewModel(inst, st));
        return true;
    }

    /// <summary>
    /// Folder nodes (no Sheet) are ignored. Clicking the sheet that is already shown, with no chart
    /// over it, does nothing. Otherwise the current view becomes the back target when the sheet
    /// differs or a chart was showing, and then the sheet is selected.
    /// </summary>
    public void NavigateToSheetTreeNode(SheetTreeNode node)
    {
        if (node.Sheet == null) return;
        var prevSheetId = ActivePane.SelectedSheet?.Sheet.Id;
        if (prevSheetId != null
            && string.Equals(prevSheetId, node.Sheet.Sheet.Id, System.StringComparison.Ordinal)
            && ActivePane.SelectedChart == null)
            return;

        // Taken before any selection changes, while the formula context still describes the
        // focused cell in the sheet being left.
        var restoreBeforeMove = GetPaneBackRestoreSnapshotForCurrentSelection();
        var movingToDifferentSheet =
            prevSheetId == null
            || !string.Equals(prevSheetId, node.Sheet.Sheet.Id, System.StringComparison.Ordinal);
        var wasChartShown = ActivePane.SelectedChart != null;
        if (movingToDifferentSheet || wasChartShown)
            CapturePaneBackTargetFromCurrentView(restoreBeforeMove);
        // Cleared here as well as in the SelectedSheet setter because that setter returns early
        // for an equal sheet. Without this line, returning from a chart to the same sheet would
        // leave the chart shown.
        ActivePane.SelectedChart = null;
        SelectSheet(node.Sheet);
    }

    /// <summary>
    /// Flat order: same as the sheet tree (category folders with sheet leaves).
    /// <paramref name="delta"/> = +1 (next) or −1 (previous).
    /// </summary>
    /// <returns>False at list ends, empty model, or <paramref name="delta"/> is 0.</returns>
    public bool TryNavigateAdjacentSheetInTree(int delta, out SheetTreeNode? targetNode)
    {
        targetNode = null;
        if (_plan == null || delta == 0)
        {
            return false;
        }
        // Walks every root depth-first with parents before children, so the flat leaf list follows
        // the tree's top-to-bottom order.
        var leaves = new List<SheetTreeNode>();
        foreach (var root in TreeNodes)
        {
            AppendSheetTreeLeaves(root, leaves);
        }

        if (leaves.Count == 0)
        {
            return false;
        }
        var curId = ActivePane.SelectedSheet?.Sheet.Id;
        int curIdx = leaves.FindIndex(n
            => n.Sheet != null && curId != null
               && string.Equals(n.Sheet.Sheet.Id, curId, System.StringComparison.Ordinal));
        // For example, with 5 leaves and no match, delta +1 gives index −1 + 1 = 0 (the first
        // leaf), and delta −1 gives 5 − 1 = 4 (the last leaf).
        if (curIdx < 0)
        {
            // No sheet highlighted: start from the first leaf going forward, or the last going backward.
            curIdx = delta > 0 ? -1 : leaves.Count;
        }
        var targetIdx = curIdx + delta;
        // There is no wrap-around: stepping past either end returns false. A delta of +2 from
        // index 3 of 5 gives 5, which is out of range, so it also returns false.
        if (targetIdx < 0 || targetIdx >= leaves.Count)
        {
            return false;
        }

        targetNode = leaves[targetIdx];
        // Goes through NavigateToSheetTreeNode, so the back target is recorded just as it is for a
        // tree click.
        NavigateToSheetTreeNode(targetNode);
        return true;
    }

    /// <summary>
    /// A node with a sheet is added before its children, and its children are still visited, so
    /// sheet nodes nested at any depth are collected.
    /// </summary>
    private static void AppendSheetTreeLeaves(SheetTreeNode node, List<SheetTreeNode> leaves)
    {
        if (node.Sheet != null) leaves.Add(node);

        foreach (var c in node.Children)
        {
            AppendSheetTreeLeaves(c, leaves);
        }
    }

    /// <summary>
    /// True only while one of the tree sync methods is setting IsSelected.
    /// </summary>
    public bool SuppressTreeSelection => _suppressTreeSelection;

    /// <summary>
    /// Out-of-range indexes and the already active index are ignored. The early return for the
    /// current index means none of the refresh calls below run in that case.
    /// </summary>
    public void SetActivePaneIndex(int index)
    {
        if (index < 0 || index >= _panes.Count || index == _activePaneIndex) return;

        // The old pane is deactivated before the index moves, so only the new pane is left with
        // IsActive set.
        _panes[_activePaneIndex].IsActive = false;
        _activePaneIndex = index;
        _panes[_activePaneIndex].IsActive = true;

        SyncTreeToActivePaneSheet();
        SyncChartTreeToActivePaneChart();
        OnPropertyChanged(nameof(ActivePane));
        OnPropertyChanged(nameof(SelectedSheet));
        OnPropertyChanged(nameof(ShowPreYearColumn));
        OnPropertyChanged(nameof(ShowVagnSidePanel));
        OnPropertyChanged(nameof(VagnToolsPanelTitle));
        OnPropertyChanged(nameof(SelectedVagnBaseYear));
        OnPropertyChanged(nameof(VagnBaseYearPickerEnabled));
        OnPropertyChanged(nameof(ShowDualFaceToggleColumn));
        OnPropertyChanged(nameof(ShowProcentkurvorCurveActionColumn));
        OnPropertyChanged(nameof(ShowKvmTemplateColumns));
        OnPropertyChanged(nameof(ShowAoRateCurveActionsColumn));
        OnPropertyChanged(nameof(IsCurrentVagnInvestmentParametersActive));
        OnPropertyChanged(nameof(CurrentVagnSheetId));
        CloseInvestmentParametersWindowIfVagnChanged();
        CloseInvesteringskalkylWindowIfVagnChanged();
        OnPropertyChanged(nameof(ShowAoSidePanel));
        OnPropertyChanged(nameof(IsCurrentSheetVacancyCurveActive));
        OnPropertyChanged(nameof(CurrentSheetVacancyCurveName));
        OnPropertyChanged(nameof(IsProjektrapportPanelVisible));
        OnPropertyChanged(nameof(IsEgenRapportPanelVisible));
        OnPropertyChanged(nameof(IsDupontPanelVisible));
        OnPropertyChanged(nameof(SelectedChart));
        OnPropertyChanged(nameof(IsSnabbdiagramPanelVisible));
        OnPropertyChanged(nameof(SnabbdiagramToolsPanelTitle));
        OnPropertyChanged(nameof(IsKombodiagramPanelVisible));
        OnPropertyChanged(nameof(KombodiagramToolsPanelTitle));
        RefreshTitleAndPaneHeaderChrome();
        RefreshVagnTemplateList();
        CommandManager.InvalidateRequerySuggested();
        UpdateActiveProjektrapportPanel();
        UpdateActiveEgenRapportPanel();
        UpdateActiveDupontPanel();
        UpdateActiveSnabbdiagramPanel();
        UpdateActiveKombodiagramPanel();
        // Raised after all notifications and panel updates, so subscribers see the new pane's
        // complete state.
        ActivePaneChanged?.Invoke();

        // The manual-mode refresh passes the new pane's sheet even when it is null, unlike the
        // SelectedSheet setter.
        if (!_beraknaVidVarjeForandring && _isModelDirty)
        {
            RefreshLocalRecalcForVisibleSheet(ActivePane.SelectedSheet?.Sheet);
        }
    }

    private void AddPane()
    {
        // Does nothing once MaxPanes is reached or when no plan is loaded. The work runs inside
        // UiBusyCursor.RunUntilIdle.
        if (_panes.Count >= MaxPanes || _plan == null) return;
        UiBusyCursor.RunUntilIdle(AddPaneCore);
    }

    private void AddPaneCore()
    {
        // The back target is captured while the old pane is still active, so navigating back
        // returns to it from the new pane.
        CapturePaneBackTargetFromCurrentView();
        // The new pane's index equals the count before adding. With 2 panes it gets index 2, which
        // SetActivePaneIndex then activates.
        var newPane = new GridPaneViewModel(_panes.Count, BuildPaneHeaderLabel, BuildPaneHeaderChromeBrush);
        _panes.Add(newPane);
        OnPropertyChanged(nameof(PaneCount));
        CommandManager.InvalidateRequerySuggested();
        PaneLayoutChanged?.Invoke();
        SetActivePaneIndex(_panes.Count - 1);
    }

    public void RemovePaneAt(int index)
    {
        // The last remaining pane can never be removed, and an invalid index is ignored.
        if (_panes.Count <= 1 || index < 0 || index >= _panes.Count) return;
        UiBusyCursor.RunUntilIdle(() => RemovePaneAtCore(index));
    }

    private void RemovePaneAtCore(int index)
    {
        // Runs before RemoveAt, because the stored back index is compared against the numbering
        // from before the panes shift.
        AdjustPaneBackTargetAfterPaneRemoved(index);
        _panes.RemoveAt(index);
        // Examples with panes 0–3: active 2, remove 1 → active 1 (the same pane). Active 3, remove
        // 3 → 3 is out of range, so 2. Active 2, remove 2 → stays 2, which is now the former pane
        // 3.
        if (index < _activePaneIndex)
        {
            _activePaneIndex--;
        }
        else if (_activePaneIndex >= _panes.Count)
        {
            _activePaneIndex = _panes.Count - 1;
        }
        // Every IsActive flag is rewritten, because the removed pane may have been the active one
        // and its successor was never flagged.
        for (int i = 0; i < _panes.Count; i++)
            _panes[i].IsActive = (i == _activePaneIndex);

        OnPropertyChanged(nameof(PaneCount));
        OnPropertyChanged(nameof(ActivePane));
        OnPropertyChanged(nameof(SelectedSheet));
        OnPropertyChanged(nameof(ShowPreYearColumn));
        OnPropertyChanged(nameof(ShowVagnSidePanel));
        OnPropertyChanged(nameof(VagnToolsPanelTitle));
        OnPropertyChanged(nameof(SelectedVagnBaseYear));
        OnPropertyChanged(nameof(VagnBaseYearPickerEnabled));
        OnPropertyChanged(nameof(ShowDualFaceToggleColumn));
        OnPropertyChanged(nameof(ShowProcentkurvorCurveActionColumn));
        OnPropertyChanged(nameof(ShowKvmTemplateColumns));
        OnPropertyChanged(nameof(ShowAoRateCurveActionsColumn));
        OnPropertyChanged(nameof(IsCurrentVagnInvestmentParametersActive));
        OnPropertyChanged(nameof(CurrentVagnSheetId));
        CloseInvestmentParametersWindowIfVagnChanged();
        CloseInvesteringskalkylWindowIfVagnChanged();
        OnPropertyChanged(nameof(ShowAoSidePanel));
        OnPropertyChanged(nameof(IsCurrentSheetVacancyCurveActive));
        OnPropertyChanged(nameof(CurrentSheetVacancyCurveName));
        OnPropertyChanged(nameof(IsProjektrapportPanelVisible));
        OnPropertyChanged(nameof(IsEgenRapportPanelVisible));
        OnPropertyChanged(nameof(IsDupontPanelVisible));
        OnPropertyChanged(nameof(SelectedChart));
        OnPropertyChanged(nameof(IsSnabbdiagramPanelVisible));
        OnPropertyChanged(nameof(SnabbdiagramToolsPanelTitle));
        OnPropertyChanged(nameof(IsKombodiagramPanelVisible));
        OnPropertyChanged(nameof(KombodiagramToolsPanelTitle));
        RefreshTitleAndPaneHeaderChrome();
        RefreshVagnTemplateList();
        CommandManager.InvalidateRequerySuggested();
        PaneLayoutChanged?.Invoke();
        SyncTreeToActivePaneSheet();
        SyncChartTreeToActivePaneChart();
        UpdateActiveProjektrapportPanel();
        UpdateActiveEgenRapportPanel();
        UpdateActiveDupontPanel();
        UpdateActiveSnabbdiagramPanel();
        UpdateActiveKombodiagramPanel();
        ActivePaneChanged?.Invoke();
    }

    /// <summary>Keeps the tree in sync with whichever pane is active.</summary>
    public void SyncTreeToActivePaneSheet()
    {
        // Only the direct children of each top-level node are compared. The selected sheet's node
        // is marked and every other child is unmarked.
        var sel = ActivePane.SelectedSheet;
        // The try/finally resets the flag even if an IsSelected setter throws, so tree selection
        // is never left suppressed.
        _suppressTreeSelection = true;
        try
        {
            foreach (var cat in TreeNodes)
                foreach (var node in cat.Children)
                    node.IsSelected = sel != null
                        && node.Sheet != null
                        && string.Equals(node.Sheet.Sheet.Id, sel.Sheet.Id, StringComparison.Ordinal);
        }
        finally
        {
            _suppressTreeSelection = false;
        }
    }

    /// <summary>Keeps the chart tree in sync with whichever pane is active.</summary>
    public void SyncChartTreeToActivePaneChart()
    {
        // Works like the sheet tree sync, but matches the direct children of ChartNodes against
        // the active pane's chart Id.
        var sel = ActivePane.SelectedChart;
        _suppressTreeSelection = true;
        try
        {
            foreach (var cat in ChartNodes)
                foreach (var node in cat.Children)
                    node.IsSelected = sel != null
                        && node.Chart != null
                        && string.Equals(node.Chart.Id, sel.Id, StringComparison.Ordinal);
        }
        finally
        {
            _suppressTreeSelection = false;
        }
    }

    // ------------------------------------------------------------------
    // Pane back-navigation (split panes)
    // Remembers the pane+sheet/chart reachable by "navigate back" from any pane.
    // ------------------------------------------------------------------

    private void ClearPaneBackTarget()
    {
        // Returns early when nothing is stored, so clearing an empty target raises no
        // notifications.
        if (!_paneBackTargetPaneIndex.HasValue && _paneBackSheetId == null && _paneBackChartId == null
            && string.IsNullOrEmpty(_paneBackDisplayName) && _paneBackRestoreCell == null)
            return;
        _paneBackTargetPaneIndex = null;
        _paneBackSheetId = null;
        _paneBackChartId = null;
        _paneBackDisplayName = "";
        _paneBackRestoreCell = null;
        OnPropertyChanged(nameof(ShowPaneBackLink));
        OnPropertyChanged(nameof(PaneBackDisplayName));
        OnPropertyChanged(nameof(PaneBackPrimaryText));
    }

    /// <summary>
    /// True only when the active pane is the target pane and shows the target sheet or, when no
    /// sheet Id is stored, the target chart. A stored sheet Id takes precedence over a chart Id.
    /// </summary>
    private bool IsAlreadyAtPaneBackDestination()
    {
        if (!_paneBackTargetPaneIndex.HasValue || _plan == null)
        {
            return false;
        }

        if (_activePaneIndex != _paneBackTargetPaneIndex.Value)
        {
            return false;
        }

        var pane = _panes[_activePaneIndex];
        if (!string.IsNullOrEmpty(_paneBackSheetId))
        {
            return pane.SelectedSheet != null
                   && string.Equals(pane.SelectedSheet.Sheet.Id, _paneBackSheetId, StringComparison.Ordinal);
        }

        return !string.IsNullOrEmpty(_paneBackChartId)
               && pane.SelectedChart != null
               && string.Equals(pane.SelectedChart.Id, _paneBackChartId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Clears the back target once the active pane already shows its destination.
    /// </summary>
    public void RefreshPaneBackIfArrivedAtDestination()
    {
        // When the user reaches the remembered view by other means, the back link is dropped.
        if (!IsAlreadyAtPaneBackDestination())
        {
            return;
        }

        ClearPaneBackTarget();
    }

    /// <param name="restoreCell">Optional: current grid focus, to restore after going back to this pane.</param>
    public void CapturePaneBackTargetFromCurrentView(PaneBackRestoreSnapshot? restoreCell = null)
    {
        // Only one back target is kept, and each capture overwrites it. A pane showing neither a
        // sheet nor a chart clears the target instead.
        if (_plan == null)
        {
            return;
        }

        var sheet = ActivePane.SelectedSheet;
        var chart = ActivePane.SelectedChart;
        if (sheet == null && chart == null)
        {
            ClearPaneBackTarget();
            return;
        }

        _paneBackTargetPaneIndex = _activePaneIndex;
        _paneBackSheetId = sheet?.Sheet.Id;
        _paneBackChartId = chart?.Id;
        // Uses the sheet's label when there is a sheet, else the chart's name, else an empty
        // string.
        _paneBackDisplayName = sheet == null ? chart?.Name ?? "" : sheet.Label;
        _paneBackRestoreCell = restoreCell;
        OnPropertyChanged(nameof(ShowPaneBackLink));
        OnPropertyChanged(nameof(PaneBackDisplayName));
        OnPropertyChanged(nameof(PaneBackPrimaryText));
    }

    /// <summary>Current grid focus as a restore snapshot, using the same row/column context as the formula bar.</summary>
    public PaneBackRestoreSnapshot? GetPaneBackRestoreSnapshotForCurrentSelection()
    {
        // The snapshot is built from the formula context. User-block and empty contexts leave
        // `_formulaContextRow` null, so they yield no snapshot.
        if (this._formulaContextRow == null)
        {
            return null;
        }

        switch (_formulaContextKind)
        {
            // Year-column contexts need a year. A row with a null year falls through to the
            // default branch and gives no snapshot.
            case FormulaContextKind.DataYear when this._formulaContextYear != null:
                return new PaneBackRestoreSnapshot(
                    this._formulaContextRow.RowId,
                    PaneBackRestoreKind.DataYearPlan,
                    _formulaContextYear);
            case FormulaContextKind.Ib when this._formulaContextYear != null:
                return new PaneBackRestoreSnapshot(
                    this._formulaContextRow.RowId,
                    PaneBackRestoreKind.DataYearIb,
                    _formulaContextYear);
            case FormulaContextKind.Label:
                return new PaneBackRestoreSnapshot(
                    this._formulaContextRow.RowId,
                    PaneBackRestoreKind.LabelColumn);
            case FormulaContextKind.AoRateCurve:
                return new PaneBackRestoreSnapshot(
                    this._formulaContextRow.RowId,
                    PaneBackRestoreKind.AoRateCurveColumn);
            default:
                return null;
        }
    }

    /// <summary>
    /// Keeps the stored index pointing at the same pane after a removal. With the target at 2,
    /// removing 0 gives 1, removing 2 clears the target, and removing 3 leaves it at 2.
    /// </summary>
    private void AdjustPaneBackTargetAfterPaneRemoved(int removedIndex)
    {
        if (!_paneBackTargetPaneIndex.HasValue)
        {
            return;
        }

        var t = _paneBackTargetPaneIndex.Value;
        if (t == removedIndex)
        {
            ClearPaneBackTarget();
            return;
        }

        if (t > removedIndex)
        {
            _paneBackTargetPaneIndex = t - 1;
        }
    }

    /// <summary>Switches to the remembered pane and sheet/chart. Returns false if target is gone or invalid.</summary>
    public bool TryNavigatePaneBack(out PaneBackRestoreSnapshot? restoreCell)
    {
        restoreCell = null;
        if (!_paneBackTargetPaneIndex.HasValue || _plan == null)
        {
            return false;
        }

        var targetPane = _paneBackTargetPaneIndex.Value;
        var sheetId = _paneBackSheetId;
        var chartId = _paneBackChartId;
        // A stale index is cleared rather than retried.
        if (targetPane < 0 || targetPane >= _panes.Count)
        {
            ClearPaneBackTarget();
            return false;
        }

        // The pane is activated before its sheet or chart is looked up, so a failed lookup still
        // leaves the target pane active.
        SetActivePaneIndex(targetPane);

        if (!string.IsNullOrEmpty(sheetId))
        {
            var inst = _plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.Ordinal));
            // The sheet must still exist in the plan and be visible in the navigator under the
            // current ShowDevTools setting.
            if (inst == null || !SheetNavigatorVisibility.IsVisibleInNavigator(inst, ShowDevTools))
            {
                ClearPaneBackTarget();
                return false;
            }
            if (!_model.SheetTypes.TryGetValue(inst.SheetTypeId, out var st))
            {
                ClearPaneBackTarget();
                return false;
            }
            // Take the restore cell before the target is cleared.
            restoreCell = _paneBackRestoreCell;
            ClearPaneBackTarget();
            // Assigns SelectedSheet directly instead of calling SelectSheet, so the sheet opens in
            // the target pane even if another pane shows it.
            SelectedSheet = new SheetViewModel(inst, st);
            // Needed because SetActivePaneIndex returns early when the target pane was already
            // active, and the setter returns early for an equal sheet, so neither may have synced
            // the trees.
            SyncTreeToActivePaneSheet();
            SyncChartTreeToActivePaneChart();
            return true;
        }

        if (!string.IsNullOrEmpty(chartId))
        {
            // The chart is looked up by Id in the plan. A deleted chart clears the target and
            // returns false.
            var ch = _plan.Charts.FirstOrDefault(c => string.Equals(c.Id, chartId, StringComparison.Ordinal));
            if (ch == null)
            {
                ClearPaneBackTarget();
                return false;
            }
            restoreCell = _paneBackRestoreCell;
            ClearPaneBackTarget();
            SelectedChart = ch;
            SyncTreeToActivePaneSheet();
            SyncChartTreeToActivePaneChart();

            return true;
        }

        // Reached when neither a sheet Id nor a chart Id was stored.
        ClearPaneBackTarget();
        return false;
    }

    /// <summary>
    /// Expects at least one pane to exist. Extra panes are removed from the end, and pane 0 is
    /// emptied and made active.
    /// </summary>
    private void ResetToSinglePane()
    {
        ClearPaneBackTarget();
        while (_panes.Count > 1)
            _panes.RemoveAt(_panes.Count - 1);
        _activePaneIndex = 0;
        _panes[0].IsActive = true;
        _panes[0].SelectedSheet = null;
        _panes[0].Rows.Clear();
        OnPropertyChanged(nameof(PaneCount));
        OnPropertyChanged(nameof(ActivePane));
        PaneLayoutChanged?.Invoke();
    }

    public void SyncFormulaBarFromSelection(
        RowViewModel? row,
        int? dataYear,
        bool isLabelColumn = false,
        bool isAoRateCurveColumn = false,
        bool isPreYearColumn = false)
    {
        VmTrace($"SyncFBFromSel new={row?.RowId}:{dataYear} old={_formulaContextRow?.RowId}:{_formulaContextYear} bar=[{_formulaBarText}] synced=[{_formulaBarSyncedText}]");
        // Runs before any context field is overwritten, so a pending edit is committed while the
        // context still describes the previously focused cell.
        CommitFormulaBarIfNeeded();

        // The checks run in a fixed order: the label column first, then the rate-curve column,
        // then "no cell", then the year columns. After each sync, `_formulaBarSyncedText` holds
        // exactly what the bar shows.
        if (isLabelColumn)
        {
            _formulaContextKind = FormulaContextKind.Label;
            _formulaContextRow = row;
            _formulaContextYear = null;
            if (row == null || row.IsSpacer)
            {
                // The field is cleared directly, with notification only when the text was
                // non-empty, which avoids a redundant PropertyChanged.
                if (!string.IsNullOrEmpty(_formulaBarText))
                {
                    _formulaBarText = "";
                    OnPropertyChanged(nameof(FormulaBarText));
                }

                _formulaBarSyncedText = _formulaBarText;
            }
            else
            {
                // Defaults to the row Id. On an egen_rapport sheet, a NameRegistry is built from
                // the model and plan each time. When it gives a readable label L that differs from
                // the Id, the bar shows "[L]".
                var label = row.RowId;

                var activeSheet = ActivePane.SelectedSheet;
                if (_plan != null && activeSheet != null &&
                    string.Equals(activeSheet.SheetTypeId, "egen_rapport", System.StringComparison.Ordinal))
                {
                    var reg = Valravan.Welvoria.Domain.Planning.FormulaModel.NameRegistry.Build(_model, _plan);
                    var readableLabel = reg.GetRowLabel(row.RowId);
                    if (!string.IsNullOrEmpty(readableLabel) && readableLabel != row.RowId)
                    {
                        label = "[" + readableLabel + "]";
                    }
                }

                FormulaBarText = label;
                _formulaBarSyncedText = FormulaBarText;
            }

            OnPropertyChanged(nameof(FormulaBarIsReadOnly));

            return;
        }

        if (isAoRateCurveColumn)
        {
            _formulaContextKind = FormulaContextKind.AoRateCurve;
            _formulaContextRow = row;
            _formulaContextYear = null;
            if (row == null || row.IsSpacer)
            {
                if (!string.IsNullOrEmpty(_formulaBarText))
                {
                    _formulaBarText = "";
                    OnPropertyChanged(nameof(FormulaBarText));
                }

                _formulaBarSyncedText = _formulaBarText;
            }
            else
            {
                // The link text is shown only when the row displays the rate-curve picker;
                // otherwise the bar is empty.
                var rateCurveText = row.ShowRateCurvePicker ? row.AoRateCurveLinkText : "";
                FormulaBarText = rateCurveText;
                _formulaBarSyncedText = rateCurveText;
            }

            OnPropertyChanged(nameof(FormulaBarIsReadOnly));

            return;
        }

        // With neither a row nor a year, the context becomes None and the bar is emptied.
        if (row == null && dataYear == null)
        {
            _formulaContextKind = FormulaContextKind.None;
            _formulaContextRow = null;
            _formulaContextYear = null;
            if (!string.IsNullOrEmpty(_formulaBarText))
            {
                _formulaBarText = "";
                OnPropertyChanged(nameof(FormulaBarText));
            }

            _formulaBarSyncedText = _formulaBarText;
            OnPropertyChanged(nameof(FormulaBarIsReadOnly));

            return;
        }

        // Only this branch resets the user-block sheet. The label and rate-curve branches leave it
        // as it was.
        _userBlockContextSheet = null;
        // A pre-year column is recorded as an opening-balance (Ib) context; other year columns are
        // recorded as DataYear.
        _formulaContextKind = isPreYearColumn ? FormulaContextKind.Ib : FormulaContextKind.DataYear;
        _formulaContextRow = row;
        _formulaContextYear = dataYear;
        // A row with no year, a spacer or a heading keeps this context but shows an empty bar.
        // FormulaBarIsReadOnly then reports read-only because the year or editability check fails.
        if (row == null || dataYear == null || row.IsSpacer || row.IsHeading)
        {
            if (!string.IsNullOrEmpty(_formulaBarText))
            {
                _formulaBarText = "";
                OnPropertyChanged(nameof(FormulaBarText));
            }

            _formulaBarSyncedText = _formulaBarText;
        }
        else
        {
            var text = BuildFormulaBarText(row, dataYear.Value);
            FormulaBarText = text;
            _formulaBarSyncedText = text;
        }

        OnPropertyChanged(nameof(FormulaBarIsReadOnly));
    }

    /// <summary>
    /// The row and column are stored as plain indexes with the region kind. The row context is
    /// nulled, so no back-restore snapshot is produced for user-block cells.
    /// </summary>
    public void SyncFormulaBarFromUserBlockSelection(
        SheetInstance? sheet,
        UserBlockRegionKind kind,
        int row,
        int col,
        string? rawValue)
    {
        CommitFormulaBarIfNeeded();
        _formulaContextKind = FormulaContextKind.UserBlock;
        _formulaContextRow = null;
        _formulaContextYear = null;
        _userBlockContextSheet = sheet;
        _userBlockContextKind = kind;
        _userBlockContextRow = row;
        _userBlockContextCol = col;
        // A null sheet shows an empty bar, which FormulaBarIsReadOnly also treats as read-only. A
        // null raw value shows as an empty string.
        var text = sheet == null ? "" : (rawValue ?? "");
        FormulaBarText = text;
        _formulaBarSyncedText = text;
        OnPropertyChanged(nameof(FormulaBarIsReadOnly));
    }
}
