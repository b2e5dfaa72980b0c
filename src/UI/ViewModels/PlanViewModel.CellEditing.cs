/*
 * Commits grid cell edits, keeps a one-step cell undo, edits cell comments, manages KvmTemplate
 * entries and runs the recalculation that follows each change. A committed value is normalized,
 * resolved and stored on the row, and then AfterCellCommitRecalcDecision picks a path. When
 * _beraknaVidVarjeForandring is true it runs a full Recalculate; otherwise it marks the model
 * dirty, auto-saves and runs a local recalculation of the edited sheet. In the second mode
 * _pendingManualUserFormulaCell remembers the last edited cell until a local recalculation that
 * covers its sheet, or a full recalculation, clears it. _isRecalculating blocks re-entry across
 * every recalculation path, and RunFormulaEngineOrGoalSeek chooses between a cancellable financing
 * goal seek and a plain engine run with a delayed progress overlay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Formatting;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    /// <summary>Commits an edited cell value and then recalculates or auto-saves.</summary>
    public void CommitCellEdit(RowViewModel row, int year, string value, bool deferRecalculate = false)
    {
        // When the plan cannot be edited, nothing is stored, no undo entry is recorded and no
        // recalculation starts.
        if (!EnsureCanEditPlan())
            return;

        // The row decides per year and value whether percent and decimal input is normalized
        // before it is stored.
        if (row.UsesFlexibleDecimalParsingForCommit(year, value))
            value = SwedishCellNumberFormat.NormalizePercentDecimalInputForCommit(value);

        // On egen rapport input rows the user types a formula with display names; it is converted
        // to its storage form with a name registry rebuilt from the model and plan on each commit.
        if (row.IsEgenRapportInputRow && _plan != null)
        {
            var rep = GetOrCreateEgenRapportConfig(row.SheetId);
            var names = NameRegistry.Build(_model, _plan);
            value = EgenRapportFormulaResolver.ResolveDisplayFormulaToStorage(value, rep, names);
        }

        // The previous input is captured before TrySetInput overwrites it; a missing input counts
        // as an empty string, so an undo restores "".
        var prevRaw = row.GetRawInput(year) ?? "";
        // If the row rejects the input, the method stops here: no undo entry, no formula bar sync
        // and no recalculation.
        if (!row.TrySetInput(year, value))
            return;

        // The undo entry is replaced only when the text changed (ordinal comparison), so
        // committing the same value keeps the earlier entry.
        if (!string.Equals(prevRaw, value, StringComparison.Ordinal))
            RecordLastCellUndo(row.SheetId, row.RowId, year, prevRaw);

        // Manual mode only: remembers this cell so a later local recalculation can tell whether a
        // full sweep is still owed. Only the most recent cell is kept.
        if (!_beraknaVidVarjeForandring)
            _pendingManualUserFormulaCell = (row.SheetId, row.RowId, year);

        // The formula bar is refreshed before any recalculation, so it already shows the committed
        // input.
        SyncFormulaBarFromCommittedCell(row, year);

        if (deferRecalculate)
        {
            // Posts the decision to the current thread's dispatcher at Input priority, so the
            // commit returns first and recalculation runs on a later dispatcher pass with the
            // captured row.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Input,
                new Action(() => AfterCellCommitRecalcDecision(row)));
            return;
        }

        AfterCellCommitRecalcDecision(row);
    }

    /// <summary>En ändring åt gången.</summary>
    public bool CanUndoLastCellEdit => _lastCellUndo != null && HasPlan && !IsReadOnly;

    /// <summary>
    /// Undo works by committing the stored previous text again through CommitCellEdit. That commit
    /// records the undone text as the new undo entry, so a second undo reapplies the edit.
    /// </summary>
    public bool UndoLastCellEdit()
    {
        if (!CanUndoLastCellEdit || _plan == null)
            return false;
        var (sheetId, rowId, year, previousRaw) = _lastCellUndo!.Value;
        // The row may not be loaded in any pane; resolving it can switch the selected sheet.
        if (!TryResolveRowForCellUndo(sheetId, rowId, out var row) || row == null)
            return false;
        CommitCellEdit(row, year, previousRaw);
        return true;
    }

    private void RecordLastCellUndo(string sheetId, string rowId, int year, string previousRaw)
    {
        _lastCellUndo = (sheetId, rowId, year, previousRaw);
        OnPropertyChanged(nameof(CanUndoLastCellEdit));
    }

    private void ClearLastCellUndo()
    {
        if (_lastCellUndo == null)
            return;
        _lastCellUndo = null;
        OnPropertyChanged(nameof(CanUndoLastCellEdit));
    }

    /// <summary>
    /// Looks for the row in every open pane first. If it is not there, it selects the sheet so its
    /// rows load and then searches Rows. Returns false when the sheet id or its type is unknown, or
    /// when the row is still missing.
    /// </summary>
    private bool TryResolveRowForCellUndo(string sheetId, string rowId, out RowViewModel? row)
    {
        row = null;
        if (_plan == null)
            return false;

        foreach (var pane in _panes)
        {
            var rv = pane.Rows.FirstOrDefault(r =>
                string.Equals(r.SheetId, sheetId, StringComparison.Ordinal)
                && string.Equals(r.RowId, rowId, StringComparison.Ordinal));
            if (rv != null)
            {
                row = rv;
                return true;
            }
        }

        var inst = _plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.Id, sheetId, StringComparison.Ordinal));
        if (inst == null)
            return false;

        if (!_model.SheetTypes.TryGetValue(inst.SheetTypeId, out var type))
            return false;

        // Selecting the sheet changes what the user sees; it is needed because Rows holds only the
        // loaded rows of the selected sheet.
        SelectSheet(new SheetViewModel(inst, type));
        row = Rows.FirstOrDefault(r =>
            string.Equals(r.SheetId, sheetId, StringComparison.Ordinal)
            && string.Equals(r.RowId, rowId, StringComparison.Ordinal));
        return row != null;
    }

    /// <summary>
    /// Requires an editable cell. Null, empty or whitespace text removes the comment; any other
    /// text is stored trimmed. Marks the model dirty and auto-saves, but starts no recalculation.
    /// </summary>
    public bool TrySetCellComment(RowViewModel row, int year, string? text)
    {
        if (!EnsureCanEditPlan())
            return false;
        if (_plan == null)
            return false;
        if (!row.IsCellEditable(year))
            return false;

        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            _plan.CellComments.Remove(row.SheetId, row.RowId, year);
        else
            _plan.CellComments.Set(row.SheetId, row.RowId, year, trimmed);

        row.NotifyCommentChanged();
        SetModelDirty(true);
        TryAutoSave();
        return true;
    }

    /// <summary>
    /// Unlike setting a comment, this path does not check IsCellEditable. When no comment existed,
    /// Remove returns false and nothing is marked dirty or saved.
    /// </summary>
    public bool TryRemoveCellComment(RowViewModel row, int year)
    {
        if (!EnsureCanEditPlan())
            return false;
        if (_plan == null)
            return false;
        if (!_plan.CellComments.Remove(row.SheetId, row.RowId, year))
            return false;
        row.NotifyCommentChanged();
        SetModelDirty(true);
        TryAutoSave();
        return true;
    }

    private void AfterCellCommitRecalcDecision(RowViewModel row)
    {
        // The guard is checked again because a deferred call may arrive after the plan is gone or
        // while a recalculation runs. In that case the stored edit stays in place, but nothing is
        // saved or recalculated here.
        if (_plan == null || _isRecalculating)
            return;

        if (!_beraknaVidVarjeForandring)
        {
            SetModelDirty(true);
            TryAutoSave();
            // Finds the edited row's sheet by id; if it is not found, null is passed and the pane
            // rows are only refreshed, with no calculation.
            var visibleSheet = _plan!.Sheets.FirstOrDefault(s =>
                string.Equals(s.Id, row.SheetId, StringComparison.Ordinal));
            RefreshLocalRecalcForVisibleSheet(visibleSheet);
            return;
        }

        RecalculateAfterCellEdit();
    }

    /// <summary>
    /// Returns true only when the local engine actually ran. In automatic mode it does nothing,
    /// because full recalculation handles every edit.
    /// </summary>
    private bool RefreshLocalRecalcForVisibleSheet(SheetInstance? sheet, bool recalculateAggregateSources = true)
    {
        if (_plan == null || _beraknaVidVarjeForandring)
            return false;
        if (sheet == null)
        {
            RefreshAllPaneRows();
            return false;
        }

        // Summa AO tree sheets are laid out with the "summa_ao" type instead of their own
        // SheetTypeId.
        var layoutTypeId = SheetNavigatorVisibility.IsSummaAoTreeRow(sheet) ? "summa_ao" : sheet.SheetTypeId;
        if (!_model.SheetTypes.TryGetValue(layoutTypeId, out var type))
        {
            RefreshAllPaneRows();
            return false;
        }

        // The pending cell is read before the engine call so the coverage check below sees the
        // cell that existed when the local run started.
        var preCell = _pendingManualUserFormulaCell;
        try
        {
            _engine.RecalculateVisibleSheetLocal(_plan, sheet, recalculateAggregateSources);
        }
        catch (Exception ex)
        {
            // On an engine error the message goes to the status bar; the pending cell is kept and
            // the rows are not refreshed.
            StatusText = "Beräkningsfel: " + ex.Message;
            return false;
        }

        // The pending cell is cleared only when this local run is known to include its sheet;
        // otherwise a full recalculation is still needed.
        if (preCell is { } pc && LocalRecalcCoversSheet(sheet, layoutTypeId, pc.SheetId))
            _pendingManualUserFormulaCell = null;

        RefreshAllPaneRows();
        PlanResultsRecalculated?.Invoke();
        return true;
    }

    /// <summary>Lokal beräkning uppdaterar ark <paramref name="refreshedSheet"/>; kräver full sweep om förändringen hör till ett annat ark.</summary>
    private bool LocalRecalcCoversSheet(
        SheetInstance refreshedSheet,
        string layoutTypeId,
        string targetSheetId)
    {
        if (_plan == null)
            return false;

        // The same sheet is always covered.
        if (string.Equals(refreshedSheet.Id, targetSheetId, StringComparison.Ordinal))
            return true;

        if (!_model.SheetTypes.TryGetValue(layoutTypeId, out var refreshedType))
            return false;

        // For a report-category layout other than nyckeltal (case-insensitive), any pending cell
        // on another non-nyckeltal report sheet counts as covered. Example: refreshing one report
        // sheet covers a pending edit on a second report sheet, but not one on a nyckeltal sheet.
        if (refreshedType.Category == "report"
            && !string.Equals(layoutTypeId, "nyckeltal", StringComparison.OrdinalIgnoreCase))
        {
            var target = _plan.Sheets.FirstOrDefault(s =>
                string.Equals(s.Id, targetSheetId, StringComparison.Ordinal));
            if (target == null)
                return false;
            if (!_model.SheetTypes.TryGetValue(target.SheetTypeId, out var targetType))
                return false;
            return targetType.Category == "report"
                && !string.Equals(target.SheetTypeId, "nyckeltal", StringComparison.OrdinalIgnoreCase);
        }

        var sources = refreshedType.AggregatesFrom;
        // A layout with no AggregatesFrom list, or an empty one, covers only its own sheet.
        if (sources is not { Count: > 0 } || sources.Count == 0)
            return false;

        // Only the first aggregation source type is checked: the target is covered when it is one
        // of the plan's aggregable sheets of that type. Any further sources are ignored.
        var firstSource = sources[0];
        return _plan.AggregableSheetsOfType(firstSource).Any(s =>
            string.Equals(s.Id, targetSheetId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Text för cellredigering; på egna rapportrader visas formeln med läsbara namn.
    /// </summary>
    internal string GetCellEditText(RowViewModel row, int year)
    {
        // Reverse of the commit-time resolution: stored egen rapport formulas are shown with
        // readable names, and every other row returns its raw input unchanged.
        var raw = row.GetRawInput(year) ?? "";
        if (!row.IsEgenRapportInputRow || _plan == null || _model == null)
            return raw;
        var names = NameRegistry.Build(_model, _plan);
        return EgenRapportFormulaResolver.PrettifyFormulaForDisplay(raw, names);
    }

    private void SyncFormulaBarFromCommittedCell(RowViewModel row, int year)
    {
        // The bar is synced only when its context is this same row (matched by sheet id and row
        // id) and this same year.
        if (_formulaContextRow == null || _formulaContextYear != year)
            return;
        if (!string.Equals(_formulaContextRow.RowId, row.RowId, StringComparison.Ordinal))
            return;
        if (!string.Equals(_formulaContextRow.SheetId, row.SheetId, StringComparison.Ordinal))
            return;

        RefreshFormulaBarFromCell(year);
    }

    private void RefreshFormulaBarFromCell(int year)
    {
        if (_formulaContextRow == null)
            return;
        // Sets both the bar text and its synced copy to the same value through the fields,
        // skipping the FormulaBarText setter, and then raises the change notification by hand.
        var t = BuildFormulaBarText(_formulaContextRow, year);
        _formulaBarText = t;
        _formulaBarSyncedText = t;
        OnPropertyChanged(nameof(FormulaBarText));
    }

    /// <summary>
    /// Ties in SortOrder are broken by Id (ordinal), so the order stays stable. Each read builds a
    /// new list; without a plan the list is empty.
    /// </summary>
    public IReadOnlyList<KvmTemplate> KvmTemplateSorted =>
        _plan?.KvmTemplates.Templates
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.Id, StringComparer.Ordinal)
            .ToList()
        ?? new List<KvmTemplate>();

    public KvmTemplate? AddKvmTemplate(string label)
    {
        if (_plan == null || string.IsNullOrWhiteSpace(label)) return null;
        if (!EnsureCanEditPlan()) return null;
        // A new template is placed after the highest SortOrder, or at 1 when there are none.
        // Example: orders 1 and 3 give 4. Unlike most edits here, this one reloads sheet rows but
        // does not auto-save.
        var maxOrder = _plan.KvmTemplates.Templates.Count > 0
            ? _plan.KvmTemplates.Templates.Max(t => t.SortOrder)
            : 0;
        var t = new KvmTemplate
        {
            Id = Guid.NewGuid().ToString(),
            Label = label.Trim(),
            SortOrder = maxOrder + 1,
        };
        _plan.KvmTemplates.Templates.Add(t);
        SetModelDirty(true);
        LoadSheetRows();
        return t;
    }

    public bool TryRemoveKvmTemplate(string templateId)
    {
        if (_plan == null) return false;
        if (!EnsureCanEditPlan()) return false;
        // A template linked to a section cannot be removed. An unknown id still returns true and
        // marks the model dirty.
        if (_plan.KvmTemplates.IsTemplateLinked(templateId)) return false;
        _plan.KvmTemplates.Templates.RemoveAll(t => t.Id == templateId);
        SetModelDirty(true);
        LoadSheetRows();
        return true;
    }

    public void RenameKvmTemplate(string templateId, string newLabel)
    {
        if (_plan == null || string.IsNullOrWhiteSpace(newLabel)) return;
        if (!EnsureCanEditPlan()) return;
        // An unknown id is ignored silently. A rename reloads nothing and does not auto-save.
        var t = _plan.KvmTemplates.FindTemplate(templateId);
        if (t == null) return;
        t.Label = newLabel.Trim();
        SetModelDirty(true);
    }

    public void CommitKvmTemplateCellEdit(RowViewModel row, string templateId, string? value)
    {
        if (_plan == null) return;
        if (!EnsureCanEditPlan()) return;
        var templ = _plan.KvmTemplates.FindTemplate(templateId);
        if (templ == null) return;

        if (string.IsNullOrWhiteSpace(value))
            templ.Values.Remove(row.RowId);
        else
        {
            // Values are parsed as typed numbers in the main grid (sv-SE first). Unparseable text
            // returns before anything is marked dirty or saved.
            if (SwedishCellNumberFormat.TryParseDoubleLoose(value, out var d))
                templ.Values[row.RowId] = d;
            else
                return;
        }
        // Only reached after a clear or a successful parse.
        SetModelDirty(true);
        TryAutoSave();
        row.NotifyKvmTemplateChanged();

        // Recalculation follows only when the template is linked and automatic mode is on; it is
        // deferred through the dispatcher. In manual mode no local refresh runs.
        if (_plan.KvmTemplates.IsTemplateLinked(templateId) && _beraknaVidVarjeForandring)
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Input,
                new Action(RecalculateAfterCellEdit));
    }

    /// <summary>
    /// Chooses the year that holds section values: the sheet's StartYear when the section is
    /// StartYearSensitive, otherwise the plan's FirstYear. Example: StartYear 2027 and FirstYear
    /// 2025 give 2027 only for a sensitive section. Returns 0 without a plan.
    /// </summary>
    private int GetBaseYearForSheetSection(string sheetId, string sectionHeading)
    {
        if (_plan == null) return 0;
        var sheet = _plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.Ordinal));
        if (sheet == null || sheet.StartYear == null) return _plan.Settings.FirstYear;
        if (!_model.SheetTypes.TryGetValue(sheet.SheetTypeId, out var type) || type.Sections == null)
            return _plan.Settings.FirstYear;
        var sec = type.Sections.FirstOrDefault(s => string.Equals(s.Heading, sectionHeading, StringComparison.Ordinal));
        return sec != null && sec.StartYearSensitive ? sheet.StartYear.Value : _plan.Settings.FirstYear;
    }

    private IReadOnlyList<string> GetDualFaceRowIdsForSection(string sectionHeading)
    {
        // Only the "vagn" sheet type is consulted, whatever sheet is passed. The first section
        // whose heading matches supplies its input_formula rows marked SubsequentInput.
        if (!_model.SheetTypes.TryGetValue("vagn", out var type) || type.Sections == null)
            return Array.Empty<string>();
        foreach (var sec in type.Sections)
        {
            if (string.Equals(sec.Heading, sectionHeading, StringComparison.Ordinal))
            {
                return sec.Rows
                    .Where(r => r.Type == "input_formula" && r.SubsequentInput)
                    .Select(r => r.Id)
                    .ToList();
            }
        }
        return Array.Empty<string>();
    }

    public KvmTemplate? SaveSectionAsKvmTemplate(string sheetId, string sectionHeading, string label)
    {
        if (_plan == null || string.IsNullOrWhiteSpace(label)) return null;
        if (!EnsureCanEditPlan()) return null;
        var rowIds = GetDualFaceRowIdsForSection(sectionHeading);
        // AddKvmTemplate checks editability again, marks the model dirty and reloads rows before
        // the values are filled in.
        var templ = AddKvmTemplate(label);
        if (templ == null) return null;
        var baseYear = GetBaseYearForSheetSection(sheetId, sectionHeading);
        foreach (var rowId in rowIds)
        {
            var s = _plan.Cells.Get(sheetId, rowId, baseYear);
            // Cells hold invariant-culture text. Empty or unparseable cells are left out of the
            // template rather than stored as zero.
            if (!string.IsNullOrEmpty(s) && double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d))
                templ.Values[rowId] = d;
        }
        SetModelDirty(true);
        TryAutoSave();
        return templ;
    }

    public void CopySectionFromKvmTemplate(string sheetId, string sectionHeading, string templateId)
    {
        if (_plan == null) return;
        if (!EnsureCanEditPlan()) return;
        var templ = _plan.KvmTemplates.FindTemplate(templateId);
        if (templ == null) return;
        var rowIds = GetDualFaceRowIdsForSection(sectionHeading);
        var baseYear = GetBaseYearForSheetSection(sheetId, sectionHeading);
        // Writes straight into plan cells, bypassing CommitCellEdit, so no undo entry is recorded
        // and the row does no input validation. Rows missing from the template keep their current
        // values.
        foreach (var rowId in rowIds)
        {
            if (templ.Values.TryGetValue(rowId, out var d))
                _plan.Cells.Set(sheetId, rowId, baseYear, d.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        SetModelDirty(true);
        // In manual mode the local refresh targets the active pane's selected sheet, which need
        // not be sheetId.
        if (_beraknaVidVarjeForandring)
            RecalculateAfterCellEdit();
        else
            RefreshLocalRecalcForVisibleSheet(ActivePane.SelectedSheet?.Sheet);
        // Saving follows recalculation so the saved plan includes the recalculated results.
        TryAutoSave();
    }

    public void LinkSectionToKvmTemplate(string sheetId, string sectionHeading, string templateId)
    {
        if (_plan == null) return;
        if (!EnsureCanEditPlan()) return;
        _plan.KvmTemplates.LinkSection(sheetId, sectionHeading, templateId);
        SetModelDirty(true);
        if (_beraknaVidVarjeForandring)
            RecalculateAfterCellEdit();
        else
            RefreshLocalRecalcForVisibleSheet(ActivePane.SelectedSheet?.Sheet);
        TryAutoSave();
    }

    public void UnlinkSectionFromKvmTemplate(string sheetId, string sectionHeading)
    {
        if (_plan == null) return;
        if (!EnsureCanEditPlan()) return;
        _plan.KvmTemplates.UnlinkSection(sheetId, sectionHeading);
        SetModelDirty(true);
        if (_beraknaVidVarjeForandring)
            RecalculateAfterCellEdit();
        else
            RefreshLocalRecalcForVisibleSheet(ActivePane.SelectedSheet?.Sheet);
        TryAutoSave();
    }

    public bool IsSectionLinked(string sheetId, string sectionHeading)
    {
        // False when there is no plan.
        return _plan?.KvmTemplates.IsSectionLinked(sheetId, sectionHeading) == true;
    }

    public string? GetLinkedTemplateName(string sheetId, string sectionHeading)
    {
        if (_plan == null) return null;
        var tid = _plan.KvmTemplates.GetBoundTemplateId(sheetId, sectionHeading);
        // Null when the section is unbound or its template no longer exists.
        return tid == null ? null : _plan.KvmTemplates.FindTemplate(tid)?.Label;
    }

    private void RecalculateAfterCellEdit()
    {
        if (_isRecalculating)
            return;
        try
        {
            // Recalculate returns true only when the goal seek was cancelled, and the restored
            // plan is then not auto-saved here. Exceptions end up in the status bar instead of
            // propagating.
            if (Recalculate())
                return;
            TryAutoSave();
        }
        catch (Exception ex)
        {
            StatusText = "Beräkningsfel: " + ex.Message;
        }
    }

    /// <summary>
    /// Counts only runs of EngineRecalculateWithBusyCursor; calls to Recalculate are not counted.
    /// </summary>
    internal int EngineRecalculateInvocationCountForTests => _engineRecalculateInvocationCountForTests;

    internal void ResetEngineRecalculateInvocationCountForTests() => _engineRecalculateInvocationCountForTests = 0;

    /// <summary>
    /// Runs the engine behind the re-entry guard without refreshing rows or changing the dirty
    /// flag. The guard is reset in finally, so an exception cannot leave it set.
    /// </summary>
    private void EngineRecalculateWithBusyCursor()
    {
        if (_plan == null || _isRecalculating)
            return;

        _engineRecalculateInvocationCountForTests++;

        _isRecalculating = true;
        try
        {
            RunWithBusyCursor(() =>
            {
                StatusText = "Beräknar…";
                RunFormulaEngineOrGoalSeek();
            });
        }
        finally
        {
            _isRecalculating = false;
            ReactivateMainWindowIfNeeded();
        }
    }

    /// <summary>Kör formelmotorn eller målsökningen; returnerar sant om målsökningen avbröts.</summary>
    private bool RunFormulaEngineOrGoalSeek()
    {
        if (_plan == null)
            return false;
        // Financing inputs are written into the plan first so the engine and the goal seek read
        // current values.
        PersistFinansieringToPlan();
        // The goal seek runs only when BLAuto is on and UbLikvidaMedelTkr has a value; otherwise
        // the plain engine path runs.
        if (_plan.Settings.BLAuto && _plan.Settings.UbLikvidaMedelTkr is not null)
        {
            // Snapshot of the state before the goal seek; applying it on cancellation returns the
            // plan to its pre-run values.
            var preGoal = ScenarioManager.CaptureSnapshot(_plan, "__goal_seek_pre__", isCurrentState: true);
            // The token source lives in a field for the duration of the run and is disposed and
            // set to null in finally.
            _goalSeekCts = new CancellationTokenSource();
            try
            {
                ShowGoalSeekCancelButton = true;
                IsCalculationProgressOverlay = true;
                GoalSeekCheckpoint();
                var outcome = LiquidFinancingGoalSeeker.Run(
                    _plan,
                    _engine,
                    _goalSeekCts.Token,
                    year => ReportRecalculationProgress($"Beräknar finansiering {year}"),
                    (year, pass) =>
                    {
                        // Progress labels name the year and whether the pass runs after the goal
                        // seek or before it.
                        var label = pass == FullRecalculatePassKind.AfterGoalSeek
                            ? $"Slutför {year}"
                            : $"Förbereder {year}";
                        ReportRecalculationProgress(label);
                    });
                if (outcome == GoalSeekRunOutcome.Cancelled)
                {
                    ScenarioManager.ApplyScenario(_plan, preGoal);
                    _pendingManualUserFormulaCell = null;
                    _statusBarProgressRight = null;
                    OnPropertyChanged(nameof(StatusBarRightText));
                    return true;
                }

                // After a completed run, the awaiting-first-recalculation flag is cleared when
                // automatic financing is on.
                if (_automatiskFinansiering)
                    SetFinansieringAwaitingFirstRecalcAfterEnable(false);
            }
            finally
            {
                ShowGoalSeekCancelButton = false;
                IsCalculationProgressOverlay = false;
                _goalSeekCts.Dispose();
                _goalSeekCts = null;
            }
        }
        else
        {
            // The overlay delay defaults to 900 ms when the preference is unset; zero or less
            // shows the overlay before the engine starts.
            var delayMs = UserPreferences.Instance.DelayCalculationProgressOverlayMs ?? 900;
            try
            {
                if (delayMs <= 0)
                {
                    IsCalculationProgressOverlay = true;
                    FlushWpfDispatcherForUiRefresh(DispatcherPriority.Background);
                    _engine.Recalculate(
                        _plan,
                        year => ReportRecalculationProgress($"Beräknar modellen … {year}"));
                }
                else
                {
                    var sw = Stopwatch.StartNew();
                    var overlayShown = false;
                    // The overlay appears on the first year callback after the delay has passed,
                    // so a quick run never shows it. Example: with 900 ms and years reported at
                    // 300, 700 and 1000 ms, it appears on the third.
                    _engine.Recalculate(_plan, year =>
                    {
                        if (!overlayShown && sw.ElapsedMilliseconds >= delayMs)
                        {
                            overlayShown = true;
                            IsCalculationProgressOverlay = true;
                            FlushWpfDispatcherForUiRefresh(DispatcherPriority.Background);
                        }

                        ReportRecalculationProgress($"Beräknar modellen … {year}");
                    });
                }
            }
            finally
            {
                // The overlay is always hidden, even when the engine throws; the exception still
                // propagates to the caller.
                IsCalculationProgressOverlay = false;
            }

            if (_automatiskFinansiering)
                SetFinansieringAwaitingFirstRecalcAfterEnable(false);
        }

        // A successful run of either path settles any pending manual cell and clears the
        // right-hand status progress.
        _pendingManualUserFormulaCell = null;
        _statusBarProgressRight = null;
        OnPropertyChanged(nameof(StatusBarRightText));
        return false;
    }

    /// <summary>
    /// Sends an empty action synchronously at Render priority so queued work at that priority or
    /// higher is processed first. It does nothing off the UI thread, and it ignores
    /// InvalidOperationException.
    /// </summary>
    private static void FlushUiForStatusFeedback()
    {
        var d = Application.Current?.Dispatcher;
        if (d == null || !d.CheckAccess())
            return;
        try
        {
            d.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static void RunWithBusyCursor(Action work)
        => UiBusyCursor.Run(work);

    /// <summary>
    /// Returns true only when the goal seek was cancelled. The auto-save decision uses the dirty
    /// state and mode read before the run: it saves afterwards only when the model was dirty in
    /// manual mode.
    /// </summary>
    private bool Recalculate()
    {
        if (_plan == null || _isRecalculating)
            return false;

        _isRecalculating = true;
        var alreadyPersistedModel = _isModelDirty && !_beraknaVidVarjeForandring;
        var goalSeekCancelled = false;
        try
        {
            RunWithBusyCursor(() =>
            {
                StatusText = "Beräknar…";
                goalSeekCancelled = RunFormulaEngineOrGoalSeek();
                // Rows are refreshed even after a cancellation, so the grid shows the restored
                // values.
                RefreshAllPaneRows();
                PlanResultsRecalculated?.Invoke();

                if (goalSeekCancelled)
                {
                    NotifyActiveScenarioDisplayChanged();
                    StatusText = "Målsökning avbruten";
                    return;
                }

                // The dirty flag is cleared only after a run that was not cancelled.
                SetModelDirty(false);
                NotifyActiveScenarioDisplayChanged();
                StatusText = "Klar — " + FileName;
            });
        }
        finally
        {
            // The guard is reset in finally, so an exception from the engine cannot block later
            // recalculations.
            _isRecalculating = false;
            ReactivateMainWindowIfNeeded();
        }

        if (goalSeekCancelled)
            return true;

        if (alreadyPersistedModel)
            TryAutoSave();

        return false;
    }
}
