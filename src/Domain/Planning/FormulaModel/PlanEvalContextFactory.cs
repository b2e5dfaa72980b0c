
/*
 * Builds the formula evaluation context for one cell (sheet, row, year) by copying computed
 * results from the plan into an EvalContext. Build fills current-year and previous-year values for
 * the current sheet, the first sheet of every other sheet type, settings, raw inputs and a rate
 * percent, then attaches lazy resolvers for subtotal groups, aggregates and other years.
 * BuildForAggregate fills only current-year values of a source sheet. GetEffectiveSections decides
 * which rows a sheet type exposes, so every population step sees the same row set. Values are read
 * from the plan's results, so the cells a formula refers to should already be computed.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public class PlanEvalContextFactory
{
    private readonly PlanState _plan;
    private readonly CoreModel _model;
    
    public PlanEvalContextFactory(PlanState plan, CoreModel model)
    {
        _plan = plan;
        _model = model;
    }
    
    public EvalContext Build(string sheetId, string sheetTypeId, string rowId, int year)
    {
        // PlanYears is copied into a list, so the context holds its own snapshot of the plan's
        // year sequence.
        var ctx = new EvalContext
        {
            CurrentYear = year,
            PlanFirstYear = _plan.Settings.FirstYear,
            PlanYears = _plan.Settings.Years.ToList()
        };

        // Unqualified row ids resolve to this sheet; user block cells whose result carries an
        // InvalidNumber error are flagged instead of being given a value.
        PopulateCurrentYearValues(ctx, sheetId, sheetTypeId, year);
        PopulatePreviousYearValues(ctx, sheetId, sheetTypeId, year);
        // Other sheet types are filled first and the current type after, so the current sheet's
        // own qualified refs use this sheet's results rather than those of the first sheet of its
        // type.
        PopulateCrossSheetValues(ctx, sheetTypeId, year);
        PopulateQualifiedRowRefsForCurrentSheet(ctx, sheetId, sheetTypeId, year);
        // Previous-year cross-sheet values are written even when no result exists for that year,
        // unlike the current-sheet previous-year steps, which check Has first.
        PopulateCrossSheetPrevValues(ctx, sheetTypeId, year);
        PopulateQualifiedPrevRowRefsForCurrentSheet(ctx, sheetId, sheetTypeId, year);
        PopulateSettings(ctx);
        // Input reads the raw entered cell rather than the computed result, so a formula can refer
        // to what the user typed in its own cell.
        PopulateInput(ctx, sheetId, rowId, year);
        PopulatePrevInput(ctx, sheetId, rowId, year);
        PopulateStartInput(ctx, sheetId, sheetTypeId, rowId);
        PopulateRateCurvePercent(ctx, sheetId, sheetTypeId, rowId, year);
        
        // The closure captures sheetId, sheetTypeId and year, so a group is summed only when a
        // formula asks for it, against results as they stand at that moment.
        ctx.SumGroupResolver = groupId => ResolveSumGroup(sheetId, sheetTypeId, groupId, year);
        
        // Only sheet types that list source types get an aggregate resolver; for any other type it
        // stays unset.
        if (_model.SheetTypes.TryGetValue(sheetTypeId, out var sheetType) 
            && sheetType.AggregatesFrom is { Count: > 0 })
        {
            ctx.AggregateSourceRowsForCurrentRow = () => Aggregate(sheetTypeId, rowId, year);
        }

        AttachYearResolver(ctx, sheetId);
        return ctx;
    }
    
    /// <summary>
    /// Used during aggregate computation — only the current-year values of the source sheet are populated.
    /// </summary>
    public EvalContext BuildForAggregate(
        string sourceSheetId, string sourceSheetTypeId, int year)
    {
        var ctx = new EvalContext
        {
            CurrentYear = year,
            PlanFirstYear = _plan.Settings.FirstYear,
            PlanYears = _plan.Settings.Years.ToList()
        };

        PopulateCurrentYearValues(ctx, sourceSheetId, sourceSheetTypeId, year);
        AttachYearResolver(ctx, sourceSheetId);
        return ctx;
    }

    /// <summary>
    /// Unlike the other steps this reads results on demand, so any year can be looked up, not only
    /// the current or previous one.
    /// </summary>
    private void AttachYearResolver(EvalContext ctx, string sheetId)
    {
        ctx.ResolveYearRow = (targetYear, rowId, sheetType) =>
        {
            // A null sheet type means the sheet the context was built for; otherwise the first
            // sheet of that type is used, and null is returned if the plan has none.
            var targetSheetId = sheetType is null
                ? sheetId
                : _plan.SheetsOfType(sheetType).FirstOrDefault()?.Id;
            if (targetSheetId is null) return null;
            // Has is checked so that a missing result comes back as null rather than as a default
            // value.
            return _plan.Results.Has(targetSheetId, rowId, targetYear)
                ? _plan.Results.GetValue(targetSheetId, rowId, targetYear)
                : (double?)null;
        };
    }
    
    /// <summary>
    /// Sums one row for one year over every aggregable sheet of each source type, e.g. two source
    /// sheets holding 100 and 50 give 150. An unknown type or a null source list gives 0.
    /// </summary>
    public double Aggregate(string summaSheetTypeId, string rowId, int year)
    {
        if (!_model.SheetTypes.TryGetValue(summaSheetTypeId, out var def))
            return 0;
        
        if (def.AggregatesFrom is null)
            return 0;

        var total = 0.0;
        foreach (var sheetTypeId in def.AggregatesFrom)
        {
            foreach (var sheet in _plan.AggregableSheetsOfType(sheetTypeId))
            {
                total += _plan.Results.GetValue(sheet.Id, rowId, year);
            }
        }

        return total;
    }
    
    /// <summary>
    /// Sets current-year values in the order section rows, embedded rows, user block cells; if an
    /// id appears in more than one of these, the later write decides the value.
    /// </summary>
    private void PopulateCurrentYearValues(EvalContext ctx, string sheetId, string sheetTypeId, int year)
    {
        var sections = GetEffectiveSections(sheetTypeId);
        if (sections is null) return;

        foreach (var section in sections)
        {
            foreach (var row in section.Rows)
            {
                var value = _plan.Results.GetValue(sheetId, row.Id, year);
                ctx.SetValue(row.Id, value);
            }
        }

        foreach (var row in _plan.EmbeddedRows)
        {
            var value = _plan.Results.GetValue(sheetId, row.Id, year);
            ctx.SetValue(row.Id, value);
        }

        // Empty / invalid is not zero: invalid cells are marked as invalid
        // instead of being silently treated as 0.
        foreach (var cell in EnumerateUserBlockCells(sheetId))
        {
            var resultCell = _plan.Results.Get(sheetId, cell.Id, year);
            if (resultCell.Error == CellError.InvalidNumber)
                ctx.SetInvalid(cell.Id);
            else
                ctx.SetValue(cell.Id, resultCell.Value);
        }
    }

    /// <summary>
    /// Only years that have a stored result are set, so for the first plan year, or a sheet with no
    /// result for the prior year, the previous value stays unset.
    /// </summary>
    private void PopulatePreviousYearValues(EvalContext ctx, string sheetId, string sheetTypeId, int year)
    {
        var prevYear = year - 1;

        var sections = GetEffectiveSections(sheetTypeId);
        if (sections is null) return;

        foreach (var section in sections)
        {
            foreach (var row in section.Rows)
            {
                if (_plan.Results.Has(sheetId, row.Id, prevYear))
                    ctx.SetPrevValue(row.Id, _plan.Results.GetValue(sheetId, row.Id, prevYear));
            }
        }

        foreach (var row in _plan.EmbeddedRows)
        {
            if (_plan.Results.Has(sheetId, row.Id, prevYear))
                ctx.SetPrevValue(row.Id, _plan.Results.GetValue(sheetId, row.Id, prevYear));
        }

        foreach (var cell in EnumerateUserBlockCells(sheetId))
        {
            if (_plan.Results.Has(sheetId, cell.Id, prevYear))
                ctx.SetPrevValue(cell.Id, _plan.Results.GetValue(sheetId, cell.Id, prevYear));
        }
    }

    /// <summary>
    /// Returns the type's own sections; failing that, a type that aggregates borrows the sections
    /// of its first source type. Example: a summing type with no sections that aggregates from a
    /// source type exposes that source type's rows. Returns null for an unknown type or when
    /// neither applies.
    /// </summary>
    private List<SectionDefinition>? GetEffectiveSections(string sheetTypeId)
    {
        if (!_model.SheetTypes.TryGetValue(sheetTypeId, out var def))
            return null;

        if (def.Sections is not null)
            return def.Sections;

        if (def.AggregatesFrom is { Count: > 0 })
        {
            var sourceTypeId = def.AggregatesFrom[0];
            if (_model.SheetTypes.TryGetValue(sourceTypeId, out var sourceDef))
                return sourceDef.Sections;
        }

        return null;
    }
    
    /// <summary>
    /// Each other sheet type is represented only by the first sheet of that type; types with no
    /// sheet in the plan or no effective sections are skipped.
    /// </summary>
    private void PopulateCrossSheetValues(EvalContext ctx, string currentSheetTypeId, int year)
    {
        foreach (var (sheetTypeId, def) in _model.SheetTypes)
        {
            if (sheetTypeId == currentSheetTypeId) continue;
            var sections = GetEffectiveSections(sheetTypeId);
            if (sections is null) continue;
            
            var sheet = _plan.SheetsOfType(sheetTypeId).FirstOrDefault();
            if (sheet is null) continue;

            foreach (var section in sections)
            {
                foreach (var row in section.Rows)
                {
                    var value = _plan.Results.GetValue(sheet.Id, row.Id, year);
                    ctx.SetCrossSheetValue(sheetTypeId, row.Id, value);
                }
            }
        }
    }
    
    private void PopulateCrossSheetPrevValues(EvalContext ctx, string currentSheetTypeId, int year)
    {
        var prevYear = year - 1;
        
        foreach (var (sheetTypeId, def) in _model.SheetTypes)
        {
            if (sheetTypeId == currentSheetTypeId) continue;
            var sections = GetEffectiveSections(sheetTypeId);
            if (sections is null) continue;

            var sheet = _plan.SheetsOfType(sheetTypeId).FirstOrDefault();
            if (sheet is null) continue;

            foreach (var section in sections)
            {
                foreach (var row in section.Rows)
                {
                    var value = _plan.Results.GetValue(sheet.Id, row.Id, prevYear);
                    ctx.SetPrevCrossSheetValue(sheetTypeId, row.Id, value);
                }
            }
        }
    }
    
    /// <summary>
    /// Mirrors PopulateCurrentYearValues but stores under the current sheet type's id, so a formula
    /// can name its own sheet type explicitly and still get this sheet's values, including invalid
    /// flags.
    /// </summary>
    private void PopulateQualifiedRowRefsForCurrentSheet(
        EvalContext ctx, string sheetId, string sheetTypeId, int year)
    {
        var sections = GetEffectiveSections(sheetTypeId);
        if (sections is null) return;

        foreach (var section in sections)
        {
            foreach (var row in section.Rows)
            {
                var value = _plan.Results.GetValue(sheetId, row.Id, year);
                ctx.SetCrossSheetValue(sheetTypeId, row.Id, value);
            }
        }

        foreach (var row in _plan.EmbeddedRows)
        {
            var value = _plan.Results.GetValue(sheetId, row.Id, year);
            ctx.SetCrossSheetValue(sheetTypeId, row.Id, value);
        }

        foreach (var cell in EnumerateUserBlockCells(sheetId))
        {
            var resultCell = _plan.Results.Get(sheetId, cell.Id, year);
            if (resultCell.Error == CellError.InvalidNumber)
                ctx.SetInvalidCrossSheet(sheetTypeId, cell.Id);
            else
                ctx.SetCrossSheetValue(sheetTypeId, cell.Id, resultCell.Value);
        }
    }

    /// <summary>
    /// Previous-year twin of the qualified refs above; like PopulatePreviousYearValues it sets only
    /// years that have a stored result.
    /// </summary>
    private void PopulateQualifiedPrevRowRefsForCurrentSheet(
        EvalContext ctx, string sheetId, string sheetTypeId, int year)
    {
        var prevYear = year - 1;
        var sections = GetEffectiveSections(sheetTypeId);
        if (sections is null) return;

        foreach (var section in sections)
        {
            foreach (var row in section.Rows)
            {
                if (_plan.Results.Has(sheetId, row.Id, prevYear))
                    ctx.SetPrevCrossSheetValue(sheetTypeId, row.Id,
                        _plan.Results.GetValue(sheetId, row.Id, prevYear));
            }
        }

        foreach (var row in _plan.EmbeddedRows)
        {
            if (_plan.Results.Has(sheetId, row.Id, prevYear))
                ctx.SetPrevCrossSheetValue(sheetTypeId, row.Id,
                    _plan.Results.GetValue(sheetId, row.Id, prevYear));
        }

        foreach (var cell in EnumerateUserBlockCells(sheetId))
        {
            if (_plan.Results.Has(sheetId, cell.Id, prevYear))
                ctx.SetPrevCrossSheetValue(sheetTypeId, cell.Id,
                    _plan.Results.GetValue(sheetId, cell.Id, prevYear));
        }
    }
    
    /// <summary>
    /// Yields the right block's cells, then the bottom block's. Nothing is yielded when the sheet
    /// is not found, has no user blocks, or is of type "user_tab".
    /// </summary>
    private IEnumerable<UserBlockCell> EnumerateUserBlockCells(string sheetId)
    {
        var sheet = _plan.Sheets.FirstOrDefault(s => s.Id == sheetId);
        if (sheet?.UserBlocks is null) yield break;
        if (string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.Ordinal)) yield break;

        if (sheet.UserBlocks.Right is not null)
        {
            foreach (var cell in sheet.UserBlocks.Right.Cells)
                yield return cell;
        }

        if (sheet.UserBlocks.Bottom is not null)
        {
            foreach (var cell in sheet.UserBlocks.Bottom.Cells)
                yield return cell;
        }
    }
    
    /// <summary>
    /// The second setting is passed as a number: any value other than false gives 1, and false
    /// gives 0.
    /// </summary>
    private void PopulateSettings(EvalContext ctx)
    {
        ctx.SetSetting("skattesats", _model.ModelSettings.Skattesats);
        ctx.SetSetting("inkludera_vagnar_i_finansiering",
            _plan.Settings.InkluderaVagnarIFinansiering != false ? 1 : 0);
    }

    /// <summary>
    /// A raw cell that parses with an error sets Input to 0; a missing cell leaves Input unset.
    /// </summary>
    private void PopulateInput(EvalContext ctx, string sheetId, string rowId, int year)
    {
        var raw = _plan.Cells.Get(sheetId, rowId, year);
        if (raw is not null)
        {
            var cell = CellValue.FromInput(raw);
            ctx.Input = cell.Error == CellError.None ? cell.Value : 0;
        }
    }

    private void PopulatePrevInput(EvalContext ctx, string sheetId, string rowId, int year)
    {
        // No previous input is read for the plan's first year or earlier.
        if (year <= _plan.Settings.FirstYear) return;
        var raw = _plan.Cells.Get(sheetId, rowId, year - 1);
        if (raw is not null)
        {
            var cell = CellValue.FromInput(raw);
            ctx.PrevInput = cell.Error == CellError.None ? cell.Value : 0;
        }
    }

    /// <summary>
    /// StartInput is the raw input in the plan's first year. For a "vagn" sheet row that
    /// CoreModelLookup marks as start-year sensitive, the sheet's own StartYear is used when set.
    /// Example: plan first year 2025 and sheet StartYear 2027 read the 2027 cell. Input with an
    /// error leaves StartInput unset.
    /// </summary>
    private void PopulateStartInput(EvalContext ctx, string sheetId, string sheetTypeId, string rowId)
    {
        var sheet = _plan.Sheets.FirstOrDefault(s => s.Id == sheetId);
        if (sheet is null) return;

        var startYear = _plan.Settings.FirstYear;

        if (string.Equals(sheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
            && CoreModelLookup.IsRowStartYearSensitive(_model, sheetTypeId, rowId))
        {
            if (sheet.StartYear.HasValue) startYear = sheet.StartYear.Value;
        }

        var raw = _plan.Cells.Get(sheetId, rowId, startYear);
        if (raw is null) return;

        var cell = CellValue.FromInput(raw);
        if (cell.Error == CellError.None) ctx.StartInput = cell.Value;
    }

    private void PopulateRateCurvePercent(
        EvalContext ctx, string sheetId, string sheetTypeId, string rowId, int year)
    {
        var row = CoreModelLookup.FindRow(_model, sheetTypeId, rowId);
        // Rows without a rate curve type leave RatePercent unset.
        if (row is null || string.IsNullOrEmpty(row.RateCurveType)) return;
        ctx.RatePercent = RateCurvePercent.GetPercentForRowYear(
            _plan, sheetId, rowId, row.RateCurveType, year);
    }
    
    /// <summary>
    /// Total of the current-year results of every effective-section row whose SubtotalGroup equals
    /// groupId, plus the plan's embedded rows in that group, all read from this sheet. No match
    /// gives 0.
    /// </summary>
    private double ResolveSumGroup(
        string sheetId, string sheetTypeId, string groupId, int year)
    {
        var total = 0.0;
        var sections = GetEffectiveSections(sheetTypeId);
        
        if (sections is not null)
        {
            foreach (var section in sections)
            {
                // då subtotalgruppen kan kommer från ett annat blad så ska vi ta med embeddes också
                foreach (var row in section.Rows)
                {
                    if (row.SubtotalGroup == groupId)
                        total += _plan.Results.GetValue(sheetId, row.Id, year);
                }
            }
        }

        foreach (var row in _plan.EmbeddedRowsInGroup(groupId))
        {
            total += _plan.Results.GetValue(sheetId, row.Id, year);
        }
        
        return total;
    }
    
}
