namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Resolve the percent value a curve contributes for a given (sheet, row, year).
/// The caller only knows the raw row-type id (e.g. <c>"intakter_kostnader"</c>);
/// the store resolves the bound curve row.
/// </summary>
public static class RateCurvePercent
{
    public static double GetPercentForRowYear(PlanState plan, string sheetId, string rowId, string typeId, int year)
    {
        // Only InvalidOperationException from resolving or evaluating is turned into 0. Other
        // exceptions propagate.
        try
        {
            var effectiveId = plan.RateCurves.ResolveCurveRowId(sheetId, rowId, typeId);
            // Curve values are read from Cells under sheet id "__procentkurvor__", with the
            // resolved curve row id as the row.
            return EvaluateRateCurveRaw(plan.Cells.Get("__procentkurvor__", effectiveId, year));
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Evaluates a raw curve cell: formulas are evaluated, numbers parsed;
    /// empty or erroneous input is treated as 0.
    /// </summary>
    public static double EvaluateRateCurveRaw(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        // Formulas are evaluated with a fresh EvalContext.
        if (UserCellFormula.TryGetExpression(raw, out var expr))
        {
            return FormulaEvaluator.EvalFormula(expr, new EvalContext()).Value;
        }

        var cv = CellValue.FromInput(raw);
        // An input that fails to parse yields 0 instead of an error.
        return cv.Error != CellError.None ? 0 : cv.Value;
    }
}
