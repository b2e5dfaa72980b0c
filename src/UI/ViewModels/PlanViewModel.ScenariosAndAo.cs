/*
 * Handles the plan view model's scenario commands and its edits to the affärsområde (AO) and vagn
 * sheet structure. Scenario create, save, delete and rename go through ScenarioManager against
 * _plan. They then rebuild or refresh the scenario tree, notify the active-scenario display,
 * refresh the egen rapport and snabbdiagram scenario lists, and, for most of them, auto-save.
 * SwitchToScenario applies a stored scenario, rebuilds the sheet tree and restores each pane's
 * selected sheet by id. AO and vagn commands insert, remove or relabel SheetInstance entries in
 * _plan.Sheets, rebuild the tree, reselect by id and recalculate; the user commands that edit the
 * plan call EnsureCanEditPlan first and stop if it fails.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;
using Valravan.Welvoria.UI.Views;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    private void ScenarioCreate()
    {
        if (_plan == null) return;
        if (!EnsureCanEditPlan())
            return;
        var suggested = SuggestDefaultScenarioName(_plan);
        var name = _dialogService.PromptForText("Nytt scenario", "Ange namn:", suggested);
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Captures results along with inputs, so the plan must have computed results first;
        // EnsureResultsFresh recalculates only when the result set is empty.
        EnsureResultsFresh();
        var snapshot = ScenarioManager.CaptureSnapshot(_plan, name, false);
        _plan.Scenarios.Add(snapshot);
        // The new scenario becomes the active one, so the display notifications below show its
        // name.
        _activeScenarioId = snapshot.Id;

        BuildScenarioTree();
        RefreshSheetTreeLockVisuals();
        NotifyActiveScenarioDisplayChanged();
        RefreshEgenRapportAfterScenarioChange();
        TryAutoSave();
    }

    private void ScenarioSave(object? parameter)
    {
        // The property pattern matches only a ScenarioTreeNode whose Scenario is non-null; tree
        // nodes without a scenario are ignored.
        if (_plan == null || parameter is not ScenarioTreeNode { Scenario: { } scenario }) return;
        if (!EnsureCanEditPlan())
            return;
        EnsureResultsFresh();
        // Overwrites the selected scenario with the plan's current state; unlike create, it does
        // not add to the scenario list, so no tree rebuild or auto-save follows.
        ScenarioManager.UpdateScenario(scenario, _plan);
        StatusText = "Scenario \"" + scenario.Name + "\" sparat";
        NotifyActiveScenarioDisplayChanged();
        RefreshEgenRapportAfterScenarioChange();
    }

    /// <summary>
    /// Scenarios flagged as coming from the legacy Excel import cannot be overwritten, though
    /// CanScenarioDelete still allows deleting them.
    /// </summary>
    private bool CanScenarioSave(object? parameter)
        => _plan != null
           && !IsReadOnly
           && parameter is ScenarioTreeNode { Scenario: { } n }
           && !n.IsFromLegacyExcelImport;

    private void ScenarioDelete(object? parameter)
    {
        if (_plan == null || parameter is not ScenarioTreeNode { Scenario: { } scenario }) return;
        if (!EnsureCanEditPlan())
            return;
        if (!_dialogService.ShowYesNo($"Ta bort scenariot \"{scenario.Name}\"?", "Ta bort scenario")) return;
        // Clears the active id before removal so it never refers to a scenario that is no longer
        // in the plan.
        if (_activeScenarioId == scenario.Id) _activeScenarioId = null;
        ScenarioManager.RemoveScenario(_plan, scenario.Id);
        BuildScenarioTree();
        RefreshSheetTreeLockVisuals();
        NotifyActiveScenarioDisplayChanged();
        RefreshEgenRapportAfterScenarioChange();
        TryAutoSave();
    }

    /// <summary>Tar bort alla scenarion som skapats (inga Bas-scenarion — det är Excel-importen).</summary>
    private void ScenarioDeleteAll()
    {
        if (_plan == null) return;
        if (!EnsureCanEditPlan())
            return;
        // Materialized into a list first so the loop walks a fixed set while RemoveScenario
        // changes the plan.
        var userScenarios = ScenarioManager.GetUserScenarios(_plan).ToList();
        // With no user scenarios there is nothing to confirm, so the user sees no prompt.
        if (userScenarios.Count == 0) return;
        if (!_dialogService.ShowYesNo($"Ta bort alla användarscenarier? AO- och vagn-strukturen kan därefter ändras igen.", "Ta bort alla scenarier"))
            return;
        foreach (var s in userScenarios)
        {
            if (_activeScenarioId == s.Id) _activeScenarioId = null;
            ScenarioManager.RemoveScenario(_plan, s.Id);
        }
        BuildScenarioTree();
        RefreshSheetTreeLockVisuals();
        NotifyActiveScenarioDisplayChanged();
        RefreshEgenRapportAfterScenarioChange();
        TryAutoSave();
    }

    private bool CanScenarioDelete(object? parameter)
        => _plan != null && !IsReadOnly && parameter is ScenarioTreeNode { Scenario: {} };

    /// <summary>Uppdaterar scenariolistorna i egen rapport och snabbdiagram samt egen rapport-panelen om den visas.</summary>
    private void RefreshEgenRapportAfterScenarioChange()
    {
        // Both panels are null-checked because they exist only while shown; passing null refreshes
        // the egen rapport pane without a specific target.
        ActiveEgenRapportPanel?.RefreshScenarioOptionsFromPlan();
        ActiveSnabbdiagramPanel?.RefreshScenarioOptionsFromPlan();
        RefreshEgenRapportPaneIfShown(null);
    }

    private void ScenarioRename(object? parameter)
    {
        // `Scenario: var scenario` also matches a node whose Scenario is null, which is why the
        // next line checks for null separately.
        if (_plan == null || parameter is not ScenarioTreeNode { Scenario: var scenario }) return;
        if (scenario == null) return;
        if (!EnsureCanEditPlan())
            return;
        var currentName = scenario.Name;
        var name = _dialogService.PromptForText("Byt namn", "Nytt namn:", currentName);
        if (string.IsNullOrWhiteSpace(name)) return;
        scenario.Name = name;
        if (parameter is ScenarioTreeNode node)
        {
            // Only the existing node's header is updated; the scenario tree is not rebuilt on
            // rename.
            node.Header = name;
        }
        // The active-scenario display only shows the active scenario's name, so other renames skip
        // this notification.
        if (_activeScenarioId == scenario.Id)
        {
            NotifyActiveScenarioDisplayChanged();
        }
        RefreshEgenRapportAfterScenarioChange();
        TryAutoSave();
    }

    private bool CanScenarioRename(object? parameter)
        => _plan != null && !IsReadOnly && parameter is ScenarioTreeNode { Scenario: { } };

    public void SwitchToScenario(Scenario scenario)
    {
        if (_plan == null) return;
        // Sheet ids are read per pane before the scenario is applied, because BuildTree creates
        // new tree nodes; selections are then restored by matching these ids against the new
        // nodes. A null entry means that pane had no sheet selected.
        var paneSheetIds = _panes.Select(p => p.SelectedSheet?.Sheet.Id).ToList();
        ScenarioManager.ApplyScenario(_plan, scenario);
        _activeScenarioId = scenario.Id;
        OnPropertyChanged(nameof(PlanDisplayName));
        SyncFinansieringFromPlanSettings();
        BuildTree();
        // Bounded by both counts; the search covers only root nodes and their direct children and
        // stops at the first child with a matching id.
        for (int i = 0; i < _panes.Count && i < paneSheetIds.Count; i++)
        {
            var sheetId = paneSheetIds[i];
            if (sheetId == null) continue;
            var found = false;
            foreach (var treeNode in TreeNodes)
            {
                foreach (var child in treeNode.Children)
                {
                    if (child.Sheet?.Sheet.Id != sheetId) continue;
                    _panes[i].SelectedSheet = child.Sheet;
                    LoadSheetRowsForPane(_panes[i]);
                    // Only the active pane drives the navigator selection, and its parent node is
                    // expanded so the selected sheet is visible.
                    if (i == _activePaneIndex) { child.IsSelected = true; treeNode.IsExpanded = true; }
                    found = true;
                    break;
                }
                if (found) break;
            }
        }
        StatusText = "Scenario \"" + scenario.Name + "\" laddat";
        NotifyActiveScenarioDisplayChanged();
        // Raised last, after the tree, panes and status are updated.
        PlanScenarioSwitched?.Invoke();
    }

    private void EnsureResultsFresh()
    {
        if (_plan == null) return;
        // Any stored result counts as fresh; the results are not checked against current inputs.
        if (_plan.Results.GetAll().Any()) return;
        EngineRecalculateWithBusyCursor();
    }

    private void SetVagnOrderMode(VagnNavigatorOrderMode mode)
    {
        if (_plan == null) return;
        // An unchanged mode returns before the edit check, so no permission prompt, reorder or
        // auto-save happens.
        if (_plan.Settings.VagnNavigatorOrderMode == mode) return;
        if (!EnsureCanEditPlan())
            return;
        // The setting is written first because ReorderVagnSheetsInPlan reads it to choose the
        // sort.
        _plan.Settings.VagnNavigatorOrderMode = mode;
        ReorderVagnSheetsInPlan();
        BuildTree();
        TryAutoSave();
        OnPropertyChanged(nameof(IsVagnOrderAlphabetical));
        OnPropertyChanged(nameof(IsVagnOrderGroupByPrimarEtikett));
        RefreshTitleAndPaneHeaderChrome();
        RefreshEtikettList();
    }

    /// <summary>Sätter eller rensar tabellfärgen för det aktiva vagnbladet.</summary>
    private void SetVagnTabellFarg()
    {
        // Acts only when the vagn side panel is shown and a sheet is selected in the active pane;
        // the sheet type is compared without regard to case.
        if (_plan == null || !ShowVagnSidePanel || ActivePane.SelectedSheet == null)
            return;
        var sheet = ActivePane.SelectedSheet.Sheet;
        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return;
        if (!EnsureCanEditPlan())
            return;

        // The dialog has three outcomes: cancel leaves the colour and the tree untouched, clear
        // sets the colour to null, and pick stores the chosen ARGB value.
        switch (_dialogService.PickTabellFargArgb(sheet.TabellFargArgb))
        {
            case TabellFargDialogCancelled:
                return;
            case TabellFargDialogCleared:
                sheet.TabellFargArgb = null;
                break;
            case TabellFargDialogPicked p:
                sheet.TabellFargArgb = p.Argb;
                break;
        }
        BuildTree();
        RefreshTitleAndPaneHeaderChrome();
        TryAutoSave();
    }

    /// <summary>
    /// Kalla från View när basåret för ett vagnblad ändras — ändringen körs fördröjt via dispatchern så
    /// ingen binding-uppdatering sker medan ComboBox-popupen stänger.
    /// </summary>
    public void ApplyVagnBaseYearChangeForSheet(string sheetId, int newYear)
    {
        if (_plan == null) return;
        // Years outside the plan's year columns are ignored.
        if (!YearColumns.Contains(newYear)) return;
        var sh = _plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.OrdinalIgnoreCase));
        if (sh == null || !string.Equals(sh.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)) return;
        // A null StartYear means the sheet follows the plan's FirstYear; for example, with
        // FirstYear 2024 and StartYear null, choosing 2024 is a no-op.
        var cur = sh.StartYear ?? _plan.Settings.FirstYear;
        if (newYear == cur) return;
        // Deferred at Input priority so that the change, and any dialogs it opens, run after the
        // ComboBox popup has closed.
        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, () => ApplyVagnBaseYearChange(newYear, sh));
    }

    private void ApplyVagnBaseYearChange(int newYear, SheetInstance sh)
    {
        // When editing is refused, raising SelectedVagnBaseYear and notifying the open windows
        // makes bound controls re-read the unchanged year and revert.
        if (!EnsureCanEditPlan())
        {
            OnPropertyChanged(nameof(SelectedVagnBaseYear));
            NotifyInvestmentParametersBaseYearChanged(sh);
            return;
        }
        if (!UserPreferences.Instance.SuppressVagnBaseYearChangeDialog)
        {
            var dialogResult = _dialogService.ShowVagnBaseYearChangeDialog();
            switch (dialogResult)
            {
                // Cancelling reverts the UI in the same way; a confirmation without the suppress
                // flag simply falls through to apply the change.
                case VagnBaseYearChangeDialogCancelled:
                    OnPropertyChanged(nameof(SelectedVagnBaseYear));
                    NotifyInvestmentParametersBaseYearChanged(sh);
                    return;
                case VagnBaseYearChangeDialogConfirmed { SuppressFuturePrompts: true }:
                    // The suppress choice is saved to the user preferences so the dialog is
                    // skipped from then on.
                    UserPreferences.Instance.SuppressVagnBaseYearChangeDialog = true;
                    UserPreferences.Instance.Save();
                    break;
            }
        }

        sh.StartYear = newYear;
        // Investment parameters are synced only if this sheet has an entry and it is active.
        if (_plan.InvestmentParametersBySheet.TryGetValue(sh.Id, out var inv) && inv.IsActive)
        {
            InvestmentParametersProviderManager.SyncForSheet(_plan, sh.Id);
        }
        SetModelDirty(true);
        TryAutoSave();
        // Every pane showing this sheet reloads its rows, because the columns depend on the base
        // year.
        for (int i = 0; i < _panes.Count; i++)
        {
            if (string.Equals(_panes[i].SelectedSheet?.Sheet.Id, sh.Id, StringComparison.Ordinal))
                LoadSheetRowsForPane(_panes[i]);
        }
        OnPropertyChanged(nameof(Rows));
        // Recalculates after the rows are reloaded; the final notifications then push the new year
        // to the combo box and to any open investment windows.
        EngineRecalculateWithBusyCursor();
        OnPropertyChanged(nameof(SelectedVagnBaseYear));
        NotifyInvestmentParametersBaseYearChanged(sh);
    }

    private void NotifyInvestmentParametersBaseYearChanged(SheetInstance sh)
    {
        // The investment parameters window is notified only when it is open for this same sheet;
        // the investeringskalkyl window is checked next in any case.
        if (_activeInvestmentParametersWindowVm != null
            && _investmentParametersWindowSheetId != null
            && string.Equals(sh.Id, _investmentParametersWindowSheetId, StringComparison.OrdinalIgnoreCase))
        {
            var baseYear = sh.StartYear ?? _plan!.Settings.FirstYear;
            _activeInvestmentParametersWindowVm.OnVagnBaseYearChanged(baseYear);
        }
        NotifyInvesteringskalkylBaseYearChanged(sh);
    }

    private void NotifyInvesteringskalkylBaseYearChanged(SheetInstance sh)
    {
        if (_activeInvesteringskalkylWindowVm == null
            || _investeringskalkylWindowSheetId == null
            || !string.Equals(sh.Id, _investeringskalkylWindowSheetId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var baseYear = sh.StartYear ?? _plan!.Settings.FirstYear;
        _activeInvesteringskalkylWindowVm.OnVagnBaseYearChanged(baseYear);
    }

    private static void ApplyVagnMallTrioRespectingPrimarEtikett(SheetInstance sheet, string mallId, PlanState plan)
    {
        // Tries three sources for the primary etikett in order: first the previous primary if it
        // is still among the sheet's etiketter, then the mall's own etikett if present, and
        // otherwise Normalize decides.
        var previous = sheet.PrimarEtikettId;
        VagnMallEtikettCorrelation.ApplyMallToEtikettTrio(sheet, mallId);
        if (!string.IsNullOrEmpty(previous) && sheet.EtikettIds.Contains(previous))
        {
            sheet.PrimarEtikettId = previous;
            return;
        }

        var preferred = VagnMallEtikettCorrelation.EtikettIdForTrioMall(mallId);
        if (preferred != null && sheet.EtikettIds.Contains(preferred))
        {
            sheet.PrimarEtikettId = preferred;
            return;
        }

        VagnPrimarEtikettHelper.Normalize(plan, sheet);
    }

    /// <summary>Sorterar blocket av Vagn-blad före summabladet alfabetiskt eller grupperat per primär etikett.</summary>
    private void ReorderVagnSheetsInPlan()
    {
        if (_plan is null)
            return;
        // The window runs from the first vagn sheet up to summa_vagnar, or to the end of the list
        // if there is none. Example: [ao, vagn B, x, vagn A, summa_vagnar] gives vagnFirst 1 and
        // range 3, and the vagn sheets [B, A] are sorted to [A, B].
        var sumIdx = _plan.Sheets.FindIndex(s => s.SheetTypeId == "summa_vagnar");
        var vagnFirst = _plan.Sheets.FindIndex(s => s.SheetTypeId == "vagn");
        if (vagnFirst < 0)
            return;
        var range = (sumIdx >= 0 ? sumIdx : _plan.Sheets.Count) - vagnFirst;
        // A summa_vagnar sheet placed before the first vagn gives a range of zero or less, and
        // nothing is reordered.
        if (range <= 0)
            return;
        var vagnRun = _plan.Sheets.GetRange(vagnFirst, range).Where(s => s.SheetTypeId == "vagn").ToList();
        // Zero or one vagn sheets need no sorting.
        if (vagnRun.Count <= 1)
            return;

        if (_plan.Settings.VagnNavigatorOrderMode == VagnNavigatorOrderMode.Alphabetical)
        {
            vagnRun.Sort(static (a, b) => string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase));
        }
        else
        {
            vagnRun.Sort((a, b) =>
            {
                // Grouped mode sorts by the primary etikett's display name, then by label, both
                // ignoring case in the current culture.
                var pr = string.Compare(GetPrimarEtikettDisplayName(a), GetPrimarEtikettDisplayName(b), StringComparison.CurrentCultureIgnoreCase);
                if (pr != 0)
                    return pr;
                return string.Compare(a.Label, b.Label, StringComparison.CurrentCultureIgnoreCase);
            });
        }

        // Only the slots that already hold vagn sheets are refilled, in sorted order. In the
        // example above, slots 1 and 3 receive A and B, and x stays at index 2.
        var next = 0;
        for (int i = vagnFirst; i < vagnFirst + range; i++)
        {
            if (_plan.Sheets[i].SheetTypeId == "vagn")
                _plan.Sheets[i] = vagnRun[next++];
        }
    }

    /// <summary>Plats inför summabladet (alla AO) eller i stacken med vanliga AO, just efter senaste AO.</summary>
    private static int FindAoInsertIndex(PlanState plan)
    {
        // If a summa-AO row exists, the first one wins and the new AO is inserted directly before
        // it.
        for (int i = 0; i < plan.Sheets.Count; i++)
        {
            if (SheetNavigatorVisibility.IsSummaAoTreeRow(plan.Sheets[i]))
                return i;
        }

        var afterLastAo = -1;
        for (int i = 0; i < plan.Sheets.Count; i++)
        {
            var s = plan.Sheets[i];
            if (s.SheetTypeId == "ao" && !SheetNavigatorVisibility.IsSummaAoTreeRow(s))
                afterLastAo = i;
        }

        // Without a summa row, the AO goes after the last ordinary AO; without any AO, it goes at
        // the end of the list.
        return afterLastAo < 0 ? plan.Sheets.Count : afterLastAo + 1;
    }

    /// <summary>Nytt instans-ID i AO-blocket (samma tal som interna AO_n / SummaAO-mönster).</summary>
    private static string NextAoInstanceId(PlanState plan)
    {
        var max = 0;
        foreach (var s in plan.Sheets)
        {
            if (!string.Equals(s.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!s.Id.StartsWith("AO_", StringComparison.OrdinalIgnoreCase))
                continue;
            // NumberStyles.None accepts digits only, so ids such as "AO_x" or "AO_-1" are skipped.
            // For example, AO_1 and AO_3 give AO_4, and gaps are never reused.
            if (int.TryParse(s.Id.AsSpan(3), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n))
                max = Math.Max(max, n);
        }
        return $"AO_{max + 1}";
    }

    private void AddAo()
    {
        if (_plan == null) return;
        if (!EnsureCanEditPlan())
            return;
        var insertAt = FindAoInsertIndex(_plan);
        var id = NextAoInstanceId(_plan);
        // The label counts ordinary AOs, so after a removal it can repeat an existing label; the
        // id from NextAoInstanceId stays unique.
        var normalAoCount = _plan.Sheets.Count(s =>
            s.SheetTypeId == "ao" && !SheetNavigatorVisibility.IsSummaAoTreeRow(s));
        var label = $"AO {normalAoCount + 1}";
        // The new AO copies its StartYear from the first ordinary AO, or leaves it null when there
        // is none.
        var refAo = _plan.Sheets.FirstOrDefault(s =>
            s.SheetTypeId == "ao" && !SheetNavigatorVisibility.IsSummaAoTreeRow(s));
        var instance = new SheetInstance
        {
            Id = id,
            SheetTypeId = "ao",
            Label = label,
            Summera = true,
            StartYear = refAo?.StartYear
        };
        _plan.Sheets.Insert(insertAt, instance);
        // Rate-curve row bindings are ensured after the insert so the new sheet gets them too.
        RateCurveBootstrap.EnsureExplicitRowBindingsForRateCurveRows(_plan, _model);
        BuildTree();
        ReselectSheetById(id);
        // Forces WPF to requery command CanExecute, since the number of AOs affects CanRemoveAo.
        CommandManager.InvalidateRequerySuggested();
        var createdSheet = SelectedSheet;
        // Opens the rename dialog only if reselection actually landed on the new ordinary AO.
        if (createdSheet != null
            && string.Equals(createdSheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
            && !SheetNavigatorVisibility.IsSummaAoTreeRow(createdSheet.Sheet))
        {
            // Öppna namndialogen direkt så användaren kan skriva det valfria visningsnamnet.
            RenameAo(createdSheet);
        }
        // Calculation errors are shown in the status bar instead of being thrown, and auto-save is
        // skipped when one occurs.
        try
        {
            Recalculate();
            TryAutoSave();
        }
        catch (Exception ex) { StatusText = "Beräkningsfel: " + ex.Message; }
    }

    private void RemoveAo(object? parameter)
    {
        // Only ordinary AO sheets can be removed; summa-AO rows return at once.
        if (_plan == null || parameter is not SheetViewModel si || !string.Equals(si.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)) return;
        if (SheetNavigatorVisibility.IsSummaAoTreeRow(si.Sheet))
            return;
        if (!EnsureCanEditPlan())
            return;
        if (!_dialogService.ShowYesNo($"Ta bort affärsområdet \"{si.Label}\" och all dess inmatning?", "Ta bort AO"))
            return;
        var removedId = si.Sheet.Id;
        // The next selection is computed before removal, while the removed id is still in the
        // ordered list.
        var nextId = NextAoSelectionAfterRemove(
            _plan.Sheets.Where(s => s.SheetTypeId == "ao").Select(s => s.Id).ToList(),
            removedId);
        _plan.Sheets.Remove(si.Sheet);
        // Cells, comments, plain input rows and the vacancy curve are all keyed by sheet id and
        // are removed with the sheet.
        _plan.Cells.RemoveAllForSheet(removedId);
        _plan.CellComments.RemoveAllForSheet(removedId);
        _plan.RemoveAoPlainInputRowsForSheet(removedId);
        _plan.RemoveVacancyCurveForSheet(removedId);
        BuildTree();
        ReselectSheetById(nextId);
        CommandManager.InvalidateRequerySuggested();
        try
        {
            Recalculate();
            TryAutoSave();
        }
        catch (Exception ex)
        {
            StatusText = "Beräkningsfel: " + ex.Message;
        }
    }

    /// <summary>Redigera affärsområdets visningsnamn (ren etikett — id och cellreferenser oförändrade).</summary>
    private void RenameAo(object? parameter)
    {
        if (_plan == null || parameter is not SheetViewModel si || !string.Equals(si.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)) return;
        if (SheetNavigatorVisibility.IsSummaAoTreeRow(si.Sheet))
            return;
        if (!EnsureCanEditPlan())
            return;
        var newLabel = _dialogService.PromptForText("Redigera namn på affärsområdet", "Namn:", si.Label);
        // A null result means the dialog was cancelled; text that is empty after trimming is
        // reported as an error.
        if (newLabel == null) return;
        newLabel = newLabel.Trim();
        if (string.IsNullOrEmpty(newLabel))
        {
            _dialogService.ShowError("Namnet får inte vara tomt.", "Redigera namn på affärsområdet");
            return;
        }

        // Only the label changes, so the unchanged id is used to reselect the sheet after the tree
        // rebuild.
        var keepId = si.Sheet.Id;
        si.Sheet.Label = newLabel;
        BuildTree();
        ReselectSheetById(keepId);
        CommandManager.InvalidateRequerySuggested();
        TryAutoSave();
    }

    /// <summary>
    /// Removal is blocked while scenarios lock the structure, and requires more than one sheet of
    /// type "ao".
    /// </summary>
    private bool CanRemoveAo(object? parameter)
        => _plan != null && !ScenariosLockStructure && !IsReadOnly && parameter is SheetViewModel si
           && string.Equals(si.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase) && !SheetNavigatorVisibility.IsSummaAoTreeRow(si.Sheet)
           && _plan.Sheets.Count(s => s.SheetTypeId == "ao") > 1;

    /// <summary>
    /// Same gating as removal, except that it has no minimum AO count.
    /// </summary>
    private bool CanRenameAo(object? parameter)
        => _plan != null && !ScenariosLockStructure && !IsReadOnly && parameter is SheetViewModel si
           && string.Equals(si.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase) && !SheetNavigatorVisibility.IsSummaAoTreeRow(si.Sheet);

    /// <summary>Efter borttagning av ett AO: föregående i ordningen, annars nästa.</summary>
    private static string? NextAoSelectionAfterRemove(List<string> aoIdsInPlanOrder, string removedId)
    {
        // Examples: with [A, B, C], removing B selects A and removing A selects B; with [A],
        // removing A gives null; an unknown id gives the first entry.
        var idx = aoIdsInPlanOrder.IndexOf(removedId);
        if (idx < 0)
            return aoIdsInPlanOrder.FirstOrDefault();
        if (idx > 0)
            return aoIdsInPlanOrder[idx - 1];
        if (aoIdsInPlanOrder.Count <= 1)
            return null;
        return aoIdsInPlanOrder[1];
    }

    private void AddVagn()
    {
        if (_plan == null) return;
        if (!EnsureCanEditPlan())
            return;

        var insertAt = FindVagnInsertIndex(_plan);
        var id = NextVagnInstanceId(_plan);
        // The base label comes from the model's vagn sheet type, or "Vagn" if that label is
        // missing or blank; the number is the current vagn count plus one.
        var baseLabel = _model.SheetTypes.TryGetValue("vagn", out var vagnType) && !string.IsNullOrWhiteSpace(vagnType.Label)
            ? vagnType.Label
            : "Vagn";
        var n = _plan.Sheets.Count(s => s.SheetTypeId == "vagn") + 1;
        var newLabel = $"{baseLabel} {n}";
        // The new vagn copies the first vagn's StartYear and template; with no vagn present,
        // StartYear falls back to the plan's FirstYear.
        var first = _plan.Sheets.FirstOrDefault(s => s.SheetTypeId == "vagn");
        var instance = new SheetInstance
        {
            Id = id,
            SheetTypeId = "vagn",
            Label = newLabel,
            Summera = true,
            StartYear = first?.StartYear ?? _plan.Settings.FirstYear,
            VagnTemplateId = first?.VagnTemplateId,
        };
        _plan.Sheets.Insert(insertAt, instance);
        RateCurveBootstrap.EnsureExplicitRowBindingsForRateCurveRows(_plan, _model);
        // Reordering may move the new sheet away from insertAt to fit the current order mode, so
        // it is reselected by id rather than by position.
        ReorderVagnSheetsInPlan();
        BuildTree();
        ReselectSheetById(id);
        CommandManager.InvalidateRequerySuggested();
        var createdSheet = SelectedSheet;
        if (createdSheet != null && string.Equals(createdSheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
        {
            // The rename dialog opens right away so a name can be set before the recalculation.
            RenameVagn(createdSheet);
        }
        try
        {
            Recalculate();
            // Rebuilt after recalculation so the Överblick panes over selected vagnar reflect the
            // new vagn.
            RebuildOverblickValdaVagnarPanesIfShown();
            TryAutoSave();
        }
        catch (Exception ex) { StatusText = "Beräkningsfel: " + ex.Message; }
    }
}
