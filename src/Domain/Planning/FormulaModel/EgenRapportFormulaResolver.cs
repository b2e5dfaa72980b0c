using System.Text.RegularExpressions;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class EgenRapportFormulaResolver
{
    /// <summary>
    /// Matches one bracket pair with no nested brackets inside. The capture may be empty: "[]"
    /// yields "".
    /// </summary>
    private static readonly Regex BracketTokenRegex = new(@"\[([^\[\]]*)\]", RegexOptions.Compiled);

    /// <summary>
    /// Replaces <c>[tokenId]</c> with <c>[Label]</c> for display (storage may hold ids after row auto-save).
    /// </summary>
    public static string PrettifyFormulaForDisplay(string? text, NameRegistry names)
    {
        if (!UserCellFormula.TryGetExpression(text, out _))
            return text ?? "";
        if (text == null)
            return "";
        // Tokens with no label, or a label equal to the token, stay as written.
        return BracketTokenRegex.Replace(text, m =>
        {
            var token = m.Groups[1].Value;
            var label = names.GetRowLabel(token);
            if (string.IsNullOrEmpty(label) || label == token)
                return m.Value;
            return "[" + label + "]";
        });
    }

    /// <summary>
    /// Replaces <c>[Label]</c> with <c>[ruleId]</c> for labels that belong to <c>Eget efterfrågat</c> referencing
    /// <c>rader</c> — not for tokens that are still another spec-row id (lets <c>[row-a]</c> stay as long id).
    /// </summary>
    public static string ResolveDisplayFormulaToStorage(string? text, EgenRapportConfig cfg, NameRegistry names)
    {
        if (!UserCellFormula.TryGetExpression(text, out _))
            return text ?? "";
        if (text == null)
            return "";

        // Rubrik and Blankrad rows carry no value and are not targets.
        var idsInReport = new HashSet<string>(StringComparer.Ordinal);
        var labelToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in cfg.Rader)
        {
            if (r.Kind == EgenRapportRadKind.Rubrik || r.Kind == EgenRapportRadKind.Blankrad)
                continue;
            idsInReport.Add(r.Id);
            var lab = names.GetRowLabel(r.Id);
            if (string.IsNullOrEmpty(lab) || lab == r.Id)
                continue;
            // A label shared by two rows is marked ambiguous and never rewritten. The first id
            // stays in labelToId but is blocked at lookup.
            if (labelToId.ContainsKey(lab))
                ambiguous.Add(lab);
            else
                labelToId[lab] = r.Id;
        }
        return BracketTokenRegex.Replace(text, m =>
        {
            var inner = m.Groups[1].Value;
            // Existing ids win over labels. For example, [row-a] stays as is even if another row
            // is labelled row-a.
            if (idsInReport.Contains(inner) || ambiguous.Contains(inner))
                return m.Value;
            // Label matching ignores case. Unknown labels are kept as typed.
            if (!labelToId.TryGetValue(inner, out var id))
                return m.Value;
            return "[" + id + "]";
        });
    }

    /// <summary>
    /// Recalculates EGEN_INDATA rows for one year. Supports same-year-only formula references between EGEN_INDATA
    /// rows (e.g. [row-a] + [ref-1]). Order is resolved by topological pass: EGEN_INDATA rows whose formulas
    /// reference another EGEN_INDATA row in the same year are deferred until the referenced row is resolved.
    /// Cyclic EGEN_INDATA same-year refs receive <see cref="CellError.CircularRef"/>.
    /// </summary>
    public static void RecalculateIndataFormulas(PlanState plan, string reportSheetId, EgenRapportConfig cfg)
    {
        // Only EgnaIndata rows are computed here. Referens rows take their values from other
        // sheets' results.
        var indataRader = cfg.Rader.Where(r => r.Kind == EgenRapportRadKind.EgnaIndata).ToList();
        if (indataRader.Count == 0)
            return;

        // Holds each indata row's value from the previous loop iteration. That is the prior year
        // only when Settings.Years is ascending and contiguous.
        var prevInYear = new Dictionary<string, double>(StringComparer.Ordinal);
        var years = plan.Settings.Years.ToList();

        foreach (var year in years)
        {
            var referensValues = CollectReferensValues(plan, cfg, year);
            // For the first year, source results usually don't exist, so those keys are simply
            // absent rather than zero.
            var prevYearValues = CollectReferensValues(plan, cfg, year - 1);
            // Indata values from the previous iteration are layered over the Referens values. Both
            // maps are keyed by rad id.
            foreach (var kv in prevInYear)
                prevYearValues[kv.Key] = kv.Value;

            // Load formula strings for this year.
            var formulas = indataRader.ToDictionary(
                r => r.Id,
                r => plan.Cells.Get(reportSheetId, r.Id, year),
                StringComparer.Ordinal);

            // Detect same-year refs among EGEN_INDATA rows to order evaluation.
            var cyclic = UserBlockCycleDetector.FindCyclicIds(formulas);

            // Topological evaluation: keep passing until all rows resolve or no progress.
            var resolvedIndataValues = new Dictionary<string, double>(StringComparer.Ordinal);
            // Cyclic rows are pre-resolved with CircularRef, so the loop skips them and they never
            // get a value.
            var resolved = new Dictionary<string, CellValue>(StringComparer.Ordinal);
            foreach (var r in indataRader)
            {
                if (cyclic.Contains(r.Id))
                    resolved[r.Id] = CellValue.WithError(CellError.CircularRef);
            }

            // Each pass resolves at least one row or ends the loop, so n rows need at most n+1
            // passes.
            bool progress = true;
            while (progress)
            {
                progress = false;
                foreach (var r in indataRader)
                {
                    if (resolved.ContainsKey(r.Id))
                        continue;

                    var raw = formulas[r.Id];
                    if (!UserCellFormula.TryGetExpression(raw, out var expr))
                    {
                        // Input that yields an error is stored, but its value is not offered to
                        // dependent rows.
                        var inputCell = CellValue.FromInput(raw);
                        resolved[r.Id] = inputCell;
                        if (!inputCell.HasError)
                            resolvedIndataValues[r.Id] = inputCell.Value;
                        progress = true;
                        continue;
                    }

                    // Check whether all same-year EGEN_INDATA deps are resolved.
                    if (!AllSameYearDepsResolved(expr, indataRader, resolvedIndataValues, cyclic))
                        continue;

                    var ctx = BuildEvalContext(plan, reportSheetId, cfg, year, years,
                        referensValues, resolvedIndataValues, prevYearValues);
                    var val = FormulaEvaluator.EvalFormula(expr, ctx);
                    resolved[r.Id] = val;
                    if (!val.HasError)
                        resolvedIndataValues[r.Id] = val.Value;
                    progress = true;
                }
            }

            // Evaluate any rows not yet resolved with the values available.
            foreach (var r in indataRader)
            {
                if (!resolved.ContainsKey(r.Id))
                {
                    var raw = formulas[r.Id];
                    if (!UserCellFormula.TryGetExpression(raw, out var expr))
                    {
                        resolved[r.Id] = CellValue.FromInput(raw);
                        continue;
                    }
                    var ctx = BuildEvalContext(plan, reportSheetId, cfg, year, years,
                        referensValues, resolvedIndataValues, prevYearValues);
                    resolved[r.Id] = FormulaEvaluator.EvalFormula(expr, ctx);
                }
            }

            // Write results to PlanState and populate prev values for next year.
            foreach (var r in indataRader)
            {
                // Every indata row has an entry by now, so this lookup cannot throw.
                var val = resolved[r.Id];
                plan.Results.Set(reportSheetId, r.Id, year, val);
                if (!val.HasError)
                    prevInYear[r.Id] = val.Value;
                else
                    prevInYear.Remove(r.Id);
            }
        }
    }

    /// <summary>
    /// True when <c>Eget efterfrågat</c> uses EGEN_INDATA rader with formulas but deps are missing.
    /// </summary>
    public static bool HasIndataFormulasMissingReferensResults(PlanState plan)
    {
        // Returns true at the first Referens source missing a result in any plan year. Only
        // reports with at least one indata formula are checked.
        foreach (var (sheetId, cfg) in plan.EgenRapportConfigBySheet)
        {
            var anyFormula = false;
            foreach (var rad in cfg.Rader)
            {
                if (rad.Kind != EgenRapportRadKind.EgnaIndata)
                    continue;
                foreach (var y in plan.Settings.Years)
                {
                    if (!UserCellFormula.TryGetExpression(plan.Cells.Get(sheetId, rad.Id, y), out _))
                        continue;
                    anyFormula = true;
                    break;
                }
                if (anyFormula)
                    break;
            }

            if (!anyFormula)
                continue;

            foreach (var rad in cfg.Rader)
            {
                if (rad.Kind != EgenRapportRadKind.Referens
                    || string.IsNullOrEmpty(rad.SourceSheetId)
                    || string.IsNullOrEmpty(rad.SourceRowId))
                    continue;
                foreach (var y in plan.Settings.Years)
                {
                    if (!plan.Results.Has(rad.SourceSheetId, rad.SourceRowId, y))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Keys are report rad ids, not source row ids. Rows without a result are left out rather than
    /// set to zero.
    /// </summary>
    private static Dictionary<string, double> CollectReferensValues(PlanState plan, EgenRapportConfig cfg, int year)
    {
        var dict = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var rad in cfg.Rader)
        {
            if (rad.Kind != EgenRapportRadKind.Referens
                || string.IsNullOrEmpty(rad.SourceSheetId)
                || string.IsNullOrEmpty(rad.SourceRowId))
                continue;
            if (!plan.Results.Has(rad.SourceSheetId, rad.SourceRowId, year))
                continue;
            dict[rad.Id] = plan.Results.GetValue(rad.SourceSheetId, rad.SourceRowId, year);
        }
        return dict;
    }

    /// <summary>
    /// Returns true when every EGEN_INDATA row referenced by the same-year dep set of <paramref name="expr"/>
    /// has already been added to <paramref name="resolved"/>.
    /// </summary>
    private static bool AllSameYearDepsResolved(
        string expr,
        IReadOnlyList<EgenRapportRadSpec> indataRader,
        Dictionary<string, double> resolved,
        HashSet<string> cyclic)
    {
        AstNode ast;
        try
        {
            ast = FormulaParser.Parse(expr);
        }
        catch (FormulaParseException)
        {
            // A parse failure counts as resolved so the row isn't deferred forever. Evaluation
            // then reports the error.
            return true; // will error at eval anyway
        }

        var indataIds = new HashSet<string>(indataRader.Select(r => r.Id), StringComparer.Ordinal);
        var sameYearDeps = new HashSet<string>(StringComparer.Ordinal);
        UserBlockCycleDetector.CollectSameYearRefs(ast, sameYearDeps);
        // Refs to Referens rows or other ids are dropped, so only indata siblings gate the order.
        sameYearDeps.IntersectWith(indataIds);

        foreach (var dep in sameYearDeps)
        {
            // Cyclic dependencies don't block evaluation. They stay absent from the value maps.
            if (cyclic.Contains(dep) || resolved.ContainsKey(dep))
                continue;
            return false; // a needed indata row is not yet resolved
        }
        return true;
    }

    /// <summary>
    /// Builds a <see cref="EvalContext"/> where <c>VALUE([rowId])</c> and <c>[rowId]</c> resolve
    /// same-year through <paramref name="referensValues"/> (Referens rows) and
    /// <paramref name="resolvedIndataValues"/> (EGEN_INDATA sibling rows), and PREV falls back to
    /// the previous year through results from other sheets or stored custom-row input cells.
    /// </summary>
    private static EvalContext BuildEvalContext(
        PlanState plan, string reportSheetId, EgenRapportConfig cfg,
        int year, IReadOnlyList<int> planYears,
        Dictionary<string, double> referensValues,
        Dictionary<string, double> resolvedIndataValues,
        Dictionary<string, double> previousValues)
    {
        // ToDictionary throws if two rader share an id.
        var byId = cfg.Rader.ToDictionary(r => r.Id, StringComparer.Ordinal);
        var ctx = new EvalContext
        {
            CurrentYear = year,
            PlanFirstYear = plan.Settings.FirstYear,
            PlanYears = planYears,
            ResolveYearRow = (targetYear, rowId, sheetTypeId) =>
            {
                // Sheet-qualified year refs are not resolved here and yield null.
                if (!string.IsNullOrEmpty(sheetTypeId))
                    return null;
                if (!byId.TryGetValue(rowId, out var rad))
                    return null;
                if (rad.Kind == EgenRapportRadKind.Referens)
                {
                    if (string.IsNullOrEmpty(rad.SourceSheetId) || string.IsNullOrEmpty(rad.SourceRowId))
                        return null;
                    if (!plan.Results.Has(rad.SourceSheetId, rad.SourceRowId, targetYear))
                        return null;
                    return plan.Results.GetValue(rad.SourceSheetId, rad.SourceRowId, targetYear);
                }
                if (rad.Kind == EgenRapportRadKind.EgnaIndata)
                {
                    if (!plan.Results.Has(reportSheetId, rowId, targetYear))
                        return null;
                    // This reads results already written. Years after the current one still hold
                    // values from an earlier recalculation, if any.
                    var cell = plan.Results.Get(reportSheetId, rowId, targetYear);
                    return cell.HasError ? null : cell.Value;
                }
                return null;
            },
        };

        // Indata values are set after Referens values, so an id present in both takes the indata
        // value.
        foreach (var kv in referensValues)
            ctx.SetValue(kv.Key, kv.Value);
        foreach (var kv in resolvedIndataValues)
            ctx.SetValue(kv.Key, kv.Value);
        foreach (var kv in previousValues)
            ctx.SetPrevValue(kv.Key, kv.Value);
        return ctx;
    }
}
