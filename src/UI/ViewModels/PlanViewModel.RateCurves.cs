/*
 * Handles the plan view's reactions to UI edits: picking rate curves for a row, a section or a
 * sheet's vacancy, adding and removing curves, and opening and closing the investment parameter
 * and calculation side windows and panels. Most editing entry points first check that a plan is
 * loaded and that EnsureCanEditPlan allows the change. They then either run a full Recalculate and
 * autosave, or, when _beraknaVidVarjeForandring is off, mark the model dirty, autosave and run a
 * local recalculation for the sheet in the active pane. Each curve pick goes through the same
 * path: a list with "Ingen vald kurva" first, a preselected current binding, and a dialog result
 * that is either cancelled, a request to edit a curve (which navigates to the Procentkurvor
 * sheet), or a selection. Side windows register their view model here, and a window is closed when
 * the selected sheet changes away from the one it was opened for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;
using SkiaSharp;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    /// <summary>
    /// Egen rapport indata formulas are recalculated before any row is refreshed, so the refreshes
    /// that follow pick up the new values. Then each pane refreshes every row's years and bindings,
    /// plus the right and bottom block grids of its selected sheet when those exist.
    /// </summary>
    private void RefreshAllPaneRows()
    {
        RecalculateVisibleEgenRapportIndataFormulas();
        foreach (var pane in _panes)
        {
            foreach (var row in pane.Rows)
            {
                row.RefreshAllYears();
                row.InvalidateAllBindings();
            }
            pane.SelectedSheet?.RightBlockGrid?.RefreshAll();
            pane.SelectedSheet?.BottomBlockGrid?.RefreshAll();
        }
    }

    /// <summary>
    /// Kör om indataformlerna för varje synlig Egen rapport-flik.
    /// </summary>
    private void RecalculateVisibleEgenRapportIndataFormulas()
    {
        if (_plan == null)
        {
            return;
        }

        foreach (var pane in _panes)
        {
            // Only panes whose selected sheet has type id "egen_rapport" are handled; the
            // null-conditional comparison also skips panes with no selected sheet.
            if (pane.SelectedSheet?.SheetTypeId != "egen_rapport")
            {
                continue;
            }

            var sid = pane.SelectedSheet.Sheet.Id;
            // A sheet with no entry in EgenRapportConfigBySheet is skipped without any message.
            if (_plan.EgenRapportConfigBySheet.TryGetValue(sid, out var cfg))
            {
                EgenRapportFormulaResolver.RecalculateIndataFormulas(_plan, sid, cfg);
            }
        }
    }

    /// <summary>
    /// Lazily flattens the rows of all panes, yielding every row of the first pane before any row
    /// of the next.
    /// </summary>
    private IEnumerable<RowViewModel> AllPaneRows()
    {
        foreach (var pane in _panes)
        {
            foreach (var row in pane.Rows)
            {
                yield return row;
            }
        }
    }

    /// <summary>
    /// Inline-redigering av kurvnamn på Procentkurvor (utan popup).
    /// </summary>
    public void OnProcentkurvorCurveLabelCommitted(RowViewModel row)
    {
        // The method changes no data itself; once the plan exists, the row holds an editable curve
        // name and editing is allowed, it only triggers an autosave.
        if (_plan == null || !row.IsProcentkurvorCurveNameEditable)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        TryAutoSave();
    }

    public void RegisterInvestmentParametersWindow(InvestmentParametersWindowViewModel windowVm)
    {
        // Only one window is tracked, and a later registration replaces the earlier one.
        _activeInvestmentParametersWindowVm = windowVm;
    }

    public void UnregisterInvestmentParametersWindow(InvestmentParametersWindowViewModel windowVm)
    {
        // The reference check keeps a stale window that unregisters late from clearing a newer
        // window's registration.
        if (ReferenceEquals(_activeInvestmentParametersWindowVm, windowVm))
        {
            _activeInvestmentParametersWindowVm = null;
        }
    }

    public void RequestCloseInvestmentParametersWindow()
    {
        // When the user cancels or saving is blocked, the method returns early and the window
        // stays shown.
        if (!TryCloseInvestmentParametersWindow(_activeInvestmentParametersWindowVm))
        {
            return;
        }

        ShowInvestmentParametersWindow = false;
    }

    /// <summary>
    /// Stänger investeringsparameter-fönstret; vid osparade ändringar i fönstret visas Ja / Nej / Avbryt.
    /// </summary>
    public bool TryCloseInvestmentParametersWindow(InvestmentParametersWindowViewModel windowVm)
    {
        if (windowVm == null)
        {
            // No registered window counts as already closable.
            return true;
        }

        // With nothing pending, the window is prepared for closing with no prompt.
        if (!windowVm.HasPendingChanges)
        {
            windowVm.PrepareForClose();
            return true;
        }

        switch (_dialogService.ShowSaveDiscardCancel(
                    "Vill du spara investeringsparametrarna?",
                    "Investeringsparametrar"))
        {
            case SavePromptResult.Save:
                // Validation errors stop the save; returning false keeps the window open so the
                // user can correct the values.
                if (windowVm.HasValidationErrors)
                {
                    _dialogService.ShowError(windowVm.SaveBlockedMessage, "Investeringsparametrar");
                    return false;
                }

                windowVm.Save();
                windowVm.PrepareForClose();
                return true;
            case SavePromptResult.Discard:
                windowVm.DiscardPendingChanges();
                windowVm.PrepareForClose();
                return true;
            // Cancel, or any other dialog result, keeps the window open.
            default:
                return false;
        }
    }

    /// <summary>
    /// Synkar registry efter investeringsparametrar, kör om beräkningen och autosparar.
    /// </summary>
    public void ApplyInvestmentParametersToModel(string sheetId)
    {
        if (_plan == null)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        try
        {
            // The registry is synced before Recalculate so the calculation sees the new
            // parameters. An exception from any of the three calls is shown in StatusText rather
            // than passed on, and a failed recalculation skips the autosave.
            InvestmentParametersProviderManager.SyncForSheet(_plan, sheetId);
            Recalculate();
            TryAutoSave();
        }
        catch (Exception ex)
        {
            StatusText = "Beräkningsfel: " + ex.Message;
        }
    }

    /// <summary>
    /// Returns the sheet's stored parameters, or creates and stores defaults so later calls get the
    /// same instance. _plan must be non-null here because it is not checked.
    /// </summary>
    private InvestmentParameters GetOrCreateInvestmentParameters(string sheetId)
    {
        if (_plan.InvestmentParametersBySheet.TryGetValue(sheetId, out var existing))
        {
            return existing;
        }

        // The occupancy stage is built first so that the investment stage can link to its Id. The
        // defaults are one move-in at plan year 1, month 1 and one 12-month investment stage.
        var defaultStage = new OccupancyStage { Name = "Inflyttning 1", PlanYear = 1, Month = 1 };
        var created = new InvestmentParameters
        {
            OccupancyStages = [defaultStage],
            InvestmentStages =
            [
                new InvestmentStage
                {
                    Name = "Investering",
                    LinkedOccupancyStageId = defaultStage.Id,
                    LengthMonths = 12,
                    Order = 0
                }
            ]
        };

        _plan.InvestmentParametersBySheet[sheetId] = created;
        return created;
    }

    private void CloseInvestmentParametersWindowIfVagnChanged()
    {
        if (!_showInvestmentParametersWindow)
        {
            return;
        }

        var sheetId = ActivePane.SelectedSheet?.Sheet.Id;
        // The window stays open only while the same sheet id (compared ordinally) is selected and
        // the Vagn side panel is shown.
        if (string.Equals(_investmentParametersWindowSheetId, sheetId, StringComparison.Ordinal) && ShowVagnSidePanel)
        {
            return;
        }

        // If the user cancels the close prompt, selection returns to the window's sheet so the
        // window and the visible sheet stay in step.
        if (!TryCloseInvestmentParametersWindow(_activeInvestmentParametersWindowVm))
        {
            RevertToInvestmentParametersWindowSheet();
            return;
        }

        ShowInvestmentParametersWindow = false;
    }

    private void RevertToInvestmentParametersWindowSheet()
    {
        if (_investmentParametersWindowSheetId == null || _plan == null)
        {
            return;
        }

        // The sheet is looked up by id and paired with its type from the model; if either is
        // missing, selection is left unchanged.
        var sheet = _plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, _investmentParametersWindowSheetId, StringComparison.Ordinal));
        if (sheet == null || !_model.SheetTypes.TryGetValue(sheet.SheetTypeId, out var type))
        {
            return;
        }

        SelectSheet(new SheetViewModel(sheet, type));
    }

    public void RegisterInvesteringskalkylWindow(InvesteringskalkylWindowViewModel windowVm)
    {
        _activeInvesteringskalkylWindowVm = windowVm;
    }

    public void UnregisterInvesteringskalkylWindow(InvesteringskalkylWindowViewModel windowVm)
    {
        if (ReferenceEquals(_activeInvesteringskalkylWindowVm, windowVm))
        {
            _activeInvesteringskalkylWindowVm = null;
        }
    }

    public void RequestCloseInvesteringskalkylWindow()
    {
        // Unlike the investment parameters window, this close has no pending-change prompt.
        ShowInvesteringskalkylWindow = false;
    }

    public void RegisterAnvandarformlerWindow(AnvandarformlerWindowViewModel windowVm)
    {
        _activeAnvandarformlerWindowVm = windowVm;
    }

    public void UnregisterAnvandarformlerWindow(AnvandarformlerWindowViewModel windowVm)
    {
        if (ReferenceEquals(_activeAnvandarformlerWindowVm, windowVm))
        {
            _activeAnvandarformlerWindowVm = null;
        }
    }

    public void RequestCloseAnvandarformlerWindow()
    {
        // Closes by clearing the flag, with no prompt.
        ShowAnvandarformlerWindow = false;
    }

    /// <summary>
    /// Autosparar planen efter ändring i Investeringskalkyl-fönstret. Här undviker
    /// vi dels synk, dels fullständig <c>Recalculate()</c>.
    /// </summary>
    public void PersistInvesteringskalkylParams()
    {
        if (_plan == null)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        TryAutoSave();
    }

    private void CloseInvesteringskalkylWindowIfVagnChanged()
    {
        if (!_showInvesteringskalkylWindow)
        {
            return;
        }

        var sheetId = ActivePane.SelectedSheet?.Sheet.Id;
        // The keep-open rule matches the investment parameters window, but here the window is
        // closed without any prompt or revert.
        if (string.Equals(_investeringskalkylWindowSheetId, sheetId, StringComparison.Ordinal) && ShowVagnSidePanel)
        {
            return;
        }

        ShowInvesteringskalkylWindow = false;
    }

    public void ApplyRateCurveChangeFromUi()
    {
        if (_plan == null)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        try
        {
            // With per-change calculation off, only the sheet shown in the active pane is
            // recalculated locally, and the model is marked dirty for a later full run.
            if (!_beraknaVidVarjeForandring)
            {
                SetModelDirty(true);
                TryAutoSave();
                RefreshLocalRecalcForVisibleSheet(ActivePane.SelectedSheet?.Sheet, true);
                return;
            }

            // With per-change calculation on, the whole plan is recalculated before saving. In
            // either mode, errors end up in StatusText.
            Recalculate();
            TryAutoSave();
        }
        catch (Exception ex)
        {
            StatusText = "Beräkningsfel: " + ex.Message;
        }
    }

    /// <summary>
    /// Öppnar urvalsfönstret för kurva på en rad.
    /// </summary>
    public void PickAoRateCurveForRow(RowViewModel row)
    {
        if (_plan == null || !row.ShowRateCurvePicker || string.IsNullOrEmpty(row.RateCurveTypeId))
        {
            return;
        }

        // The choices contain only curves of the row's curve type, after the no-curve entry.
        var choices = BuildRateCurveListItems(row.RateCurveTypeId);
        string title = "Välj kurva";
        var preselect = ResolveRateCurvePickListPreselectId(row);
        var picked = _dialogService.ShowRateCurvePickList(title, choices, preselect);
        if (picked is RateCurvePickListCancelled)
        {
            return;
        }

        // Choosing to edit a curve applies nothing to the row and only navigates to that curve.
        if (picked is RateCurvePickListEdit edit)
        {
            NavigateToProcentkurvorAndFocusCurve(edit.CurveRowId);
            return;
        }

        if (picked is not RateCurvePickListSelected sel)
        {
            return;
        }

        // The selection is stored first, then recalculated and saved, and only then are the row's
        // bindings invalidated so it shows the recalculated values.
        row.ApplyRateCurveSelection(sel.CurveRowId);
        ApplyRateCurveChangeFromUi();
        row.InvalidateAllBindings();
    }

    /// <summary>
    /// Sätter samma kurva på alla målrader i avsnittet med samma kurvtyp. Kurvan kan vara standard (som i rad-dropdown) eller en annan kurva av samma typ.
    /// </summary>
    public void PickAoRateCurveForSection(RowViewModel headingRow)
    {
        if (_plan == null || ActivePane.SelectedSheet == null || !headingRow.ShowAoRateCurveBulkButton)
        {
            return;
        }

        var typeId = headingRow.AoBulkRateCurveTypeId;
        var targetIds = headingRow.AoSectionBulkTargetRowIds;
        var choices = BuildRateCurveListItems(typeId);
        // If the type id has no entry in RateCurveTypes, the raw id is used in the title.
        var typeLabel = _model.RateCurveTypes.FirstOrDefault(t => t.Id == typeId)?.Label ?? typeId;
        var title = "Välj kurva — " + typeLabel;

        string? preselect = null;
        // The preselection comes from the first target id that has a row in Rows. For example,
        // with targets [a, b] where only b is loaded, b's binding is used; if none is loaded,
        // nothing is preselected.
        foreach (var targetRowId in targetIds)
        {
            var sample = Rows.FirstOrDefault(r => r.RowId == targetRowId);
            if (sample != null)
            {
                preselect = ResolveRateCurvePickListPreselectId(sample);
                break;
            }
        }

        var picked = _dialogService.ShowRateCurvePickList(title, choices, preselect);
        if (picked is RateCurvePickListCancelled)
        {
            return;
        }

        if (picked is RateCurvePickListEdit edit)
        {
            NavigateToProcentkurvorAndFocusCurve(edit.CurveRowId);
            return;
        }

        if (picked is not RateCurvePickListSelected sel)
        {
            return;
        }

        var curveId = sel.CurveRowId;
        var sheetId = ActivePane.SelectedSheet.Sheet.Id;

        // Bindings are written for every target id, including rows not currently loaded in Rows.
        foreach (var aoRowId in targetIds)
        {
            ApplyRateCurveBinding(sheetId, aoRowId, typeId, curveId);
        }

        ApplyRateCurveChangeFromUi();

        // An ordinal set is used so only the affected loaded rows are invalidated after the
        // recalculation.
        var targetIdSet = new HashSet<string>(targetIds, StringComparer.Ordinal);
        foreach (var r in Rows)
        {
            if (targetIdSet.Contains(r.RowId))
            {
                r.InvalidateAllBindings();
            }
        }
    }

    private void NavigateToProcentkurvorAndFocusCurve(string curveRowId)
    {
        // The no-curve id has no curve row to focus, so it causes no navigation.
        if (_plan == null || string.IsNullOrEmpty(curveRowId) || curveRowId == RateCurveStore.NoCurveBindingId)
        {
            return;
        }

        // The back target is captured before switching sheets so the user can return to the
        // current view. The focus event is raised after the Procentkurvor sheet is selected.
        CapturePaneBackTargetFromCurrentView(GetPaneBackRestoreSnapshotForCurrentSelection());
        ReselectSheetById(ProcentkurvorNavigationSheetId);
        ProcentkurvorNameEditorFocusRequested?.Invoke(curveRowId);
    }

    private string ResolveRateCurvePickListPreselectId(RowViewModel row)
    {
        if (_plan == null || !row.ShowRateCurvePicker || string.IsNullOrEmpty(row.RateCurveTypeId))
        {
            return null;
        }

        // The key combines the row's sheet id and row id. A row with no stored binding preselects
        // the no-curve entry rather than nothing.
        var bindingKey = RateCurveStore.BindingKey(row.SheetId, row.RowId);
        return _plan.RateCurves.RowBindings.TryGetValue(bindingKey, out var bound)
            ? bound
            : RateCurveStore.NoCurveBindingId;
    }

    private void ApplyRateCurveBinding(string sheetId, string aoRowId, string rateCurveTypeId, string curveRowId)
    {
        if (_plan == null)
        {
            return;
        }

        // The binding is stored under the sheet and row key. The no-curve id is stored as-is,
        // which marks an explicit "no curve" instead of removing the entry.
        var key = RateCurveStore.BindingKey(sheetId, aoRowId);
        var stdId = _plan.RateCurves.TryGetDefaultRowIdForType(rateCurveTypeId);
        if (curveRowId == RateCurveStore.NoCurveBindingId)
        {
            _plan.RateCurves.RowBindings[key] = RateCurveStore.NoCurveBindingId;
            return;
        }

        if (stdId != null && curveRowId == stdId)
        {
            _plan.RateCurves.RowBindings[key] = stdId;
            return;
        }

        _plan.RateCurves.RowBindings[key] = curveRowId;
    }

    public void PickVacancyCurveForCurrentSheet()
    {
        if (_plan == null || ActivePane.SelectedSheet == null)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        // Vacancy curves are the rate curves with type id "vakanser".
        var choices = BuildRateCurveListItems("vakanser");
        var sheetId = ActivePane.SelectedSheet.Sheet.Id;
        var preselect = _plan.GetVacancyCurveId(sheetId);
        var picked = _dialogService.ShowRateCurvePickList("Välj vakanskurva", choices, preselect);
        if (picked is RateCurvePickListCancelled)
        {
            return;
        }

        if (picked is RateCurvePickListEdit edit)
        {
            NavigateToProcentkurvorAndFocusCurve(edit.CurveRowId);
            return;
        }

        if (picked is not RateCurvePickListSelected sel)
        {
            return;
        }

        // The display refreshes before the recalculation, so the new curve name shows even if the
        // calculation fails. The no-curve id removes the sheet's curve, as the bulk copy does.
        _plan.SetVacancyCurveId(sheetId,
            sel.CurveRowId == RateCurveStore.NoCurveBindingId ? null : sel.CurveRowId);
        // The name display is refreshed right after the plan is updated and before Recalculate
        // runs.
        RefreshVacancyCurveDisplay();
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

    private void RefreshVacancyCurveDisplay()
    {
        // Notifications go out first so the bound properties and command states update even when
        // no sheet or plan is present.
        OnPropertyChanged(nameof(CurrentSheetVacancyCurveName));
        OnPropertyChanged(nameof(IsCurrentSheetVacancyCurveActive));
        CommandManager.InvalidateRequerySuggested();
        var sheetId = ActivePane.SelectedSheet?.Sheet.Id;
        if (sheetId == null || _plan == null)
        {
            return;
        }

        // The row with id "hyresbortfall_bostader" gets the curve name only while the sheet's
        // vacancy curve is active; otherwise, or when the name is empty, it gets null.
        var name = _plan.IsVacancyCurveActive(sheetId) ? CurrentSheetVacancyCurveName : null;
        var vacRow = Rows.FirstOrDefault(r => string.Equals(r.RowId, "hyresbortfall_bostader", StringComparison.Ordinal));
        vacRow?.SetSheetVacancyCurveName(string.IsNullOrEmpty(name) ? null : name);
    }

    /// <summary>
    /// Curves are sorted by SortOrder, then by Id ordinally so ties keep a stable order. The
    /// no-curve entry is always first. _plan must be non-null.
    /// </summary>
    private IReadOnlyList<RateCurveListItem> BuildRateCurveListItems(string typeId)
    {
        var inType = _plan.RateCurves.Rows
            .Where(r => r.TypeId == typeId)
            .OrderBy(r => r.SortOrder)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .Select(r => new RateCurveListItem { Id = r.Id, Label = r.Label })
            .ToList();
        var list = new List<RateCurveListItem>
        {
            new() { Id = RateCurveStore.NoCurveBindingId, Label = "Ingen vald kurva" }
        };
        list.AddRange(inType);
        return list;
    }

    /// <summary>
    /// Lägger till en ny kurva av angiven typ och fokuserar dess namn.
    /// </summary>
    public void AddProcentkurvorCurveInSection(string typeId)
    {
        if (_plan == null || string.IsNullOrEmpty(typeId))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        // n is the current count for the type plus one. The first curve of a type is named
        // "Standard"; with two existing curves, the new one becomes "Kurva 3".
        var n = _plan.RateCurves.Rows.Count(r => r.TypeId == typeId) + 1;
        var label = n <= 1 ? "Standard" : $"Kurva {n}";
        var newRow = RateCurveRowOperations.AddCurveRow(_plan, typeId, label);
        // Rows are reloaded before the focus event fires so the new curve's row exists when the
        // view tries to focus its name.
        LoadSheetRows();
        ApplyRateCurveChangeFromUi();
        ProcentkurvorNameEditorFocusRequested?.Invoke(newRow.Id);
    }

    public void TryRemoveProcentkurvorCurveRow(RowViewModel row)
    {
        if (_plan == null || !row.IsProcentkurvorCurveNameEditable)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        var curveId = row.RowId;
        var rcRow = _plan.RateCurves.Rows.FirstOrDefault(r => r.Id == curveId);
        if (rcRow == null)
        {
            return;
        }

        // The last curve of a type cannot be removed.
        if (_plan.RateCurves.Rows.Count(r => r.TypeId == rcRow.TypeId) <= 1)
        {
            _dialogService.ShowError("Minst en kurva per typ måste finnas.", "Ta bort kurva");
            return;
        }

        var n = RateCurveRowOperations.CountRowBindingsToCurve(_plan, curveId);
        // Confirmation is asked only when formula rows are bound to the curve; n is the number of
        // those bindings.
        if (n > 0
            && !_dialogService.ShowYesNo(
                $"Kurvan används på {n} rad(er) med formler. Kopplingen tas bort och procent räknas som 0 % tills en ny kurva väljs. Fortsätta?",
                "Ta bort kurva"))
        {
            return;
        }

        RateCurveRowOperations.RemoveCurveRow(_plan, curveId);
        LoadSheetRows();
        ApplyRateCurveChangeFromUi();
    }

    private void OnSheetSummeraInclusionChanged(bool refreshOverblickValdaVagnar = false)
    {
        if (_plan == null)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        try
        {
            // Same two modes as ApplyRateCurveChangeFromUi. In full mode, the sheet rows are
            // reloaded after the recalculation and the Overblick panes are rebuilt before the
            // autosave.
            if (!_beraknaVidVarjeForandring)
            {
                SetModelDirty(true);
                TryAutoSave();
                RefreshLocalRecalcForVisibleSheet(ActivePane.SelectedSheet?.Sheet, true);
                if (refreshOverblickValdaVagnar)
                {
                    RebuildOverblickValdaVagnarPanesIfShown();
                }
                return;
            }

            Recalculate();
            LoadSheetRows();
            if (refreshOverblickValdaVagnar)
            {
                RebuildOverblickValdaVagnarPanesIfShown();
            }
            TryAutoSave();
        }
        catch (Exception ex)
        {
            StatusText = "Beräkningsfel: " + ex.Message;
        }
    }

    public void OpenVagnSummeringPanel()
    {
        if (_plan == null)
        {
            return;
        }

        // The list is refreshed before the flag is set so the panel opens with current data.
        RefreshVagnSummeringEtikettList();
        ShowVagnSummeringPanel = true;
    }

    public void OpenVakanskurvaBulkPanel()
    {
        if (_plan == null)
        {
            return;
        }

        // The lists are rebuilt on each open, which also clears the previous curve selection.
        RefreshVakanskurvaBulkLists();
        ShowVakanskurvaBulkPanel = true;
    }

    public void OpenVakanskurvaAoPanel()
    {
        if (_plan == null)
        {
            return;
        }

        // Shares the lists with the bulk panel, so opening either panel resets both.
        RefreshVakanskurvaBulkLists();
        ShowVakanskurvaAoPanel = true;
    }

    private void RefreshVakanskurvaBulkLists()
    {
        // Clearing happens before the plan check, so with no plan the panel shows empty lists
        // instead of stale ones.
        VakanskurvaBulkCurves.Clear();
        VakanskurvaBulkEtikettRows.Clear();
        _vakanskurvaBulkSelectedCurveId = null;
        OnPropertyChanged(nameof(VakanskurvaBulkSelectedCurveId));

        if (_plan == null)
        {
            return;
        }

        VakanskurvaBulkCurves.Add(new RateCurveListItem
        {
            Id = RateCurveStore.NoCurveBindingId,
            Label = "Ingen vald kurva"
        });
        foreach (var r in _plan.RateCurves.Rows
                     .Where(x => x.TypeId == "vakanser")
                     .OrderBy(x => x.SortOrder)
                     .ThenBy(x => x.Id, StringComparer.Ordinal))
        {
            VakanskurvaBulkCurves.Add(new RateCurveListItem { Id = r.Id, Label = r.Label });
        }

        foreach (var e in _plan.Etiketter.OrderBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Each label row starts unchecked, and its callback re-queries command state whenever
            // it changes.
            VakanskurvaBulkEtikettRows.Add(new VagnSummeringEtikettRowViewModel(
                e.Id,
                e.Name,
                false,
                () => CommandManager.InvalidateRequerySuggested()));
        }
    }

    /// <summary>
    /// Kopierar vakanskurva till alla AO-trädvagnar — oavsett markerade kryss.
    /// </summary>
    private void VakanskurvaKopieraAllaAo()
    {
        // Targets are sheets of type "ao", compared case-insensitively, excluding the sum rows of
        // the AO tree. _plan must be non-null.
        var targets = _plan.Sheets.Where(s =>
            string.Equals(s.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
            && !SheetNavigatorVisibility.IsSummaAoTreeRow(s));
        ApplyVakanskurvaToSheets(targets, "alla AO");
    }
}
