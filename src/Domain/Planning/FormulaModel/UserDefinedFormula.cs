/*
 * Decides whether a cell's raw text counts as a user formula that differs from the model's YAML
 * formula. The text must first parse as a real expression through UserCellFormula. Excluded or
 * unknown sheets and rows owned by computed-row providers answer false, while an unknown sheet
 * type or row answers true. After that the row type decides, and input_formula rows compare the
 * text with the YAML formula chosen for the base or a later year.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Avgör om en cell har en användardefinierad formel jämfört med modellens YAML-formel.</summary>
public static class UserDefinedFormula
{
    /// <summary>
    /// True om <paramref name="raw"/> är en formel som avviker från YAML-formeln enligt sheet-typens policy.
    /// Samma uttryck som YAML ger <see langword="false"/>.
    /// </summary>
    public static bool IsStructuredCell(
        CoreModel model,
        PlanState plan,
        string sheetId,
        string rowId,
        int year,
        string? raw)
    {
        // Blank text and plain values fail here, so they never count as user formulas. The body
        // comes back without its leading '='.
        if (!UserCellFormula.TryGetExpression(raw, out var body))
            return false;
        if (string.Equals(sheetId, "__procentkurvor__", StringComparison.Ordinal))
            return false;

        var sheet = plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.Ordinal));
        if (sheet is null)
            return false;

        // Beräknad rad: servicen äger värdet och raden tolkas inte som formelstyrd.
        if (plan.ComputedRows.HasProviders && plan.ComputedRows.TryGetValue(sheetId, rowId, year, out _))
            return false;

        // Summa-tree rows are judged against the summa_ao sheet type, while the row lookup below
        // uses the sheet's own type id.
        var sheetTypeId = SheetNavigatorVisibility.IsSummaAoTreeRow(sheet) ? "summa_ao" : sheet.SheetTypeId;
        // If the sheet type or row is not defined, any parseable formula counts as user-defined.
        if (!model.SheetTypes.TryGetValue(sheetTypeId, out var sheetDef))
            return true;
        var rowDef = CoreModelLookup.FindRow(model, sheet.SheetTypeId, rowId);
        if (rowDef is null)
            return true;
        if (rowDef.Type is "system_formula" or "heading" or "spacer")
            return false;

        var section = FindSectionForRow(sheetDef, rowId);
        var isReport = sheetDef.Category == "report";
        // For nyckeltal and skatteberakning, the base year is the first plan year even though they
        // are reports, as in recalculation.
        var isBase = IsBaseYear(plan, sheet, section, year, isReport, FormulaEngine.UsesFirstYearAsInputBaseYear(sheetTypeId));

        // Hyresbortfall (bostäder) med aktiv vakanskurva behandlas inte som formelcell.
        if (rowDef.Id == "hyresbortfall_bostader")
        {
            if (string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            {
                if (plan.IsVacancyCurveActive(sheet.Id))
                    return false;
            }
        }

        // Without SubsequentInput, an input_formula row accepts formulas only in its base year, so
        // every other year gives false.
        if (rowDef.Type == "input_formula" && !rowDef.SubsequentInput && !isBase)
            return false;

        // On input rows, any formula is user-defined.
        if (rowDef.Type == "input")
            return true;

        if (rowDef.Type == "input_formula")
        {
            var yaml = ResolveYamlFormula(rowDef, sheetDef, isBase);
            if (yaml is null)
                return true;
            // The texts are compared after trimming and removing '=', ignoring case. Inner spacing
            // still counts, so "a+b" and "a + b" are treated as different.
            return !FormulasEquivalent(body, yaml);
        }

        return false;
    }

    /// <summary>Råvärde som börjar med <c>=</c> (t.ex. användarblock).</summary>
    public static bool IsUserBlockCell(string? raw)
        => !string.IsNullOrWhiteSpace(raw) && raw.TrimStart().StartsWith('=');

    /// <summary>
    /// Sources are checked in order: simple formula, per-year pair, separate base and subsequent
    /// fields, then the sheet default. It can return null when the chosen side is missing, which
    /// the caller treats as user-defined.
    /// </summary>
    private static string? ResolveYamlFormula(RowDefinition row, SheetTypeDefinition sheetDef, bool isBaseYear)
    {
        var simple = row.GetSimpleFormula();
        if (simple is not null)
            return simple;
        var byYear = row.GetFormulaByYear();
        if (byYear is not null)
            return isBaseYear ? byYear.BaseYear : byYear.SubsequentYear;
        if (row.FormulaBaseYear is not null || row.FormulaSubsequent is not null)
            return isBaseYear ? row.FormulaBaseYear : row.FormulaSubsequent;
        var d = sheetDef.DefaultInputFormula;
        if (d is not null)
            return isBaseYear ? d.BaseYear : d.SubsequentYear;
        return null;
    }

    private static bool FormulasEquivalent(string a, string b)
        => string.Equals(NormalizeFormula(a), NormalizeFormula(b), StringComparison.OrdinalIgnoreCase);

    private static string NormalizeFormula(string expr)
    {
        var t = expr.Trim();
        if (t.StartsWith('='))
            t = t[1..].Trim();
        return t;
    }

    private static SectionDefinition? FindSectionForRow(SheetTypeDefinition sheetDef, string rowId)
    {
        if (sheetDef.Sections is null)
            return null;
        foreach (var s in sheetDef.Sections)
        {
            foreach (var r in s.Rows)
            {
                if (r.Id == rowId)
                    return s;
            }
        }

        return null;
    }

    /// <summary>
    /// Reports without the first-year flag treat every year before FirstYear as base, so with
    /// FirstYear 2025 the year 2024 is base and 2025 is not. Start-year-sensitive sections use the
    /// sheet's StartYear when it is set. Otherwise only FirstYear is the base year.
    /// </summary>
    private static bool IsBaseYear(
        PlanState plan,
        SheetInstance sheet,
        SectionDefinition? section,
        int year,
        bool isReport,
        bool baseYearIsFirstYear = false)
    {
        if (isReport && !baseYearIsFirstYear)
            return year < plan.Settings.FirstYear;
        if (section?.StartYearSensitive == true && sheet.StartYear is { } sy)
            return year == sy;
        return year == plan.Settings.FirstYear;
    }
}
