/*
 * Decides whether mismatches against reference values would show as highlighted formula cells; all
 * inputs are only read. SheetHasVisibleFormulaMismatch finds the sheet, keeps only the mismatches
 * for that sheet id, and passes each one to WouldHighlightCell. WouldHighlightCell resolves the
 * row definition, first from the first AggregatesFrom type and then from the sheet's own type. It
 * then drops heading rows, vagn rows hidden by the sheet's template, and resultatrakning rows that
 * come after nettoresultat. The remaining rows are classed as formula cells by row type and, for
 * input_formula rows, by whether the cell is editable in that year. Editability combines year
 * rules, computed-row ownership, per-section input mode stored in PlanState, and kvm template
 * links.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Decides whether a mismatch against reference values would highlight
/// a visible formula cell in a sheet.
/// </summary>
public static class GoldenMismatchHighlightRules {

    /// <summary>
    /// An unknown sheetId matches no sheet, so the method returns false without reading the
    /// mismatches.
    /// </summary>
    public static bool SheetHasVisibleFormulaMismatch(
        PlanState plan,
        CoreModel model,
        string? sheetId,
        IEnumerable<(string sheetId, string rowId, int year)> mismatches) {

        var sheet = plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.Ordinal));
        if (sheet is null) return false;

        foreach (var m in mismatches) {
            if (!string.Equals(m.sheetId, sheetId, StringComparison.Ordinal)) continue;
            // Stops at the first mismatch that would highlight, so the rest of the sequence is not
            // enumerated.
            if (WouldHighlightCell(plan, model, sheet, m.rowId, m.year)) return true;
        }
        return false;
    }

    public static bool WouldHighlightCell(
        PlanState plan,
        CoreModel model,
        SheetInstance sheet,
        string rowId,
        int year) {

        // The sheet's own type definition is needed for the aggregate and section checks below, so
        // a sheet whose type is missing from the model never highlights.
        if (!model.SheetTypes.TryGetValue(sheet.SheetTypeId, out var typeDef)) return false;

        var rowDef = FindRowDef(model, sheet.SheetTypeId, rowId);
        if (rowDef is null || rowDef.Type == "heading") return false;

        // Only vagn sheets are filtered by template. A vagn sheet with no resolvable template
        // shows every row, while a template with an empty VisibleRowIds hides every row.
        if (string.Equals(sheet.SheetTypeId, "vagn", StringComparison.Ordinal)) {
            var tmpl = ResolveVagnTemplate(plan, sheet);
            if (!IsVagnRowVisible(rowDef, tmpl)) return false;
        }

        if (string.Equals(sheet.SheetTypeId, "resultatrakning", StringComparison.Ordinal)
            && IsResultatrakningRowPastNettoresultat(typeDef, rowId)) return false;

        return IsFormulaCellForGoldenHighlight(plan, model, sheet, typeDef, rowDef, year);
    }

    /// <summary>
    /// system_formula rows always count. input rows count only on aggregate sheet types.
    /// input_formula rows count only in years where the cell is not editable. Any other row type
    /// never counts.
    /// </summary>
    private static bool IsFormulaCellForGoldenHighlight(
        PlanState plan,
        CoreModel model,
        SheetInstance sheet,
        SheetTypeDefinition typeDef,
        RowDefinition rowDef,
        int year) {

        if (rowDef.Type == "system_formula") return true;

        if (rowDef.Type == "input"
            && IsAggregateSheetType(typeDef)) return true;

        if (rowDef.Type != "input_formula") return false;

        // The presentation type is the sheet's own type, not the aggregated source type that
        // FindRowDef may have used.
        var presentationSheetTypeId = sheet.SheetTypeId;
        var inputBaseYear = GetInputBaseYear(plan, sheet, typeDef, rowDef);

        return !IsCellEditable(plan, sheet, typeDef, rowDef, presentationSheetTypeId, inputBaseYear, year);
    }

    private static bool IsAggregateSheetType(SheetTypeDefinition typeDef) {
        if (string.Equals(typeDef.Category, "aggregate", StringComparison.OrdinalIgnoreCase)) return true;
        var list = typeDef.AggregatesFrom;
        return list is { Count: > 0 };
    }

    private static bool IsCellEditable(
        PlanState plan,
        SheetInstance sheet,
        SheetTypeDefinition typeDef,
        RowDefinition rowDef,
        string presentationSheetTypeId,
        int inputBaseYear,
        int year) {

        // Ownership is checked only for years that are fill targets; a computed-row owner makes an
        // otherwise fillable cell read-only.
        if (!IsFillTargetYear(plan, sheet, typeDef, rowDef, presentationSheetTypeId, inputBaseYear, year)) return false;
        if (plan.ComputedRows.IsOwned(sheet.Id, rowDef.Id, year)) return false;

        if (IsDualFaceRow(rowDef, presentationSheetTypeId)) {
            if (!IsDualFaceInputMode(plan, sheet.Id, typeDef, rowDef)) return false;
            // In the base year, a dual-face row whose section is linked to a kvm template is not
            // editable, even in input mode.
            if (year == inputBaseYear && IsBaseYearLinkedToKvmTemplate(plan, sheet.Id, typeDef, rowDef)) return false;
        }

        return true;
    }

    /// <summary>
    /// Example with FirstYear 2025, so transitionYear is 2024. On balansrakning, year 2024 is
    /// fillable for both input types, and input_formula is not fillable in any other year. For
    /// input rows, a vagn sheet blocks years before the base year, and BaseYearOnly allows only
    /// 2025. For input_formula rows with base year 2027, 2027 is fillable and 2028 is fillable only
    /// when subsequent input is effective.
    /// </summary>
    private static bool IsFillTargetYear(
        PlanState plan,
        SheetInstance sheet,
        SheetTypeDefinition typeDef,
        RowDefinition rowDef,
        string presentationSheetTypeId,
        int inputBaseYear,
        int year) {

        if (rowDef.Type != "input" && rowDef.Type != "input_formula") return false;

        var start = plan.Settings.FirstYear;
        var transitionYear = start - 1;

        if (presentationSheetTypeId == "balansrakning" && year == transitionYear) {
            return rowDef.Type == "input" || rowDef.Type == "input_formula";
        }
        if (presentationSheetTypeId == "balansrakning" && rowDef.Type == "input_formula") return false;
        if (rowDef.Type == "input") {
            if (string.Equals(presentationSheetTypeId, "vagn", StringComparison.Ordinal) && year < inputBaseYear) return false;
            // BaseYearOnly compares with the plan's FirstYear, not with the sheet's inputBaseYear.
            return !rowDef.BaseYearOnly || year == start;
        }
        if (rowDef.Type == "input_formula") {
            // A rate-curve row without SubsequentInput is never a fill target, not even in its
            // base year.
            if (!rowDef.SubsequentInput && !string.IsNullOrEmpty(rowDef.RateCurveType)) return false;
            if (year == inputBaseYear) return true;
            return SubsequentInputEffective(rowDef, presentationSheetTypeId) && year > inputBaseYear;
        }
        return false;
    }

    private static bool SubsequentInputEffective(RowDefinition rowDef, string presentationSheetTypeId) {
        if (rowDef.Type != "input_formula") return false;

        // On ao and vagn sheets, a rate curve turns subsequent input off even when SubsequentInput
        // is set.
        if (!string.IsNullOrEmpty(rowDef.RateCurveType)
            && (string.Equals(presentationSheetTypeId, "ao", StringComparison.Ordinal)
                || string.Equals(presentationSheetTypeId, "vagn", StringComparison.Ordinal))) {
            return false;
        }

        return rowDef.SubsequentInput;
    }

    private static bool IsDualFaceRow(RowDefinition rowDef, string presentationSheetTypeId) => rowDef.Type == "input_formula"
               && rowDef.SubsequentInput
               && !string.Equals(presentationSheetTypeId, "balansrakning", StringComparison.Ordinal)
               && !string.Equals(presentationSheetTypeId, "ao", StringComparison.Ordinal);

    /// <summary>
    /// The row's section is the first section that contains it, and the mode is looked up by that
    /// section's index. With no sections the row counts as input mode. A section whose heading is
    /// not one of the two accepted headings gives false. A missing key defaults to input mode. A
    /// row that is in no section gives false.
    /// </summary>
    private static bool IsDualFaceInputMode(
        PlanState plan,
        string sheetId,
        SheetTypeDefinition typeDef,
        RowDefinition rowDef) {

        if (typeDef.Sections == null) return true;
        for (var si = 0; si < typeDef.Sections.Count; si++) {
            var section = typeDef.Sections[si];
            if (!section.Rows.Any(r => r.Id == rowDef.Id)) continue;
            if (!VagnDualFaceSectionHeading(section.Heading)) return false;
            // The key joins the sheet id, a "sect" marker and the section index with a
            // control-character separator. It must match the keys stored in
            // VagnDualFaceSectionIsInputMode.
            var modeKey = $"{sheetId}\u001Fsect\u001F{si}";
            return !plan.VagnDualFaceSectionIsInputMode.TryGetValue(modeKey, out var inputMode) || inputMode;
        }
        return false;
    }

    /// <summary>
    /// The heading is trimmed and then compared case-sensitively with exactly two headings.
    /// </summary>
    private static bool VagnDualFaceSectionHeading(string? heading) {
        if (string.IsNullOrWhiteSpace(heading)) return false;
        var t = heading.Trim();
        return string.Equals(t, "HYRESINTÄKTER", StringComparison.Ordinal)
            || string.Equals(t, "FASTIGHETSKOSTNADER", StringComparison.Ordinal);
    }

    private static bool IsBaseYearLinkedToKvmTemplate(
        PlanState plan,
        string sheetId,
        SheetTypeDefinition typeDef,
        RowDefinition rowDef) {

        if (typeDef.Sections == null) return false;
        foreach (var section in typeDef.Sections) {
            if (!section.Rows.Any(r => r.Id == rowDef.Id)) continue;
            if (!VagnDualFaceSectionHeading(section.Heading) || section.Heading == null) return false;
            return plan.KvmTemplates.IsSectionLinked(sheetId, section.Heading);
        }
        return false;
    }

    /// <summary>
    /// A blank template id gives null, which IsVagnRowVisible treats as showing every row; ids are
    /// compared ignoring case.
    /// </summary>
    private static VagnTemplateInstance? ResolveVagnTemplate(PlanState plan, SheetInstance sheet) {
        if (string.IsNullOrWhiteSpace(sheet.VagnTemplateId)) return null;
        return plan.VagnTemplates.FirstOrDefault(t =>
            string.Equals(t.Id, sheet.VagnTemplateId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsVagnRowVisible(RowDefinition row, VagnTemplateInstance? tmpl) {
        if (tmpl == null) return true;
        if (tmpl.VisibleRowIds.Count == 0) return false;
        return tmpl.VisibleRowIds.Contains(row.Id);
    }

    /// <summary>
    /// Walks the non-heading rows in section order and returns whether nettoresultat was passed
    /// before rowId was reached. nettoresultat itself gives false, because the rowId check runs
    /// before the flag is set, and a row that is not found also gives false.
    /// </summary>
    private static bool IsResultatrakningRowPastNettoresultat(SheetTypeDefinition typeDef, string rowId) {
        if (typeDef.Sections == null) return false;
        var afterNettoresultat = false;
        foreach (var section in typeDef.Sections) {
            foreach (var row in section.Rows) {
                if (row.Type == "heading") continue;
                if (string.Equals(row.Id, rowId, StringComparison.Ordinal)) {
                    return afterNettoresultat;
                }
                if (string.Equals(row.Id, "nettoresultat", StringComparison.Ordinal)) {
                    afterNettoresultat = true;
                }
            }
        }
        return false;
    }

    private static int GetInputBaseYear(
        PlanState plan,
        SheetInstance sheet,
        SheetTypeDefinition typeDef,
        RowDefinition row) {
        // The sheet's StartYear applies only when the row's first containing section is start-year
        // sensitive and the value is set; otherwise the plan's FirstYear is used.
        if (RowIsStartYearSensitive(typeDef, row) && sheet.StartYear.HasValue) return sheet.StartYear.Value;
        return plan.Settings.FirstYear;
    }

    private static bool RowIsStartYearSensitive(SheetTypeDefinition typeDef, RowDefinition row) {
        if (typeDef.Sections == null) return false;
        foreach (var section in typeDef.Sections) {
            if (!section.Rows.Any(r => r.Id == row.Id)) continue;
            return section.StartYearSensitive;
        }
        return false;
    }

    /// <summary>
    /// The source type is searched first, so on an aggregate sheet a row id defined in both types
    /// resolves to the source type's row.
    /// </summary>
    private static RowDefinition? FindRowDef(CoreModel model, string sheetTypeId, string rowId) {
        var lookupId = GetEffectiveSourceType(model, sheetTypeId);
        if (model.SheetTypes.TryGetValue(lookupId, out var typeDef) && typeDef.Sections != null) {
            foreach (var section in typeDef.Sections) {
                foreach (var row in section.Rows) {
                    if (row.Id == rowId) return row;
                }
            }
        }

        // The fallback to the sheet's own type runs only when that type differs from the source
        // type, so the same type is never scanned twice.
        if (lookupId != sheetTypeId && model.SheetTypes.TryGetValue(sheetTypeId, out var outerDef) && outerDef.Sections != null) {
            foreach (var section in outerDef.Sections) {
                foreach (var row in section.Rows) {
                    if (row.Id == rowId) return row;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only the first AggregatesFrom entry is used; any further entries are ignored for row lookup.
    /// </summary>
    private static string GetEffectiveSourceType(CoreModel model, string sheetTypeId) {
        if (model.SheetTypes.TryGetValue(sheetTypeId, out var t)
            && t.AggregatesFrom is { Count: > 0 }) {
            return t.AggregatesFrom[0];
        }
        return sheetTypeId;
    }
}
