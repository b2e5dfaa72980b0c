/*
 * Manages the plan view model's per-sheet user block regions, a right and a bottom area of free
 * cells stored on the sheet, together with row input-mode toggles, spacer rows and small lookup
 * helpers used while building grid rows. Cell edits come back from grid view models through commit
 * callbacks, change the region's cell list on the sheet, then mark the model dirty, try an
 * autosave, and either recalculate fully or refresh the visible sheet locally, depending on
 * _beraknaVidVarjeForandring. Structural edits such as adding or removing rows, columns, whole
 * regions or formatting rebuild the grid view models on every pane showing that sheet, so the
 * views read fresh region state. Most mutating entry points call EnsureCanEditPlan first and
 * return without any change when it refuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Diagnostics;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    /// <summary>
    /// Builds a blank row whose id comes from the incrementing _spacerSeq, so successive spacers
    /// get distinct ids such as "__spacer_0" and then "__spacer_1". It dereferences _plan, so a
    /// plan must be loaded before it is called.
    /// </summary>
    private RowViewModel CreateSpacerRow(
        string sheetId,
        int[] years,
        string? sheetTypeId,
        NameRegistry names,
        IReadOnlyDictionary<string, string>? rateCurveTypeLabels = null)
    {
        var r = new RowDefinition
        {
            Id = "__spacer_" + _spacerSeq++,
            Type = "spacer",
            Label = "",
        };
        // The three lambdas let the row read the current recalc flag, dirty flag and pending
        // manual cell each time it needs them, rather than values captured when the spacer was
        // made.
        return new RowViewModel(
            sheetId,
            r,
            _plan!,
            names,
            years,
            ShowPreYearColumn,
            null,
            false,
            sheetTypeId,
            _plan.Settings.FirstYear,
            rateCurveTypeLabels,
            null,
            null,
            null,
            false,
            false,
            () => _beraknaVidVarjeForandring,
            () => _isModelDirty,
            () => _pendingManualUserFormulaCell,
            GoldenMismatchCell,
            GoldenMismatchValues,
            null
        );
    }

    /// <summary>Adds a spacer row after the row just added when the layout asks for a blank row after it.</summary>
    private void ApplyBlankRowsAfter(GridPaneViewModel pane, bool blankAfter)
    {
        // Nothing is added when no blank row is wanted or the pane has no selected sheet; the
        // spacer takes its sheet id and type from that selected sheet.
        if (!blankAfter || pane.SelectedSheet is not { } current) return;
        // A new NameRegistry and years array are built for each spacer, and no rate curve labels
        // are passed, so the optional parameter stays null.
        pane.Rows.Add(CreateSpacerRow(current.Sheet.Id, _plan!.Settings.Years.ToArray(), current.SheetTypeId, NameRegistry.Build(_model, _plan)));
    }

    /// <summary>
    /// Maps each rate curve type id to its label, falling back to the id when the label is blank,
    /// with ordinal keys. It returns null when there are no types, and ids must be unique because
    /// ToDictionary throws on a duplicate key.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? BuildRateCurveTypeLabelMap(CoreModel model)
    {
        if (model.RateCurveTypes.Count == 0) return null;
        return model.RateCurveTypes.ToDictionary(
            t => t.Id,
            t => string.IsNullOrWhiteSpace(t.Label) ? t.Id : t.Label,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// A row in a start-year-sensitive section on a sheet that has a StartYear takes that year as
    /// its input base year; every other row uses the plan's first year.
    /// </summary>
    private static int GetInputBaseYear(
        PlanState plan,
        SheetInstance sheet,
        SheetTypeDefinition typeDef,
        RowDefinition row)
    {
        if (RowIsStartYearSensitive(typeDef, row) && sheet.StartYear != null)
            return sheet.StartYear.Value;
        return plan.Settings.FirstYear;
    }

    /// <summary>
    /// The first section whose rows contain this row id decides the answer, so if the id appears in
    /// several sections only the earliest one counts. No sections, or no match, gives false.
    /// </summary>
    private static bool RowIsStartYearSensitive(
        SheetTypeDefinition typeDef,
        RowDefinition row)
    {
        if (typeDef.Sections == null) return false;
        foreach (var sec in typeDef.Sections)
        {
            if (sec.Rows.Any(r => r.Id == row.Id))
                return sec.StartYearSensitive;
        }
        return false;
   }

    /// <summary>
    /// Keeps only letters and digits, lowercased: "Net Income 2" becomes "netincome2". A heading
    /// with none of them, such as "--", gives "h", and different headings can produce the same
    /// slug.
    /// </summary>
    private static string SlugHeadingId(string heading)
    {
        var slug = string.Concat(heading.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant));
        return slug.Length > 0 ? slug : "h";
    }

    /// <summary>
    /// Flips the mode of every row in a dual-face section. Rows come from rowsSource when it is
    /// given, otherwise from Rows, and a row counts when its section id matches ordinally and it is
    /// either dual-face or shows the pen on the section heading.
    /// </summary>
    public void ToggleDualFaceModesForSection(string sectionId, IEnumerable<RowViewModel>? rowsSource = null)
    {
        if (string.IsNullOrEmpty(sectionId)) return;
        if (!EnsureCanEditPlan()) return;

        var members = rowsSource?.Where(r =>
                string.Equals(r.DualFaceSectionId, sectionId, StringComparison.Ordinal)
                && (r.IsDualFace || r.ShowVagnDualFacePenOnSectionHeading))
            .ToList()
            ?? Rows.Where(r =>
                string.Equals(r.DualFaceSectionId, sectionId, StringComparison.Ordinal)
                && (r.IsDualFace || r.ShowVagnDualFacePenOnSectionHeading))
            .ToList();

        DebugAgentLog.Write("H3", "PlanViewModel.ToggleDualFaceModesForSection", "rows_resolved", new
        {
            sectionId,
            memberCount = members.Count,
        });
        // An empty section changes nothing and does not mark the model dirty.
        if (members.Count == 0) return;

        // The current mode is read from the first dual-face member, or from the first heading-pen
        // member when there is none.
        var refRow = members.FirstOrDefault(r => r.IsDualFace);
        bool currentIsInput;
        if (refRow == null)
        {
            var penHeadingRow = members.FirstOrDefault(r => r.ShowVagnDualFacePenOnSectionHeading);
            currentIsInput = penHeadingRow?.IsInputMode ?? true;
        }
        else
        {
            currentIsInput = refRow.IsInputMode;
        }

        // Every member is set to the same flipped value, so a section whose rows had mixed modes
        // becomes uniform.
        bool targetIsInput = !currentIsInput;

        DebugAgentLog.Write("H3", "PlanViewModel.ToggleDualFaceModesForSection", "toggle_apply", new
        {
            sectionId,
            refRowId = refRow?.RowId,
            currentIsInput,
            targetIsInput,
        });

        foreach (var r in members)
            r.IsInputMode = targetIsInput;

        // The section's mode is also stored on the plan by section id, next to the per-row flags.
        if (_plan != null)
            _plan.VagnDualFaceSectionIsInputMode[sectionId] = targetIsInput;

        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Switches a dual-face capable row between plain input and its normal mode, using separate
    /// plain-input flags for Ao sheets and for other sheets.
    /// </summary>
    public void TogglePlainInputModeForRow(RowViewModel row)
    {
        if (_plan == null) return;
        if (!row.IsDualFaceCapable) return;
        if (!EnsureCanEditPlan()) return;

        var sid = row.SheetId;
        var rid = row.RowId;
        if (row.IsAoSheet)
        {
            // Entering plain input copies the computed result for each year from InputBaseYear
            // onward into input cells, formatted with G15 and invariant culture, so 1234.5 is
            // stored as "1234.5". Years whose result is zero or an error have their cell removed
            // instead.
            if (!_plan.IsAoRowPlainInput(sid, rid))
            {
                foreach (var y in _plan.Settings.Years)
                {
                    if (y < row.InputBaseYear) continue;
                    var c = _plan.Results.Get(sid, rid, y);
                    if (!c.HasError && c.Value != 0)
                        _plan.Cells.Set(sid, rid, y, c.Value.ToString("G15", CultureInfo.InvariantCulture));
                    else
                        _plan.Cells.Remove(sid, rid, y);
                }
                _plan.SetAoRowPlainInput(sid, rid, true);
            }
            else
            {
                // Leaving plain input on an Ao sheet removes only the years after the base year,
                // so the base year's cell and any earlier cells remain.
                foreach (var y in _plan.Settings.Years)
                {
                    if (y > row.InputBaseYear)
                        _plan.Cells.Remove(sid, rid, y);
                }
                _plan.SetAoRowPlainInput(sid, rid, false);
            }
        }
        else
        {
            if (!_plan.IsVagnRowPlainInput(sid, rid))
            {
                foreach (var y in _plan.Settings.Years)
                {
                    if (y < row.InputBaseYear) continue;
                    var c = _plan.Results.Get(sid, rid, y);
                    if (!c.HasError && c.Value != 0)
                        _plan.Cells.Set(sid, rid, y, c.Value.ToString("G15", CultureInfo.InvariantCulture));
                    else
                        _plan.Cells.Remove(sid, rid, y);
                }
                _plan.SetVagnRowPlainInput(sid, rid, true);
            }
            else
            {
                // On other sheets, leaving plain input removes the row's cells for every year.
                foreach (var y in _plan.Settings.Years)
                    _plan.Cells.Remove(sid, rid, y);
                _plan.SetVagnRowPlainInput(sid, rid, false);
            }
        }

        row.NotifyPlainInputModeChanged();

        // Without recalculation on each change, the row's sheet is looked up by id for a local
        // refresh, which may receive null if no sheet matches; otherwise a full recalculation
        // runs.
        if (!_beraknaVidVarjeForandring)
        {
            SetModelDirty(true);
            TryAutoSave();
            var sheet = _plan.Sheets.FirstOrDefault(s =>
                string.Equals(s.Id, row.SheetId, StringComparison.Ordinal));
            RefreshLocalRecalcForVisibleSheet(sheet, true);
        }
        else
        {
            RecalculateAfterCellEdit();
        }
    }
    /// <summary>
    /// Creates grid view models for the right and bottom regions, or null where a region is absent.
    /// Only the bottom grid gets a snapshot of the year columns, and both commit edits for this
    /// captured sheet.
    /// </summary>
    private void BuildUserBlockGridsForPaneSheet(SheetViewModel paneSheet)
    {
        if (_plan == null) return;

        var sheet = paneSheet.Sheet;
        var blocks = sheet.UserBlocks;
        paneSheet.RightBlockGrid = blocks?.Right is { } right
            ? new UserBlockGridViewModel(
                _plan, sheet, right,
                (kind, r, c, v) => CommitUserBlockCellEdit(sheet, kind, r, c, v),
                null)
            : null;
        paneSheet.BottomBlockGrid = blocks?.Bottom is { } bottom
            ? new UserBlockGridViewModel(
                _plan, sheet, bottom,
                (kind, r, c, v) => CommitUserBlockCellEdit(sheet, kind, r, c, v),
                YearColumns.ToList())
            : null;
    }

    /// <summary>
    /// Stores text in a region cell. A missing cell is created only for non-empty text, while an
    /// existing cell keeps its entry even when cleared to "". An unchanged value returns early, so
    /// no dirty flag or recalculation follows.
    /// </summary>
    public void CommitUserBlockCellEdit(
        SheetInstance sheet,
        UserBlockRegionKind kind,
        int row,
        int col,
        string value)
    {
        if (!EnsureCanEditPlan()) return;

        var region = kind == UserBlockRegionKind.Right
            ? sheet.UserBlocks?.Right
            : sheet.UserBlocks?.Bottom;
        if (region == null) return;

        // A null value is treated as empty text.
        var text = value ?? "";

        var existing = region.Cells.FirstOrDefault(c => c.Row == row && c.Col == col);
        if (existing == null)
        {
            if (string.IsNullOrEmpty(text)) return;
            region.Cells.Add(new UserBlockCell
            {
                Row = row,
                Col = col,
                Id = UserBlockRegion.MakeCellId(kind, row, col),
                Value = text,
            });
        }
        else
        {
            if (string.Equals(existing.Value, text, StringComparison.Ordinal)) return;
            existing.Value = text;
        }

        AfterUserBlockEditRecalcDecision(sheet);
    }

    /// <summary>
    /// Edits the notes grid, which exists only on sheets whose type is "user_tab" in any letter
    /// case. The bottom region is created at 5 by 10 when missing, and the edit only marks the
    /// model dirty and autosaves, with no recalculation.
    /// </summary>
    public void CommitEgnaAnteckningCellEdit(SheetInstance sheet, int row, int col, string value)
    {
        if (sheet == null || _plan == null) return;
        if (!string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase)) return;
        if (!EnsureCanEditPlan()) return;

        var region = UserBlockEditor.EnsureRegion(sheet, UserBlockRegionKind.Bottom, 5, 10);
        var text = value ?? "";
        // A leading "=" is dropped, so "=A1" is stored as "A1", and the cell is always of Text
        // kind.
        if (text.StartsWith('='))
            text = text.Substring(1);

        var existing = region.Cells.FirstOrDefault(c => c.Row == row && c.Col == col);
        if (existing == null)
        {
            if (string.IsNullOrEmpty(text)) return;
            region.Cells.Add(new UserBlockCell
            {
                Row = row,
                Col = col,
                Id = UserBlockRegion.MakeCellId(UserBlockRegionKind.Bottom, row, col),
                Value = text,
                ValueKind = UserBlockCellValueKind.Text,
            });
        }
        else
        {
            // The edit is skipped only when both the text and the kind already match; a cell
            // holding the same text under another kind is converted to Text.
            if (string.Equals(existing.Value, text, StringComparison.Ordinal)
                && existing.ValueKind == UserBlockCellValueKind.Text) return;
            existing.Value = text;
            existing.ValueKind = UserBlockCellValueKind.Text;
        }

        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Adds a row to the notes region, creating the 5 by 10 region first when it is missing, then
    /// reloads the notes grid on every pane showing this sheet.
    /// </summary>
    public void AddEgnaAnteckningRow(SheetInstance sheet)
    {
        if (sheet == null || _plan == null) return;
        if (!string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase)) return;
        if (!EnsureCanEditPlan()) return;

        UserBlockEditor.AddRow(UserBlockEditor.EnsureRegion(sheet, UserBlockRegionKind.Bottom, 5, 10));
        RebuildEgnaAnteckningGridsForSheet(sheet);
        SetModelDirty(true);
        TryAutoSave();
    }

    public void AddEgnaAnteckningColumn(SheetInstance sheet)
    {
        if (sheet == null || _plan == null) return;
        if (!string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase)) return;
        if (!EnsureCanEditPlan()) return;

        UserBlockEditor.AddColumn(UserBlockEditor.EnsureRegion(sheet, UserBlockRegionKind.Bottom, 5, 10));
        RebuildEgnaAnteckningGridsForSheet(sheet);
        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Returns false without creating a region when none exists, and also when
    /// UserBlockEditor.RemoveRow refuses; it returns true only after the rebuild and save.
    /// </summary>
    public bool RemoveEgnaAnteckningRow(SheetInstance sheet, int row)
    {
        if (sheet == null || _plan == null) return false;
        if (!string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase)) return false;
        if (!EnsureCanEditPlan()) return false;

        var region = sheet.UserBlocks?.Bottom;
        if (region == null) return false;
        if (!UserBlockEditor.RemoveRow(region, row)) return false;

        RebuildEgnaAnteckningGridsForSheet(sheet);
        SetModelDirty(true);
        TryAutoSave();
        return true;
    }

    public bool RemoveEgnaAnteckningColumn(SheetInstance sheet, int col)
    {
        if (sheet == null || _plan == null) return false;
        if (!string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase)) return false;
        if (!EnsureCanEditPlan()) return false;

        var region = sheet.UserBlocks?.Bottom;
        if (region == null) return false;
        if (!UserBlockEditor.RemoveColumn(region, col)) return false;

        RebuildEgnaAnteckningGridsForSheet(sheet);
        SetModelDirty(true);
        TryAutoSave();
        return true;
    }

    /// <summary>
    /// In read-only mode a sheet without a bottom region gets no notes grid, whereas in edit mode a
    /// default 5 by 10 region is created first.
    /// </summary>
    private void LoadEgnaAnteckningGrid(SheetViewModel paneSheet)
    {
        if (_plan == null) return;

        var sheet = paneSheet.Sheet;
        var region = sheet.UserBlocks?.Bottom;
        if (region == null)
        {
            if (IsReadOnly)
            {
                paneSheet.EgnaAnteckningGrid = null;
                return;
            }
            region = UserBlockEditor.EnsureRegion(sheet, UserBlockRegionKind.Bottom, 5, 10);
        }

        paneSheet.EgnaAnteckningGrid = new EgnaAnteckningGridViewModel(
            region,
            (r, c, v) => CommitEgnaAnteckningCellEdit(sheet, r, c, v));
    }

    /// <summary>
    /// Panes are matched by ordinal sheet id here, while RebuildUserBlockGridsForSheet matches by
    /// object reference.
    /// </summary>
    private void RebuildEgnaAnteckningGridsForSheet(SheetInstance sheet)
    {
        foreach (var pane in _panes)
        {
            var p = pane.SelectedSheet;
            if (p != null && string.Equals(p.Sheet.Id, sheet.Id, StringComparison.Ordinal))
                LoadEgnaAnteckningGrid(p);
        }
    }

    /// <summary>
    /// Does nothing while _isRecalculating is set, so edits that arrive during a recalculation
    /// neither mark the model dirty nor start another run. The local path also refreshes every user
    /// block grid in place.
    /// </summary>
    private void AfterUserBlockEditRecalcDecision(SheetInstance sheet)
    {
        if (_plan == null || _isRecalculating) return;

        if (!_beraknaVidVarjeForandring)
        {
            SetModelDirty(true);
            TryAutoSave();
            RefreshLocalRecalcForVisibleSheet(sheet, true);
            RefreshAllUserBlockGrids();
            return;
        }

        RecalculateAfterCellEdit();
    }

    /// <summary>
    /// Refreshes cell values in the existing right and bottom grids of each pane's selected sheet
    /// without rebuilding them.
    /// </summary>
    private void RefreshAllUserBlockGrids()
    {
        foreach (var pane in _panes)
        {
            pane.SelectedSheet?.RightBlockGrid?.RefreshAll();
            pane.SelectedSheet?.BottomBlockGrid?.RefreshAll();
        }
    }

    /// <summary>
    /// Returns true whenever a plan is loaded and the edit guard passes; the region itself comes
    /// from EnsureRegion with the given default size.
    /// </summary>
    public bool CreateUserBlock(SheetInstance sheet, UserBlockRegionKind kind, int defaultRows = 1, int defaultCols = 1)
    {
        if (sheet == null || _plan == null) return false;
        if (!EnsureCanEditPlan()) return false;

        UserBlockEditor.EnsureRegion(sheet, kind, defaultRows, defaultCols);
        RebuildUserBlockGridsForSheet(sheet);
        SetModelDirty(true);
        TryAutoSave();
        return true;
    }

    /// <summary>
    /// Runs without the edit guard, so the collapse state also changes in read-only mode but is
    /// saved only when the plan is editable. Unlike SetUserBlockRegionsCollapsed, it does not
    /// rebuild the grids.
    /// </summary>
    public void SetUserBlockCollapsed(SheetInstance sheet, UserBlockRegionKind kind, bool isCollapsed)
    {
        var region = kind == UserBlockRegionKind.Right
            ? sheet.UserBlocks?.Right
            : sheet.UserBlocks?.Bottom;
        if (region == null) return;

        region.IsCollapsed = isCollapsed;
        if (!IsReadOnly)
        {
            SetModelDirty(true);
            TryAutoSave();
        }
    }

    /// <summary>
    /// Collapses or expands both regions at once; it rebuilds and saves only when at least one
    /// region exists.
    /// </summary>
    public void SetUserBlockRegionsCollapsed(SheetInstance sheet, bool isCollapsed)
    {
        var blocks = sheet.UserBlocks;
        if (blocks == null) return;

        bool changed = false;
        if (blocks.Right != null)
        {
            blocks.Right.IsCollapsed = isCollapsed;
            changed = true;
        }
        if (blocks.Bottom != null)
        {
            blocks.Bottom.IsCollapsed = isCollapsed;
            changed = true;
        }
        if (!changed) return;

        RebuildUserBlockGridsForSheet(sheet);
        if (!IsReadOnly)
        {
            SetModelDirty(true);
            TryAutoSave();
        }
    }

    /// <summary>
    /// A missing region is created at 1 by 1 before the row is added.
    /// </summary>
    public void AddUserBlockRow(SheetInstance sheet, UserBlockRegionKind kind)
    {
        if (sheet == null || _plan == null) return;
        if (!EnsureCanEditPlan()) return;

        UserBlockEditor.AddRow(UserBlockEditor.EnsureRegion(sheet, kind, 1, 1));
        RebuildUserBlockGridsForSheet(sheet);
        SetModelDirty(true);
        TryAutoSave();
    }

    public void AddUserBlockColumn(SheetInstance sheet, UserBlockRegionKind kind)
    {
        if (sheet == null || _plan == null) return;
        if (!EnsureCanEditPlan()) return;

        UserBlockEditor.AddColumn(UserBlockEditor.EnsureRegion(sheet, kind, 1, 1));
        RebuildUserBlockGridsForSheet(sheet);
        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Removes a whole region after a yes/no confirmation. Declining, or having no such region,
    /// returns false and leaves the plan unchanged, while a confirmed removal then goes through the
    /// usual recalculation decision.
    /// </summary>
    public bool DeleteEntireUserBlock(SheetInstance sheet, UserBlockRegionKind kind)
    {
        if (sheet == null || _plan == null) return false;
        if (!EnsureCanEditPlan()) return false;

        var region = kind == UserBlockRegionKind.Right
            ? sheet.UserBlocks?.Right
            : sheet.UserBlocks?.Bottom;
        if (region == null) return false;

        if (!_dialogService.ShowYesNo(
                "Ta bort hela blocket «Egna hjälpfält» och allt innehåll?",
                "Ta bort egna hjälpfält"))
            return false;

        UserBlockEditor.RemoveRegion(sheet, kind);
        RebuildUserBlockGridsForSheet(sheet);
        SetModelDirty(true);
        AfterUserBlockEditRecalcDecision(sheet);
        return true;
    }

    /// <summary>
    /// Applies only the arguments that are non-null, and creates an empty cell first when needed so
    /// formatting can be stored on a blank cell. Choosing Text kind clears the percent suffix, but
    /// an explicit showPercentSuffix in the same call is applied after that and wins: Text together
    /// with true leaves the suffix on.
    /// </summary>
    public void SetUserBlockCellFormat(
        SheetInstance sheet,
        UserBlockRegionKind kind,
        int row,
        int col,
        UserBlockCellValueKind? valueKind = null,
        UserBlockCellHorizontalAlign? horizontalAlign = null,
        int? decimalPlaces = null,
        bool? showPercentSuffix = null)
    {
        if (sheet == null || _plan == null) return;
        if (!EnsureCanEditPlan()) return;

        var region = kind == UserBlockRegionKind.Right
            ? sheet.UserBlocks?.Right
            : sheet.UserBlocks?.Bottom;
        if (region == null) return;

        var cell = region.Cells.FirstOrDefault(c => c.Row == row && c.Col == col);
        if (cell == null)
        {
            cell = new UserBlockCell
            {
                Row = row,
                Col = col,
                Id = UserBlockRegion.MakeCellId(kind, row, col),
                Value = "",
            };
            region.Cells.Add(cell);
        }

        if (valueKind.HasValue)
        {
            cell.ValueKind = valueKind.Value;
            if (valueKind.Value == UserBlockCellValueKind.Text)
                cell.ShowPercentSuffix = false;
        }
        if (horizontalAlign.HasValue)
            cell.HorizontalAlign = horizontalAlign.Value;
        if (decimalPlaces.HasValue)
            cell.DecimalPlaces = decimalPlaces.Value;
        if (showPercentSuffix.HasValue)
            cell.ShowPercentSuffix = showPercentSuffix.Value;

        RebuildUserBlockGridsForSheet(sheet);
        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Rebuilds grids only on panes whose selected sheet is this exact SheetInstance object.
    /// </summary>
    public void RebuildUserBlockGridsForSheet(SheetInstance sheet)
    {
        foreach (var pane in _panes)
        {
            var p = pane.SelectedSheet;
            if (p == null || !ReferenceEquals(p.Sheet, sheet)) continue;
            BuildUserBlockGridsForPaneSheet(p);
        }
    }
}
