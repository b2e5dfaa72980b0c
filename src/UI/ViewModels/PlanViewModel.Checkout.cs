/*
 * Handles four jobs for the plan window: filling a row to the right, committing formula-bar text,
 * loading, importing and saving plan documents, and a checkout model that gates editing.
 * _myCheckout holds this session's lock token and base revision. _observedLock and
 * _observedRevision mirror the file's metadata as last read. _loadedRevision and
 * _dismissedRemoteSaveRevision decide whether the "someone else saved" banner shows. A save to the
 * open document needs a checkout and passes the token and base revision to the repository, which
 * returns the next base revision. Every change to these fields is followed by
 * RaiseCheckoutPropertiesChanged so bindings, commands and the metadata polling timer stay in
 * step.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using LiveChartsCore.SkiaSharpView.Painting.Effects;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>ViewModel for the single dataset window (plan/layout engine).</summary>
public partial class PlanViewModel : ViewModelBase
{
    /// <summary>
    /// Excel-style "fill right": copies the value at <paramref name="fromYear"/> into every fill-target
    /// cell to the right of it within the same row, skipping years that are not fill targets.
    /// The recalculation decision runs once afterwards.
    /// </summary>
    public void FillRowYearsFromCell(RowViewModel row, int fromYear)
    {
        // With no plan loaded there is nothing to fill, and spacer or heading rows have no year
        // cells.
        if (_plan == null) return;
        if (row.IsSpacer || row.IsHeading) return;

        string source = ResolveFillSourceString(row, fromYear);

        // Rows of this kind are typed in display form, so the source is converted to storage form
        // once here, and every target year receives the same stored string.
        if (row.IsEgenRapportInputRow && !string.IsNullOrEmpty(source))
        {
            var rapport = GetOrCreateEgenRapportConfig(row.SheetId);
            // The name registry is rebuilt from the current model and plan on each fill, so it
            // reflects the names as they are right now.
            var nr = NameRegistry.Build(_model, _plan);
            source = EgenRapportFormulaResolver.ResolveDisplayFormulaToStorage(source, rapport, nr);
        }

        // Walk YearColumns in display order; start at the year *after* fromYear.
        var orderedYears = new List<int>();
        // The pre-year column sits one year before the first year column. For example, YearColumns
        // [2025, 2026, 2027] with the pre-year column shown gives [2024, 2025, 2026, 2027].
        if (ShowPreYearColumn && YearColumns.Count > 0)
            orderedYears.Add(YearColumns[0] - 1);
        foreach (var y in YearColumns) orderedYears.Add(y);

        // Continuing that example with fromYear 2025: startIdx is 1, so the loop visits 2026 and
        // then 2027.
        int startIdx = orderedYears.IndexOf(fromYear);
        // A year that is not displayed fills nothing, and the recalculation decision is skipped as
        // well.
        if (startIdx < 0) return;

        for (int i = startIdx + 1; i < orderedYears.Count; i++)
        {
            int y = orderedYears[i];
            // Years that are not fill targets are passed over without being touched, and the fill
            // carries on to later years.
            if (!row.IsFillTargetYear(y)) continue;

            // The result of TrySetInputForFill is ignored, so each cell decides on its own whether
            // it accepts the value. An empty source is passed on like any other string.
            row.TrySetInputForFill(y, source);
        }

        // The formula bar is showing a cell from this same row, matched on both row and sheet id,
        // and the fill may have changed it, so it is refreshed from its own context year.
        if (_formulaContextRow is not null
            && _formulaContextYear.HasValue
            && string.Equals(_formulaContextRow.RowId, row.RowId, StringComparison.Ordinal)
            && string.Equals(_formulaContextRow.SheetId, row.SheetId, StringComparison.Ordinal))
        {
            RefreshFormulaBarFromCell(_formulaContextYear.Value);
        }

        // The recalculation decision runs once, after all target cells have been written, not once
        // per cell.
        AfterCellCommitRecalcDecision(row);
    }

    /// <summary>What to copy from a fill source row into the years to the right.</summary>
    private string ResolveFillSourceString(RowViewModel row, int fromYear)
    {
        // Typed raw input always wins and is trimmed, whether or not the cell is a fill target.
        string input = row.GetRawInput(fromYear) ?? "";
        if (!string.IsNullOrWhiteSpace(input))
            return input.Trim();

        // No typed input: only a non-editable fill-target cell contributes its displayed text.
        if (!row.IsFillTargetYear(fromYear))
            return "";

        // An editable cell with no input gives an empty source. Only a non-editable fill-target
        // cell falls through to its rendered text.
        if (row.IsCellEditable(fromYear))
            return "";

        // FormulaBarText knows how to render the source cell's effective display text. Use that as the source.
        return (BuildFormulaBarText(row, fromYear) ?? "").Trim();
    }

    /// <summary>Håller formelfältet synkat med cellen under pågående redigering utan att det räknas som en ändring.</summary>
    internal void KeepFormulaBarSyncedDuringCellEdit(string text)
    {
        // Both backing fields are written together, so CommitFormulaBarIfNeeded sees bar text
        // equal to synced text and treats the edit as no change.
        _formulaBarText = text;
        _formulaBarSyncedText = text;
    }

    /// <summary>Commits <see cref="FormulaBarText"/> when the user changed it before moving away without Tab/Enter in the cell.</summary>
    public void CommitFormulaBarIfNeeded(string? textFromUi = null)
    {
        if (_plan is null)
            return;
        // User-block cells have their own commit path and never use the row/year context below.
        if (_formulaContextKind == FormulaContextKind.UserBlock)
        {
            CommitUserBlockFormulaBarIfNeeded(textFromUi);
            return;
        }
        // The pattern match both checks that a year context exists and binds it to y.
        if (_formulaContextRow is null || _formulaContextYear is not int y)
            return;
        if (FormulaBarIsReadOnly)
            return;

        // Text passed in from the UI takes precedence over the bound FormulaBarText. Both sides
        // are trimmed, so differences only in whitespace never commit.
        string s = (textFromUi ?? FormulaBarText ?? "").Trim();
        string syncedS = (_formulaBarSyncedText ?? "").Trim();
        if (string.Equals(s, syncedS, StringComparison.Ordinal))
            return;

        // cell is the raw typed input, and canonical is what the bar would show for that cell.
        // Comparing them tells whether the cell currently holds exactly its displayed text.
        string cell = (_formulaContextRow.GetRawInput(y) ?? "").Trim();
        string canonical = (BuildFormulaBarText(_formulaContextRow, y) ?? "").Trim();
        VmTrace($"CommitFBIN row={_formulaContextRow.RowId} y={y} bar=[{s}] synced=[{syncedS}] cellNow=[{cell}] canonical=[{canonical}] textFromUi={textFromUi != null}");
        // Example: cell "=A+1", canonical "=A+1", bar "=A+2" commits "=A+2". If the bar equals
        // canonical, only the synced marker moves.
        if (string.Equals(cell, canonical, StringComparison.Ordinal))
        {
            if (!string.Equals(s, canonical, StringComparison.Ordinal))
            {
                VmTrace($"  -> CommitCellEdit (cellNow==canonical, bar!=canonical)");
                CommitCellEdit(_formulaContextRow, y, s);
            }
            else
            {
                _formulaBarSyncedText = s;
            }

            return;
        }

        // The cell already holds the bar text, for example because the cell editor committed it
        // first, so only the synced marker is updated.
        if (string.Equals(cell, s, StringComparison.Ordinal))
        {
            _formulaBarSyncedText = s;
            return;
        }

        VmTrace($"  -> CommitCellEdit (fallthrough)");
        // The bar differs from both the stored input and the canonical text, so it is committed as
        // a new edit.
        CommitCellEdit(_formulaContextRow, y, s);
    }

    private void CommitUserBlockFormulaBarIfNeeded(string? textFromUi)
    {
        if (FormulaBarIsReadOnly)
            return;
        if (_userBlockContextSheet is null)
            return;
        string s = (textFromUi ?? FormulaBarText ?? "").Trim();
        string syncedS = (_formulaBarSyncedText ?? "").Trim();
        if (string.Equals(s, syncedS, StringComparison.Ordinal))
            return;

        // The context fields captured when the user-block cell was selected identify the target.
        // Afterwards the bar and synced text are set to the same value, so a repeat call with the
        // same text does nothing.
        CommitUserBlockCellEdit(_userBlockContextSheet, _userBlockContextKind, _userBlockContextRow, _userBlockContextCol, s);
        FormulaBarText = s;
        _formulaBarSyncedText = s;
    }

    private static void VmTrace(string msg)
    {
        // Appends a timestamped line to a file in the temp folder. Every exception is swallowed,
        // so a trace failure never interrupts the caller.
        try
        {
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "valravan_debug.txt"),
                $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
        }
        catch
        {
        }
    }

    // ─────────── Filhantering: öppna / importera / spara ─────────────

    public void LoadFromFile(string path, bool skipRecalculateBecauseCallerWillRecalculate = false)
    {
        // IsDocumentLoading stays true for the whole load and is reset in the outer finally, even
        // when loading throws.
        IsDocumentLoading = true;
        string? fullPath = null;
        try
        {
            StatusText = "Läser in " + Path.GetFileName(path);
            // The UI is flushed so the status text appears before the blocking read begins.
            FlushUiForStatusFeedback();
            ClearLastCellUndo();
            var repo = new PlanRepository();
            _plan = repo.Load(path);
            PlanFactory.EnsureRequiredSingletonSheets(_plan, _model);
            fullPath = Path.GetFullPath(path);
            _documentPath = fullPath;
            OnPropertyChanged(nameof(StatusBarRightText));
            RefreshMsSyncRootFlag();
            _suggestedValravan2SaveFileName = null;
            _myCheckout = null;
            try
            {
                // If metadata cannot be read, the file is treated as unlocked with revision 0.
                var meta = repo.ReadFileMeta(fullPath);
                _observedLock = meta.Lock;
                _observedRevision = meta.Revision;
            }
            catch
            {
                _observedLock = null;
                _observedRevision = new RevisionInfo(0, "", null);
            }
            // The loaded revision becomes the baseline for RemoteSaveAvailable, and any earlier
            // dismissal is forgotten.
            _loadedRevision = _observedRevision.Revision;
            _dismissedRemoteSaveRevision = 0;

            try
            {
                _activeScenarioId = null;
                ClearGoldenHighlightState();
                ResetToSinglePane();
                RateCurveBootstrap.EnsureDefaults(_plan, _model);
                VagnTemplateBootstrap.EnsureDefaults(_plan, _model);
                EtikettBootstrap.EnsureDefaults(_plan);
                SyncFinansieringFromPlanSettings();
                // Stored results are restored from the current-state snapshot when possible. A
                // full recalculation then runs only if that failed or stale results are detected,
                // unless the caller will recalculate itself.
                bool hydrated = ScenarioManager.TryHydratePlanResultsFromCurrentStateSnapshot(_plan);
                if (!skipRecalculateBecauseCallerWillRecalculate)
                {
                    if (!hydrated
                        || FormulaEngine.HasStaleAoRantekostnaderResults(_plan, 1.0)
                        || EgenRapportFormulaResolver.HasIndataFormulasMissingReferensResults(_plan))
                    {
                        EngineRecalculateWithBusyCursor();
                    }
                    else
                    {
                        _pendingManualUserFormulaCell = null;
                    }
                }

                FileName = Path.GetFileName(path);
                OnPlanShellChanged();
                // Checkout is attempted only after the plan shell is set up, and the status text
                // that follows reports the outcome.
                TryEstablishCheckoutForCurrentDocument();
                string openedText = _myCheckout != null ? "Öppnad och utcheckad" : "Öppnad i skrivskyddat läge";
                StatusText = $"{openedText}: {FileName} ({_plan.Sheets.Count} sheets)";
                RaiseCheckoutPropertiesChanged();
                BuildTree();
                BuildYearColumns();
                SelectFirstSheet();
                // SelectFirstSheet runs first, so the first sheet remains selected when the saved
                // sheet id is empty or can no longer be reselected.
                var lastSheetId = _plan.Settings.LastSelectedSheetId;
                if (!string.IsNullOrEmpty(lastSheetId))
                    ReselectSheetById(lastSheetId);
                NonModalAuxiliaryWindowsShouldClose?.Invoke();
            }
            finally
            {
                // The inner finally adds the file to recent files once the path is resolved, even
                // if a later setup step threw.
                if (_plan != null && fullPath != null)
                    AddToRecentFiles(fullPath);
            }
        }
        finally
        {
            IsDocumentLoading = false;
        }
    }

    public void ImportFromLegacy(string path)
    {
        StatusText = "Importerar…";
        var importer = new LegacyImporter(_model);
        _plan = importer.ImportFile(path, null, null, null, null);
        PlanFactory.EnsureRequiredSingletonSheets(_plan, _model);
        // An imported plan has no document path, so it is not read-only and has no checkout until
        // it is saved somewhere.
        _documentPath = null;
        OnPropertyChanged(nameof(StatusBarRightText));
        RefreshMsSyncRootFlag();
        _suggestedValravan2SaveFileName = SuggestedValravan2FileNameFromLegacyPath(path);
        _myCheckout = null;
        _observedLock = null;
        _observedRevision = new RevisionInfo(0, "", null);
        _loadedRevision = 0;
        _dismissedRemoteSaveRevision = 0;
        SetLastSessionDocumentPath(null);
        _activeScenarioId = null;
        ClearGoldenHighlightState();
        ResetToSinglePane();
        RateCurveBootstrap.EnsureDefaults(_plan, _model);
        VagnTemplateBootstrap.EnsureDefaults(_plan, _model);
        EtikettBootstrap.EnsureDefaults(_plan);
        SyncFinansieringFromPlanSettings();
        // Import always recalculates, because there are no stored results to hydrate.
        EngineRecalculateWithBusyCursor();
        FileName = Path.GetFileName(path);
        StatusText = $"Importerad: {FileName} ({_plan.Sheets.Count} sheets)";
        OnPlanShellChanged();
        BuildTree();
        BuildYearColumns();
        SelectFirstSheet();
        NonModalAuxiliaryWindowsShouldClose?.Invoke();
        // The question is asked only when the imported plan contains user formulas, and the window
        // opens only on a yes.
        if (UserFormulaCatalog.HasAny(_model, _plan)
            && _dialogService.ShowYesNo("Importen innehåller egna formler. Vill du söka igenom dem nu?", "Egna formler"))
        {
            ShowAnvandarformlerWindow = true;
        }
        RaiseCheckoutPropertiesChanged();
    }

    public void SaveToFile(string path)
    {
        SaveToFileInternal(path, releaseLockOnSave: false);
    }

    private void SaveToFileInternal(string path, bool releaseLockOnSave)
    {
        if (_plan == null)
            return;

        // The current-state scenario and the selected sheet are written into the plan before it is
        // serialized.
        ScenarioManager.SyncCurrentStateScenario(_plan);
        _plan.Settings.LastSelectedSheetId = ActivePane.SelectedSheet?.Sheet.Id ?? "";
        string fullPath = Path.GetFullPath(path);
        var repo = new PlanRepository();
        // Paths are compared after GetFullPath and case-insensitively, so different spellings of
        // the open file count as the same document.
        bool isSameDocument = !string.IsNullOrEmpty(_documentPath)
            && string.Equals(fullPath, _documentPath, StringComparison.OrdinalIgnoreCase);
        bool isNewTarget = !isSameDocument;

        // Overwriting the open document without a checkout is refused with an exception for the
        // caller to handle. Writing to a different path needs no checkout.
        if (isSameDocument && _myCheckout == null)
            throw new SaveBlockedReadOnlyException { Path = fullPath };

        if (_myCheckout != null && isSameDocument)
        {
            // The repository checks the token and base revision and returns the new revision.
            // Storing it as the next base keeps this session's later saves from conflicting with
            // its own earlier save.
            long newRevision = repo.SaveWithCheckout(
                _plan,
                fullPath,
                _myCheckout.LockToken,
                _myCheckout.BaseRevision,
                UserPreferences.Instance.EffectiveCheckoutDisplayName,
                releaseLockOnSave);
            if (releaseLockOnSave)
                _myCheckout = null;
            else
                _myCheckout = _myCheckout with { BaseRevision = newRevision };
        }
        else
        {
            repo.Save(_plan, fullPath);
        }

        _documentPath = fullPath;
        OnPropertyChanged(nameof(StatusBarRightText));
        RefreshMsSyncRootFlag();
        _suggestedValravan2SaveFileName = null;
        FileName = Path.GetFileName(path);
        StatusText = releaseLockOnSave ? "Incheckad: " + FileName : "Sparad: " + FileName;
        AddToRecentFiles(path);

        // After saving to a new path, any checkout of the previous document is dropped and an edit
        // lock on the written file is cleared. Errors from clearing the lock are ignored.
        if (isNewTarget)
        {
            _myCheckout = null;
            try
            {
                repo.ClearEditLock(fullPath);
            }
            catch
            {
            }
        }

        try
        {
            // A metadata refresh can drop _myCheckout if the lock token no longer matches. Any
            // failure here is ignored because the save itself already succeeded.
            RefreshFileMetaInternal();
        }
        catch
        {
        }

        // Checkout on the new file is attempted only after the refresh, so it sees the lock state
        // that has just been written.
        if (isNewTarget)
            TryEstablishCheckoutForCurrentDocument();

        // The revision just read becomes the baseline, so this session's own save never shows up
        // as a remote save.
        _loadedRevision = _observedRevision.Revision;
        _dismissedRemoteSaveRevision = 0;
        RaiseCheckoutPropertiesChanged();
    }

    public void CheckInAndRelease()
    {
        if (_plan == null || _myCheckout == null || string.IsNullOrEmpty(_documentPath))
            return;
        // Releases the lock as part of the save, but unlike CheckIn it does no conflict handling,
        // so save exceptions reach the caller.
        SaveToFileInternal(_documentPath, releaseLockOnSave: true);
    }

    // ─────────── Filhantering: check-out / lås ────────────────────────

    public bool IsCheckedOutByMe => _myCheckout != null;

    /// <summary>
    /// Only a document that has a path and no checkout is read-only. Unsaved and imported plans
    /// stay editable.
    /// </summary>
    public bool IsReadOnly => _plan != null && !string.IsNullOrEmpty(_documentPath) && _myCheckout == null;

    public bool ShowFileSharingUi => _plan != null && !string.IsNullOrEmpty(_documentPath) && _documentPathOnMsSyncRoot;

    public bool RemoteSaveBannerVisible => ShowFileSharingUi && RemoteSaveAvailable;

    /// <summary>
    /// Callers that are about to change the plan use this check. When the plan is read-only it also
    /// sets a status hint before returning false.
    /// </summary>
    private bool EnsureCanEditPlan()
    {
        if (_plan == null)
            return false;
        if (!IsReadOnly)
            return true;
        StatusText = "Skrivskyddat — checka ut filen för att redigera.";
        return false;
    }

    internal bool EnsureCanEditPlanForPanel() => EnsureCanEditPlan();

    public string? LockHolderDisplay => _observedLock?.HolderDisplay;

    public string LastSavedByDisplay => _observedRevision.LastSavedByDisplay ?? "";

    public DateTime? LastSavedAtLocal => _observedRevision.LastSavedAtUtc?.ToLocalTime();

    /// <summary>
    /// The text has three states: checked out by this session (with the last check-in when known),
    /// locked by someone else, or free to check out.
    /// </summary>
    public string CheckoutStatusText
    {
        get
        {
            if (_plan == null || string.IsNullOrEmpty(_documentPath))
                return "";

            if (IsCheckedOutByMe)
            {
                var sb = new StringBuilder("Du har checkat ut filen för redigering.");
                if (!string.IsNullOrEmpty(LastSavedByDisplay))
                {
                    sb.Append("  Senast incheckad av ").Append(LastSavedByDisplay);
                    if (LastSavedAtLocal.HasValue)
                        sb.Append(' ').Append(LastSavedAtLocal.Value.ToString("yyyy-MM-dd HH:mm"));
                    sb.Append('.');
                }
                return sb.ToString();
            }

            if (_observedLock != null)
                return "Skrivskyddat. Utcheckad av " + _observedLock.HolderDisplay + ".";

            return "Skrivskyddat. Filen är ledig att checka ut.";
        }
    }

    public string CheckoutDisplayName
    {
        get => UserPreferences.Instance.EffectiveCheckoutDisplayName;
        // The stored value is trimmed, and empty is stored as null. The comparison is against the
        // raw stored preference, and preferences are saved at once.
        set
        {
            string trimmed = (value ?? "").Trim();
            string current = UserPreferences.Instance.CheckoutDisplayName ?? "";
            if (string.Equals(trimmed, current, StringComparison.Ordinal))
                return;
            UserPreferences.Instance.CheckoutDisplayName = string.IsNullOrEmpty(trimmed) ? null : trimmed;
            UserPreferences.Instance.Save();
            OnPropertyChanged(nameof(CheckoutDisplayName));
            OnPropertyChanged(nameof(CheckoutStatusText));
        }
    }

    /// <summary>
    /// A plan without a path may always be saved, as a save-as. A plan with a path needs a
    /// checkout.
    /// </summary>
    private bool CanSaveOrCheckIn()
    {
        if (_plan == null)
            return false;
        if (string.IsNullOrEmpty(_documentPath))
            return true;
        return IsCheckedOutByMe;
    }

    private bool CanCheckOut() => _plan != null && !string.IsNullOrEmpty(_documentPath) && !IsCheckedOutByMe;

    private bool CanCheckIn() => _plan != null && IsCheckedOutByMe;

    /// <summary>
    /// Acquires the lock. If someone else already holds it, the take-over dialog is offered, and a
    /// confirmed take-over forces the lock with the given reason. Checkout properties are raised at
    /// the end on every path.
    /// </summary>
    private void CheckOut()
    {
        if (_plan == null || string.IsNullOrEmpty(_documentPath))
            return;
        if (_myCheckout != null)
            return;

        var repo = new PlanRepository();
        try
        {
            var snapshot = repo.TryAcquireCheckout(_documentPath, UserPreferences.Instance.EffectiveCheckoutDisplayName);
            _myCheckout = snapshot;
            _observedLock = snapshot;
            try
            {
                _observedRevision = repo.ReadFileMeta(_documentPath).Revision;
            }
            catch
            {
            }
            StatusText = "Utcheckad för redigering.";
        }
        catch (CheckoutFailedAlreadyLockedException ex)
        {
            _observedLock = ex.Existing;
            // Properties are raised before the dialog opens, so the UI already shows the current
            // holder while the user decides.
            RaiseCheckoutPropertiesChanged();
            if (_dialogService.ShowTakeOverCheckoutDialog(ex.Existing) is TakeOverCheckoutConfirmed confirmed)
            {
                try
                {
                    var taken = repo.ForceTakeOverCheckout(
                        _documentPath,
                        UserPreferences.Instance.EffectiveCheckoutDisplayName,
                        confirmed.Reason);
                    _myCheckout = taken;
                    _observedLock = taken;
                    try
                    {
                        _observedRevision = repo.ReadFileMeta(_documentPath).Revision;
                    }
                    catch
                    {
                    }
                    StatusText = "Tvingade retur — utcheckad för redigering.";
                }
                catch (Exception takeOverEx)
                {
                    _dialogService.ShowError(takeOverEx.ToString(), "Utcheckning misslyckades");
                }
            }
        }
        catch (Exception ex)
        {
            _dialogService.ShowError(ex.ToString(), "Checka ut");
        }

        RaiseCheckoutPropertiesChanged();
    }

    private void CheckIn()
    {
        if (_plan == null || _myCheckout == null || string.IsNullOrEmpty(_documentPath))
            return;
        TrySaveWithCheckoutHandlingConflicts(releaseLockOnSave: true);
    }

    /// <summary>
    /// With no lock, checkout is attempted silently. A lock held under this user's display name
    /// (case-insensitive) is treated as left over and reclaimed. A lock held by anyone else leaves
    /// the document read-only.
    /// </summary>
    private void TryEstablishCheckoutForCurrentDocument()
    {
        if (_plan == null || string.IsNullOrEmpty(_documentPath))
            return;

        if (_observedLock == null)
        {
            TryAutoCheckOutAfterOpen();
            return;
        }

        if (string.Equals(_observedLock.HolderDisplay, UserPreferences.Instance.EffectiveCheckoutDisplayName, StringComparison.OrdinalIgnoreCase))
            TryReclaimOwnStaleLock();
    }

    /// <summary>
    /// A silent variant of CheckOut. An existing lock only records its holder, and every other
    /// failure leaves the document read-only without a message.
    /// </summary>
    private void TryAutoCheckOutAfterOpen()
    {
        if (_plan == null || string.IsNullOrEmpty(_documentPath))
            return;
        if (_myCheckout != null)
            return;

        var repo = new PlanRepository();
        try
        {
            var snapshot = repo.TryAcquireCheckout(_documentPath, UserPreferences.Instance.EffectiveCheckoutDisplayName);
            _myCheckout = snapshot;
            _observedLock = snapshot;
            try
            {
                _observedRevision = repo.ReadFileMeta(_documentPath).Revision;
            }
            catch
            {
            }
        }
        catch (CheckoutFailedAlreadyLockedException ex)
        {
            _observedLock = ex.Existing;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Forces the lock over with a fixed reason. Failure is swallowed and the document stays
    /// read-only.
    /// </summary>
    private void TryReclaimOwnStaleLock()
    {
        if (_plan == null || string.IsNullOrEmpty(_documentPath))
            return;
        if (_myCheckout != null)
            return;

        var repo = new PlanRepository();
        try
        {
            string displayName = UserPreferences.Instance.EffectiveCheckoutDisplayName;
            var snapshot = repo.ForceTakeOverCheckout(_documentPath, displayName, "Återtar kvarliggande utcheckning från tidigare session");
            _myCheckout = snapshot;
            _observedLock = snapshot;
            try
            {
                _observedRevision = repo.ReadFileMeta(_documentPath).Revision;
            }
            catch
            {
            }
            StatusText = "Återtog kvarliggande utcheckning från tidigare session.";
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true when the save succeeded or the user chose reload. Conflicts lead to the
    /// conflict dialog, and other errors are shown and return false.
    /// </summary>
    private bool TrySaveWithCheckoutHandlingConflicts(bool releaseLockOnSave = false)
    {
        if (_plan == null || _myCheckout == null || string.IsNullOrEmpty(_documentPath))
            return false;

        try
        {
            SaveToFileInternal(_documentPath, releaseLockOnSave);
            return true;
        }
        catch (SaveFailedRevisionConflictException ex)
        {
            return HandleConflictDialog(ex.Actual);
        }
        catch (SaveFailedLockMissingException ex)
        {
            // The file's real revision is re-read and falls back to the last observed one. The
            // checkout is dropped and the holder from the exception is recorded before the dialog
            // opens.
            var actual = _observedRevision;
            try
            {
                actual = new PlanRepository().ReadFileMeta(_documentPath).Revision;
            }
            catch
            {
            }
            _myCheckout = null;
            _observedLock = ex.Existing;
            RaiseCheckoutPropertiesChanged();
            return HandleConflictDialog(actual);
        }
        catch (Exception ex)
        {
            StatusText = "Sparfel: " + ex.Message;
            _dialogService.ShowError(ex.ToString(), "Fel vid sparning");
            return false;
        }
    }

    /// <summary>
    /// Reload reopens the document from its path and returns true, Save As delegates to SavePlanAs,
    /// and any other choice returns false.
    /// </summary>
    private bool HandleConflictDialog(RevisionInfo actual)
    {
        var result = _dialogService.ShowRevisionConflictDialog(actual);
        switch (result)
        {
            case RevisionConflictReload:
                if (_documentPath != null)
                {
                    _myCheckout = null;
                    LoadFromFile(_documentPath, false);
                    StatusText = "Filen omladdad — du är nu i skrivskyddat läge.";
                }
                return true;
            case RevisionConflictSaveAs:
                return SavePlanAs();
            default:
                return false;
        }
    }

    /// <summary>
    /// Errors from reading metadata are ignored, but checkout properties are always raised
    /// afterwards.
    /// </summary>
    public void RefreshFileMeta()
    {
        try
        {
            RefreshFileMetaInternal();
        }
        catch
        {
        }
        RaiseCheckoutPropertiesChanged();
    }

    /// <summary>
    /// A missing file leaves all state unchanged. The checkout is lost when the file shows no lock
    /// or a different token, and the message appears only on that transition.
    /// </summary>
    private void RefreshFileMetaInternal()
    {
        if (_plan == null || string.IsNullOrEmpty(_documentPath) || !File.Exists(_documentPath))
            return;

        bool wasCheckedOut = _myCheckout != null;
        var meta = new PlanRepository().ReadFileMeta(_documentPath);
        _observedLock = meta.Lock;
        _observedRevision = meta.Revision;

        if (_myCheckout != null)
        {
            if (meta.Lock == null || !string.Equals(meta.Lock.LockToken, _myCheckout.LockToken, StringComparison.Ordinal))
                _myCheckout = null;
        }

        if (wasCheckedOut && _myCheckout == null)
        {
            string? holder = meta.Lock?.HolderDisplay;
            string who = string.IsNullOrWhiteSpace(holder) ? "en annan användare" : holder;
            string message = "Filen togs över av " + who + ". Du är nu i skrivskyddat läge.\n\nAnvänd «Spara som ny fil» om du vill bevara dina lokala ändringar.";
            try
            {
                _dialogService.ShowInformation(message, "Utcheckning förlorad");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Every checkout-dependent property is raised in one place. The polling timer is updated and
    /// command states are requeried, so this must follow any change to the checkout fields.
    /// </summary>
    private void RaiseCheckoutPropertiesChanged()
    {
        OnPropertyChanged(nameof(IsCheckedOutByMe));
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(LockHolderDisplay));
        OnPropertyChanged(nameof(LastSavedByDisplay));
        OnPropertyChanged(nameof(LastSavedAtLocal));
        OnPropertyChanged(nameof(CheckoutStatusText));
        OnPropertyChanged(nameof(FormulaBarIsReadOnly));
        OnPropertyChanged(nameof(VagnBaseYearPickerEnabled));
        OnPropertyChanged(nameof(RemoteSaveAvailable));
        OnPropertyChanged(nameof(RemoteSaveNoticeText));
        OnPropertyChanged(nameof(RemoteSaveBannerVisible));
        UpdateFileMetaPollingTimer();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Detection errors count as not being on a sync root. Both dependent visibility properties are
    /// raised straight away.
    /// </summary>
    private void RefreshMsSyncRootFlag()
    {
        bool onSyncRoot;
        if (string.IsNullOrEmpty(_documentPath))
        {
            onSyncRoot = false;
        }
        else
        {
            try
            {
                onSyncRoot = _syncRootDetector.Detect(_documentPath) is not null;
            }
            catch
            {
                onSyncRoot = false;
            }
        }

        _documentPathOnMsSyncRoot = onSyncRoot;
        OnPropertyChanged(nameof(ShowFileSharingUi));
        OnPropertyChanged(nameof(RemoteSaveBannerVisible));
    }

    /// <summary>
    /// Example: loaded 5, observed 7, dismissed 0 gives true. After a dismissal, dismissed is 7, so
    /// it stays false until revision 8 appears.
    /// </summary>
    public bool RemoteSaveAvailable
    {
        get
        {
            if (_plan == null || string.IsNullOrEmpty(_documentPath))
                return false;
            long observed = _observedRevision.Revision;
            if (observed <= _loadedRevision)
                return false;
            if (observed <= _dismissedRemoteSaveRevision)
                return false;
            return true;
        }
    }

    /// <summary>
    /// The local save time, as HH:mm, is included only when the metadata carries a timestamp.
    /// </summary>
    public string RemoteSaveNoticeText
    {
        get
        {
            if (!RemoteSaveAvailable)
                return "";

            string who = string.IsNullOrWhiteSpace(_observedRevision.LastSavedByDisplay)
                ? "Någon annan"
                : _observedRevision.LastSavedByDisplay;
            string? when = _observedRevision.LastSavedAtUtc?.ToLocalTime().ToString("HH:mm");
            if (!string.IsNullOrEmpty(when))
                return who + " har sparat nya ändringar kl " + when + ". Ladda om?";
            return who + " har sparat nya ändringar. Ladda om?";
        }
    }

    public void DismissRemoteSaveNotice()
    {
        // Only revisions up to the one observed now are suppressed, so a later remote save brings
        // the banner back.
        _dismissedRemoteSaveRevision = _observedRevision.Revision;
        OnPropertyChanged(nameof(RemoteSaveAvailable));
        OnPropertyChanged(nameof(RemoteSaveNoticeText));
        OnPropertyChanged(nameof(RemoteSaveBannerVisible));
        CommandManager.InvalidateRequerySuggested();
    }
}
