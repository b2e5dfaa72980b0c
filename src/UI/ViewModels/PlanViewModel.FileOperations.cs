/*
 * Handles the document-level commands of the plan view model. These commands replace the open plan
 * with a new or recent one after offering to save, save interactively, close the application, and
 * shift or resize the plan's year horizon. The replace and close paths prompt with
 * Save/Discard/Cancel only when the model is dirty or has no file path yet. Choosing Save lets the
 * command continue only if that save succeeds. The two year-count commands share one sequence:
 * raise the progress overlay, change the plan under a busy cursor, rebuild year columns and every
 * pane's rows, recalculate, autosave, and clear the overlay in a finally block. The budget-year
 * shift repeats the same steps. All three year commands refuse to run while user scenarios exist.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel
{
    /// <summary>
    /// Two paths match when their full forms are equal ignoring case, e.g. "C:\P\a.valravan2" and
    /// "c:\p\x\..\A.VALRAVAN2". With no current document, or if either path cannot be resolved, they
    /// count as different.
    /// </summary>
    private bool IsSameDocumentPath(string candidatePath)
    {
        // With no current document path, any candidate counts as different, so callers such as
        // OpenRecentFile go on and load it.
        if (string.IsNullOrEmpty(_documentPath))
            return false;
        // GetFullPath can throw on malformed or unsupported paths. Here that is treated as a
        // mismatch, not as an error shown to the user.
        try
        {
            return string.Equals(
                Path.GetFullPath(candidatePath),
                Path.GetFullPath(_documentPath),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Frågar om sparning om modellen är smutsig eller filen inte sparats.</summary>
    private bool ConfirmReplaceDocumentWithOptionalSave(string dialogTitle)
    {
        // With no plan loaded there is nothing to lose, so the replacement may go ahead without a
        // prompt.
        if (_plan == null)
            return true;

        // A clean plan that already has a file needs no prompt. A new plan that was never saved
        // still prompts even though it is not dirty.
        if (!IsModelDirty && !string.IsNullOrEmpty(_documentPath))
            return true;

        // The wording tells unsaved edits apart from a plan that has never been written to any
        // file.
        var message = IsModelDirty
            ? "Vill du spara ändringarna innan du öppnar en annan fil?"
            : "Planen är inte sparad till fil. Vill du spara innan du öppnar en annan fil?";
        var save = _dialogService.ShowSaveDiscardCancel(message, dialogTitle);
        if (save == SavePromptResult.Cancel)
            return false;
        // Save returns the interactive save's result, so a cancelled save dialog or a failed write
        // aborts the replacement. Discard falls through and returns true.
        if (save == SavePromptResult.Save)
            return TrySavePlanInteractive();

        return true;
    }

    /// <summary>
    /// Moves the plan's first year forward by one, optionally adding a trailing year. After the
    /// checks, the refresh steps match RunPlanHorizonChange, but here they read
    /// BudgetYearAdvancer.Advance's Result.
    /// </summary>
    private void ChangeBudgetYear()
    {
        if (_plan == null)
            return;
        if (!EnsureCanEditPlan())
            return;
        // User scenarios block the shift entirely; the user must delete them before trying again.
        if (ScenarioManager.HasUserScenarios(_plan))
        {
            _dialogService.ShowError(
                "Byt budgetår kan inte köras när planen innehåller scenarier. Ta bort användarscenarierna först.",
                "Byt budgetår");
            return;
        }

        // The count covers formulas written as YEAR(yyyy, …) with absolute years. The message
        // warns that these may need manual adjustment, and answering No ends the command before
        // anything changes.
        var absoluteYearFormulaRefs = BudgetYearAdvancer.CountAbsoluteYearFormulaReferences(_plan);
        if (absoluteYearFormulaRefs > 0)
        {
            var absoluteYearConfirm = _dialogService.ShowYesNo(
                $"Planen innehåller {absoluteYearFormulaRefs} formel(er) med YEAR(åååå, …) som pekar på absoluta årtal. "
                + "Efter bytet kan dessa behöva justeras manuellt.\n\n"
                + "Vill du fortsätta?",
                "Byt budgetår");
            if (!absoluteYearConfirm)
                return;
        }

        var planFirstYear = _plan.Settings.FirstYear;
        // The dialog gets the current first year and the proposed next one. Any result other than
        // a confirmation, such as a cancel, ends the command unchanged.
        var dialogResult = _dialogService.ShowBudgetYearChangeDialog(planFirstYear, planFirstYear + 1);
        if (dialogResult is not BudgetYearChangeDialogConfirmed confirmed)
            return;

        // The overlay text is set and the UI flushed before the busy-cursor work starts, so the
        // progress message is visible during it.
        IsCalculationProgressOverlay = true;
        CalculationProgressText = "Byter budgetår…";
        FlushUiForStatusFeedback();

        // Assigned inside the lambda but declared here so the status message can read it after
        // recalculation has finished.
        BudgetYearAdvancer.Result? boundaryResult = null;

        try
        {
            RunWithBusyCursor(() =>
            {
                boundaryResult = BudgetYearAdvancer.Advance(
                    _plan,
                    _model,
                    confirmed.AddTrailingYear,
                    ReportRecalculationProgress);
                // The advance can change the financing start year. The cached field is therefore
                // reloaded from settings, and year-dependent bindings are notified before the
                // columns are rebuilt.
                _finansieringStartYear = _plan.Settings.FinansieringStartYear;
                OnPropertyChanged(nameof(FinansieringStartYear));
                OnPropertyChanged(nameof(YearRange));
                OnPropertyChanged(nameof(SelectedVagnBaseYear));
                ReportRecalculationProgress("Byter budgetår — uppdaterar tabell…");
                // Columns are rebuilt before each pane's rows are reloaded, so the rows are loaded
                // against the new year set.
                BuildYearColumns();
                for (var pi = 0; pi < _panes.Count; pi++)
                    LoadSheetRowsForPane(_panes[pi]);
                OnPropertyChanged(nameof(Rows));
                // An open DuPont panel is disposed and cleared, and UpdateActiveDupontPanel then
                // sets it up again after the year change.
                if (ActiveDupontPanel != null)
                {
                    ActiveDupontPanel.Dispose();
                    ActiveDupontPanel = null;
                    UpdateActiveDupontPanel();
                }
                // The model is marked dirty inside the busy work, so TryAutoSave and the title
                // refresh below see the change.
                SetModelDirty(true);
            });

            // Recalculation runs only after the structural change and the row reload are complete,
            // and before rows are refreshed with the new results.
            EngineRecalculateWithBusyCursor();

            RefreshAllPaneRows();
            PlanResultsRecalculated?.Invoke();

            TryAutoSave();
            RefreshTitleAndPaneHeaderChrome();
            // Example: NewFirstYear 2026 with NewNrOfYears 10 and a trailing year added reports
            // year 2035 as added, since the last year is first + count − 1.
            StatusText = boundaryResult!.AddedTrailingYear
                ? $"Budgetår bytt till {boundaryResult.NewFirstYear} (nytt år {boundaryResult.NewFirstYear + boundaryResult.NewNrOfYears - 1} tillagt)"
                : $"Budgetår bytt till {boundaryResult.NewFirstYear}";
        }
        catch (Exception ex)
        {
            // Any exception from the advance, the refresh or the recalculation is shown in a
            // dialog and echoed in the status bar.
            _dialogService.ShowError(ex.Message, "Byt budgetår");
            StatusText = "Kunde inte byta budgetår: " + ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so the overlay never stays up. Clearing the
            // right-hand progress text and notifying StatusBarRightText restores the normal status
            // bar.
            IsCalculationProgressOverlay = false;
            _statusBarProgressRight = null;
            OnPropertyChanged(nameof(StatusBarRightText));
        }
    }

    /// <summary>
    /// Appends years at the end of the plan after the same edit and scenario guards as the
    /// budget-year shift, then hands the work to the shared horizon sequence.
    /// </summary>
    private void AddPlanYears()
    {
        if (_plan == null)
            return;
        if (!EnsureCanEditPlan())
            return;
        if (!EnsureNoScenariosForPlanYearOps("Lägg till år"))
            return;

        var lastYear = _plan.Settings.LastYear;
        // The dialog receives the current last year and year count; only a confirmed result
        // carrying a Count proceeds.
        var dialogResult = _dialogService.ShowAddPlanYearsDialog(lastYear, _plan.Settings.NrOfYears);
        if (dialogResult is not PlanYearCountDialogConfirmed confirmed)
            return;

        RunPlanHorizonChange(
            progressText: "Lägger till år…",
            errorTitle: "Lägg till år",
            mutate: () => BudgetYearAdvancer.AddTrailingYears(_plan, _model, confirmed.Count),
            statusMessage: result =>
            {
                // LastYear is read after the mutation, so it already names the new final year. For
                // instance, adding 2 years to a plan ending 2034 would report 2036.
                var newLast = _plan.Settings.LastYear;
                return confirmed.Count == 1
                    ? $"Ett nytt år ({newLast}) har lagts till"
                    : $"{confirmed.Count} nya år har lagts till (sista år {newLast})";
            });
    }

    /// <summary>
    /// Removes years from the end of the plan behind the same guards as AddPlanYears. It shares the
    /// horizon sequence but passes no model to the mutation.
    /// </summary>
    private void RemovePlanYears()
    {
        if (_plan == null)
            return;
        if (!EnsureCanEditPlan())
            return;
        if (!EnsureNoScenariosForPlanYearOps("Ta bort år"))
            return;

        var lastYear = _plan.Settings.LastYear;
        var dialogResult = _dialogService.ShowRemovePlanYearsDialog(lastYear, _plan.Settings.NrOfYears);
        if (dialogResult is not PlanYearCountDialogConfirmed confirmed)
            return;

        RunPlanHorizonChange(
            progressText: "Tar bort år…",
            errorTitle: "Ta bort år",
            mutate: () => BudgetYearAdvancer.RemoveTrailingYears(_plan, confirmed.Count),
            statusMessage: result =>
            {
                // lastYear was captured before the mutation, so the single-year message can name
                // the removed year while newLast names the year that now ends the plan.
                var newLast = _plan.Settings.LastYear;
                return confirmed.Count == 1
                    ? $"Sista året ({lastYear}) har tagits bort (sista år nu {newLast})"
                    : $"{confirmed.Count} år har tagits bort från slutet (sista år nu {newLast})";
            });
    }

    /// <summary>
    /// Shared guard for the year-count commands. When user scenarios exist, it shows an error
    /// titled with the operation and returns false.
    /// </summary>
    private bool EnsureNoScenariosForPlanYearOps(string operationTitle)
    {
        if (!ScenarioManager.HasUserScenarios(_plan))
            return true;
        _dialogService.ShowError(
            $"{operationTitle} kan inte köras när planen innehåller scenarier. Ta bort användarscenarierna först.",
            operationTitle);
        return false;
    }

    /// <summary>
    /// Shared horizon-change sequence. mutate changes the plan and returns its result;
    /// statusMessage turns that result into the status text only after recalculation and autosave
    /// have succeeded.
    /// </summary>
    private void RunPlanHorizonChange(
        string progressText,
        string errorTitle,
        Func<BudgetYearAdvancer.HorizonChangeResult> mutate,
        Func<BudgetYearAdvancer.HorizonChangeResult, string> statusMessage)
    {
        IsCalculationProgressOverlay = true;
        CalculationProgressText = progressText;
        FlushUiForStatusFeedback();

        // Set inside the busy-cursor lambda. It is read only on the success path, after mutate has
        // returned.
        BudgetYearAdvancer.HorizonChangeResult? result = null;
        try
        {
            RunWithBusyCursor(() =>
            {
                result = mutate();
                _finansieringStartYear = _plan.Settings.FinansieringStartYear;
                OnPropertyChanged(nameof(FinansieringStartYear));
                OnPropertyChanged(nameof(YearRange));
                OnPropertyChanged(nameof(SelectedVagnBaseYear));
                // The trailing ellipsis is trimmed before a suffix is added. For example, "Lägger
                // till år…" becomes "Lägger till år — uppdaterar tabell…".
                ReportRecalculationProgress(progressText.TrimEnd('…') + " — uppdaterar tabell…");
                BuildYearColumns();
                for (var pi = 0; pi < _panes.Count; pi++)
                    LoadSheetRowsForPane(_panes[pi]);
                OnPropertyChanged(nameof(Rows));
                if (ActiveDupontPanel != null)
                {
                    ActiveDupontPanel.Dispose();
                    ActiveDupontPanel = null;
                    UpdateActiveDupontPanel();
                }
                SetModelDirty(true);
            });

            EngineRecalculateWithBusyCursor();

            RefreshAllPaneRows();
            PlanResultsRecalculated?.Invoke();

            TryAutoSave();
            RefreshTitleAndPaneHeaderChrome();
            StatusText = statusMessage(result!);
        }
        catch (Exception ex)
        {
            _dialogService.ShowError(ex.Message, errorTitle);
            // The title is lower-cased to form the sentence. For example, "Ta bort år" yields
            // "Kunde inte ta bort år: " followed by the exception message.
            StatusText = "Kunde inte " + errorTitle.ToLowerInvariant() + ": " + ex.Message;
        }
        finally
        {
            IsCalculationProgressOverlay = false;
            _statusBarProgressRight = null;
            OnPropertyChanged(nameof(StatusBarRightText));
        }
    }

    private void NewPlan()
    {
        if (_plan != null)
        {
            // Same save prompt as ConfirmReplaceDocumentWithOptionalSave with a new-plan wording.
            // Cancel, or a Save that fails, leaves the current plan in place.
            if (IsModelDirty || string.IsNullOrEmpty(_documentPath))
            {
                var msg = IsModelDirty
                    ? "Vill du spara ändringarna innan du skapar en ny plan?"
                    : "Planen är inte sparad till fil. Vill du spara innan du skapar en ny plan?";
                var save = _dialogService.ShowSaveDiscardCancel(msg, "Ny plan");
                if (save == SavePromptResult.Cancel)
                    return;
                if (save == SavePromptResult.Save && !TrySavePlanInteractive())
                    return;
            }
        }

        // The dialog starts with the current calendar year, ten years and the name "Ny plan". A
        // null result means the user cancelled.
        var defaultParams = new NewPlanParameters(DateTime.Now.Year, 10, "Ny plan");
        var result = _dialogService.ShowNewPlanDialog(defaultParams);
        if (result == null)
            return;

        try
        {
            _plan = PlanFactory.CreateNewWithAoAndVagn(_model, new PlanSettings
            {
                FirstYear = result.FirstYear,
                NrOfYears = result.NrOfYears,
                PlanName = result.PlanName
            });
            // Vagnar are included in financing exactly when BLAuto is off for the new plan.
            _plan.Settings.InkluderaVagnarIFinansiering = !_plan.Settings.BLAuto;
            // The new plan has no file, so per-document state is reset before the UI is rebuilt.
            // This covers the path, suggested file name, checkout, lock, revision counters,
            // last-session record, active scenario, golden highlight and pane layout.
            _documentPath = null;
            OnPropertyChanged(nameof(StatusBarRightText));
            RefreshMsSyncRootFlag();
            _suggestedValravan2SaveFileName = null;
            _myCheckout = null;
            _observedLock = null;
            _observedRevision = new RevisionInfo(0L, "", null);
            _loadedRevision = 0;
            _dismissedRemoteSaveRevision = 0;
            SetLastSessionDocumentPath(null);
            _activeScenarioId = null;
            ClearGoldenHighlightState();
            ResetToSinglePane();
            FileName = "";
            OnPlanShellChanged();
            SyncFinansieringFromPlanSettings();
            // The status text names AO 1 and Vagn1, the sheets the factory call creates.
            EngineRecalculateWithBusyCursor();
            StatusText = string.IsNullOrWhiteSpace(_plan.Settings.PlanName)
                ? "Ny plan — AO 1 och Vagn1"
                : _plan.Settings.PlanName + " — AO 1 och Vagn1";
            // The tree must be built before SelectFirstSheet, which selects the first child of the
            // first tree node.
            BuildTree();
            BuildYearColumns();
            SelectFirstSheet();
            RaiseCheckoutPropertiesChanged();
            CommandManager.InvalidateRequerySuggested();
            // Subscribers are asked to close non-modal auxiliary windows once the new plan is in
            // place.
            NonModalAuxiliaryWindowsShouldClose?.Invoke();
        }
        catch (Exception ex)
        {
            StatusText = "Kunde inte skapa plan: " + ex.Message;
            // The dialog shows the full exception text, while the status bar shows only the
            // message.
            _dialogService.ShowError(ex.ToString(), "Ny plan");
        }
    }

    /// <returns><c>true</c> om filen sparades (eller planen är tom → inget att spara).</returns>
    public bool TrySavePlanInteractive()
    {
        // No plan means nothing to save. That counts as success so that close and replace prompts
        // can continue.
        if (_plan == null)
            return true;

        var path = _documentPath;
        // A plan without a path asks for a .valravan2 target, suggesting a file name. Cancelling
        // returns false, which aborts the caller's operation.
        if (string.IsNullOrEmpty(path))
        {
            path = _dialogService.ShowSaveDialog(
                "Valravan2-filer (*.valravan2)|*.valravan2",
                "Spara plan",
                SuggestedSaveDialogFileNameForValravan2());
            if (path == null)
                return false;
        }

        // When this user holds the checkout and the target equals the current document, saving
        // goes through the conflict-handling checkout path. Other targets are written directly.
        if (IsCheckedOutByMe && !string.IsNullOrEmpty(_documentPath)
            && string.Equals(Path.GetFullPath(path), _documentPath, StringComparison.OrdinalIgnoreCase))
        {
            return TrySaveWithCheckoutHandlingConflicts(false);
        }

        try
        {
            SaveToFile(path);
            return true;
        }
        catch (SaveBlockedReadOnlyException)
        {
            // SaveToFile raised SaveBlockedReadOnlyException. The user is told to check the file
            // out first or use Save As with another path.
            StatusText = "Skrivskyddat — checka ut filen eller välj «Spara som» till annan fil.";
            _dialogService.ShowError(
                "Du har inte checkat ut filen och kan därför inte spara över den. Välj «Spara som» till en annan filsökväg eller checka ut filen först.",
                "Skrivskyddad fil");
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure returns false, so a close or replace that asked for this save is
            // aborted instead of losing the edits.
            StatusText = "Sparfel: " + ex.Message;
            _dialogService.ShowError(ex.ToString(), "Fel vid sparning");
            return false;
        }
    }

    private void CloseAndExit()
    {
        // A cancelled close prompt leaves the app running with everything unchanged.
        if (!ConfirmCloseWithOptionalSave())
            return;
        // The last session is cleared and a marker file written, so the next start skips autoload
        // once; TryLoadRecentFile deletes that marker. A failed marker write is ignored.
        SetLastSessionDocumentPath(null);
        try
        {
            Directory.CreateDirectory(ValravanAppDataDir);
            File.WriteAllText(SuppressAutoloadOncePath, "1");
        }
        catch
        {
            /* ignore */
        }

        // Set before Shutdown, so ConfirmCloseWithOptionalSave returns true straight away if it
        // runs again during shutdown.
        _suppressCloseConfirm = true;
        System.Windows.Application.Current?.Shutdown();
    }

    /// <summary>Samma prompt som vid «Avsluta Valravan» i menyn — kan avbrytas med stängning.</summary>
    public bool ConfirmCloseWithOptionalSave()
    {
        // Set by CloseAndExit once the user has already answered the prompt.
        if (_suppressCloseConfirm)
            return true;
        if (_plan == null)
            return true;

        // With an active checkout, the checkout-specific closing flow decides the outcome. Only
        // its cancel result keeps the application open.
        if (IsCheckedOutByMe)
        {
            var checkoutOutcome = HandleClosingWithActiveCheckout();
            return checkoutOutcome is not OnClosingCheckoutCancel;
        }

        // A clean plan with a file closes without asking. A never-saved plan still prompts.
        if (!IsModelDirty && !string.IsNullOrEmpty(_documentPath))
            return true;

        var message = IsModelDirty
            ? "Vill du spara ändringarna innan du avslutar?"
            : "Planen är inte sparad till fil. Vill du spara innan du avslutar?";
        var save = _dialogService.ShowSaveDiscardCancel(message, "Avsluta Valravan");
        if (save == SavePromptResult.Cancel)
            return false;
        // The close proceeds only if the chosen save succeeds; Discard falls through and returns
        // true.
        if (save == SavePromptResult.Save)
            return TrySavePlanInteractive();

        return true;
    }

    public void NavigateToKvmTemplateFromLinkedSection(string vagnSheetId, string sectionHeading)
    {
        // Looks up the Vagn template section whose trimmed heading matches the given one exactly
        // (ordinal, case-sensitive) and picks one row to focus. It prefers an input_formula row
        // with SubsequentInput, then any input_formula row, then any input row. vagnSheetId is not
        // used in the lookup.
        if (_plan == null || string.IsNullOrWhiteSpace(sectionHeading))
            return;
        // Without a "vagn" sheet type that has sections, there is nothing to navigate to.
        if (!_model.SheetTypes.TryGetValue("vagn", out var vagnST) || vagnST.Sections == null)
            return;
        string? targetRowId = null;
        foreach (var sec in vagnST.Sections)
        {
            if (!string.Equals(sec.Heading?.Trim(), sectionHeading.Trim(), StringComparison.Ordinal))
                continue;
            foreach (var r in sec.Rows)
            {
                if (r.Type == "input_formula" && r.SubsequentInput)
                {
                    targetRowId = r.Id;
                    break;
                }
            }

            if (targetRowId == null)
            {
                foreach (var r in sec.Rows)
                {
                    if (r.Type == "input_formula")
                    {
                        targetRowId = r.Id;
                        break;
                    }
                }
            }

            // A formula row found in either pass skips the plain-input fallback.
            if (targetRowId != null)
                break;
            foreach (var r in sec.Rows)
            {
                if (r.Type == "input")
                {
                    targetRowId = r.Id;
                    break;
                }
            }

            // Only the first section with a matching heading is examined, even if it held no
            // suitable row.
            break;
        }

        if (targetRowId == null)
            return;
        // Focus targets the plan's first year column. The KVM template sheet is reselected before
        // the focus request is raised.
        var y = _plan.Settings.FirstYear;
        ReselectSheetById(KvmTemplateNavigationSheetId);
        KvmTemplateEditorCellFocusRequested?.Invoke(targetRowId, y);
    }
}
