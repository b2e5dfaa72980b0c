/*
 * Imports vacancy-rate curves from a legacy workbook XML into the plan, then decides which curve
 * each AO and Vagn tab uses. Apply first builds curves from tabs of type "Vakanskurvor" and their
 * year values. It then adds year values from the workbook-level Cells list, so every label seen
 * becomes a rate-curve row of type "vakanser" with its values stored under the "__procentkurvor__"
 * cell row. Tab selections are resolved only after all curves exist: first from each tab's "Vald
 * vakanskurva:" marker, then from the workbook flags for tab types that have no marker. Finally
 * the bootstrap standard curve is dropped when a real curve exists and nothing points to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class LegacyVacancyCurveImport
{
    /// <summary>
    /// Rate-curve type used for every curve this import creates or looks up; curves of other types
    /// are never matched.
    /// </summary>
    private const string TypeId = "vakanser";
    private const string LegacySheetName = "Vakanskurvor";

    /// <summary>
    /// Id of the bootstrap standard curve, which a true workbook flag falls back to and which Apply
    /// may remove at the end.
    /// </summary>
    private static string BootstrapCurveId => "rc_vakanser_standard";

    /// <summary>Legacy workbook (OK4 / Prognosprogram XML): curve sheet "Vakanskurvor", <c>VakanskurvaAO</c>, <c>VakanskurvaVagnar</c>, and yearly cells in <c>Cells/Cell</c> (<c>__procentkurvor__</c> row + curve name row + year columns).</summary>
    public static void Apply(PlanState plan, XElement root, ICollection<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(root);

        var sheetsEl = root.Element("Sheets");
        // Counts every curve tab that passes the name check, named or not, so an unnamed tab gets
        // its position among them: an unnamed second curve tab becomes "Vakanskurva 2".
        int curveSheetIndex = 0;
        if (sheetsEl != null)
        {
            foreach (var sheetEl in sheetsEl.Elements("Sheet"))
            {
                var typeRaw = sheetEl.Element("Type")?.Value ?? "";
                if (!string.Equals(typeRaw, LegacySheetName, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Tildes are trimmed before whitespace, so "~ Kurva A ~" yields "Kurva A". A tab
                // whose name equals the sheet type itself is skipped and not counted.
                var nameRaw = (sheetEl.Element("Name")?.Value ?? "").Trim('~').Trim();
                if (string.Equals(nameRaw, LegacySheetName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.IsNullOrWhiteSpace(nameRaw))
                {
                    curveSheetIndex++;
                    nameRaw = $"Vakanskurva {curveSheetIndex}";
                }
                else
                    curveSheetIndex++;

                // Creates the curve row before values are read; the lookup inside the value import
                // then finds this same row by label.
                GetOrCreateCurveByLabel(plan, nameRaw);
                ImportYearValuesFromSheetElement(plan, sheetEl, nameRaw, warnings);
            }
        }

        // Cell values are written after tab values, so for the same curve and year they reach the
        // plan last.
        ImportCurveCellsFromLegacyXml(plan, root, warnings);
        // Selection must run after the curves exist, because the per-tab and workbook steps only
        // look curves up by label and never create them.
        ApplyPerSheetVacancyFromLegacySheets(plan, root);
        ApplyLegacyWorkbookActivationFlags(plan, root);

        // The bootstrap curve is considered only when some other vacancy curve exists, so a plan
        // with no imported curves keeps it.
        if (plan.RateCurves.Rows.Any(r => r.TypeId == TypeId && r.Id != BootstrapCurveId))
            RemoveBootstrapStandardIfRealCurveExists(plan);
    }

    /// <summary>Reads <c>Cell</c> blocks from legacy <c>Cells</c> (same shape as saldolistor <c>[year]</c> rows).</summary>
    private static void ImportCurveCellsFromLegacyXml(PlanState plan, XElement root, ICollection<string> warnings)
    {
        var cellsEl = root.Element("Cells");
        if (cellsEl == null)
            return;

        foreach (var cell in cellsEl.Elements("Cell"))
        {
            var sheetName = StripTildes(cell.Element("Sheet")?.Value ?? "");
            if (!string.Equals(sheetName, LegacySheetName, StringComparison.OrdinalIgnoreCase))
                continue;

            // The Year element holds the column header; the "Row Number" column and any
            // non-integer header are skipped.
            var colRaw = cell.Element("Year")?.Value ?? "";
            if (string.Equals(colRaw, "Row Number", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!int.TryParse(colRaw, out var calendarYear))
                continue;

            // The Identifier is the curve label, so a label that appears only here still creates a
            // curve.
            var curveLabel = (cell.Element("Identifier")?.Value ?? "").Trim();
            if (string.IsNullOrEmpty(curveLabel))
                continue;

            var valRaw = (cell.Element("Value")?.Value ?? "").Trim();
            if (string.IsNullOrEmpty(valRaw))
                continue;
            // Decimal commas become dots so "12,5" parses under the invariant culture. The
            // normalized text, not the parsed number, is what gets stored.
            valRaw = valRaw.Replace(',', '.');

            var needsImportWarning = !double.TryParse(
                valRaw,
                NumberStyles.Any,
                CultureInfo.InvariantCulture,
                out _);
            // A value that still fails to parse is reported and skipped, so this cell never
            // touches the plan.
            if (needsImportWarning)
            {
                warnings.Add($"LegacyVacancyCurveImport: ignorerar icke-numeriskt värde '{valRaw}' för år {calendarYear}.");
                continue;
            }

            var curveId = GetOrCreateCurveByLabel(plan, curveLabel);
            // Stored under the shared "__procentkurvor__" row, keyed by curve id and calendar
            // year.
            plan.Cells.Set("__procentkurvor__", curveId, calendarYear, valRaw);
        }
    }

    /// <summary>If the tab <c>&lt;Type&gt;</c> is AO or Vagn, reads the <c>&lt;RightUserBlock&gt;</c> <c>Vald vakanskurva:</c> segment and sets the tab's vacancy curve.</summary>
    private static void ApplyPerSheetVacancyFromLegacySheets(PlanState plan, XElement root)
    {
        var sheetsEl = root.Element("Sheets");
        if (sheetsEl == null)
            return;

        foreach (var sheetEl in sheetsEl.Elements("Sheet"))
        {
            var typeToken = sheetEl.Element("Type")?.Value ?? "";
            // Only tabs whose Type is AO or Vagn, in any case, can carry a per-tab choice; every
            // other tab is skipped.
            var typeId = string.Equals(typeToken, "AO", StringComparison.OrdinalIgnoreCase)
                ? "ao"
                : string.Equals(typeToken, "Vagn", StringComparison.OrdinalIgnoreCase)
                    ? "vagn"
                    : null;
            if (typeId == null)
                continue;

            var label = TryExtractSelectedVacancyCurveLabel(sheetEl.Element("RightUserBlock")?.Value);
            if (string.IsNullOrEmpty(label))
                continue;

            var sheetName = StripTildes(sheetEl.Element("Name")?.Value ?? "");
            // The plan tab is found by label, ignoring case, after stripping tildes; a legacy tab
            // with no matching plan tab is ignored.
            var sheet = plan.Sheets.FirstOrDefault(s => string.Equals(s.Label, sheetName, StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
                continue;

            // The label must match an existing vacancy curve; an unknown label leaves the tab's
            // selection unchanged.
            var curve = plan.RateCurves.Rows.FirstOrDefault(r =>
                r.TypeId == TypeId && string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase));
            if (curve == null)
                continue;

            plan.SetVacancyCurveId(sheet.Id, curve.Id);
        }
    }

    /// <summary>
    /// Returns the text after the first "Vald vakanskurva:" (matched ignoring case) up to the next
    /// pipe, trimmed. For "Plan | Vald vakanskurva: Kurva A | Extra" it returns "Kurva A". No
    /// marker, or a marker with nothing after it, yields null.
    /// </summary>
    internal static string? TryExtractSelectedVacancyCurveLabel(string? rightUserBlock)
    {
        if (string.IsNullOrWhiteSpace(rightUserBlock))
            return null;

        var idx = rightUserBlock.IndexOf("Vald vakanskurva:", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return null;

        var rest = rightUserBlock[(idx + "Vald vakanskurva:".Length)..].Trim();
        var pipe = rest.IndexOf('|');
        var head = pipe >= 0 ? rest[..pipe].Trim() : rest.Trim();
        return string.IsNullOrEmpty(head) ? null : head;
    }

    /// <summary>When any AO (or Vagn) tab has an explicit <c>Vald vakanskurva:</c> segment, the workbook-level flag for that tab type is skipped. Otherwise <c>VakanskurvaAO</c> / <c>VakanskurvaVagnar</c> (a boolean → first real curve, or a curve label) is applied to all tabs of that type.</summary>
    private static void ApplyLegacyWorkbookActivationFlags(PlanState plan, XElement root)
    {
        var sheetsEl = root.Element("Sheets");
        // A tab type with any marker is left to the per-tab step, even when that marker's label
        // matched no curve.
        if (!HasAnyPerSheetVacancyMarker(sheetsEl, "AO"))
            ApplyLegacyCurveSelection(plan, root.Element("VakanskurvaAO")?.Value, "ao");
        if (!HasAnyPerSheetVacancyMarker(sheetsEl, "Vagn"))
            ApplyLegacyCurveSelection(plan, root.Element("VakanskurvaVagnar")?.Value, "vagn");
    }

    /// <summary>
    /// True when any Sheet of the given Type (ignoring case) has a marker with a non-empty label; a
    /// missing Sheets element counts as no marker.
    /// </summary>
    private static bool HasAnyPerSheetVacancyMarker(XElement? sheetsEl, string legacyType)
    {
        if (sheetsEl == null)
            return false;

        return sheetsEl.Elements("Sheet").Any(sheetEl =>
            string.Equals(sheetEl.Element("Type")?.Value, legacyType, StringComparison.OrdinalIgnoreCase)
            && TryExtractSelectedVacancyCurveLabel(sheetEl.Element("RightUserBlock")?.Value) != null);
    }

    private static void ApplyLegacyCurveSelection(PlanState plan, string? raw, string sheetTypeId)
    {
        var label = StripTildes(raw ?? "").Trim();
        // Empty text and the values "0", "False" and "false" mean the flag is off, so nothing
        // changes.
        if (string.IsNullOrEmpty(label) || label is "0" or "False" or "false")
            return;

        RateCurveRow? curve;
        // A true flag picks the first vacancy curve other than the bootstrap one, falling back to
        // any vacancy curve including the bootstrap.
        if (LegacyImporter.IsLegacyTrue(label))
        {
            var right = plan.RateCurves.Rows.FirstOrDefault(r =>
                r.TypeId == TypeId && !string.Equals(r.Id, BootstrapCurveId, StringComparison.Ordinal));
            curve = right ?? plan.RateCurves.Rows.FirstOrDefault(r => r.TypeId == TypeId);
        }
        else
        {
            curve = plan.RateCurves.Rows.FirstOrDefault(r =>
                r.TypeId == TypeId && string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase));
        }

        if (curve == null)
            return;

        // The chosen curve is set on every tab whose SheetTypeId equals "ao" or "vagn" exactly.
        foreach (var sheet in plan.Sheets.Where(s => s.SheetTypeId == sheetTypeId))
            plan.SetVacancyCurveId(sheet.Id, curve.Id);
    }

    /// <summary>
    /// Label matching ignores case, so "Kurva A" and "kurva a" share one curve; only a new label
    /// adds a row.
    /// </summary>
    private static string GetOrCreateCurveByLabel(PlanState plan, string label)
    {
        var existing = plan.RateCurves.Rows.FirstOrDefault(r =>
            r.TypeId == TypeId
            && string.Equals(r.Label, label, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return existing.Id;

        // The id joins the type, the count of vacancy curves plus one and a GUID, cut to 40
        // characters. With two existing curves it is "rc_vakanser_3_" followed by the first 26 hex
        // digits of the GUID.
        var id = $"rc_{TypeId}_{plan.RateCurves.Rows.Count(r => r.TypeId == TypeId) + 1}_{Guid.NewGuid():N}"[..40];
        plan.RateCurves.Rows.Add(new RateCurveRow
        {
            Id = id,
            TypeId = TypeId,
            Label = label,
            SortOrder = plan.RateCurves.Rows.Count(r => r.TypeId == TypeId),
        });
        return id;
    }

    private static void ImportYearValuesFromSheetElement(
        PlanState plan,
        XElement sheetEl,
        string curveLabel,
        ICollection<string> warnings)
    {
        var curveId = GetOrCreateCurveByLabel(plan, curveLabel);
        // A Values container is preferred over Rows; with neither, the curve exists but gets no
        // values.
        var container = sheetEl.Element("Values") ?? sheetEl.Element("Rows");
        if (container == null)
            return;

        foreach (var rowEl in container.Elements())
        {
            foreach (var cell in rowEl.Elements())
            {
                // The col attribute wins over year whenever it is present, so a non-numeric col
                // skips the cell even when year is valid.
                var yearAttr = cell.Attribute("col")?.Value ?? cell.Attribute("year")?.Value;
                if (!int.TryParse(yearAttr, out var calendarYear))
                    continue;

                // Value is the element's whole text content, trimmed; empty cells are skipped.
                var valRaw = cell.Value?.Trim() ?? "";
                if (string.IsNullOrEmpty(valRaw))
                    continue;

                // Same normalization and check as the Cells path: "3,75" is stored as "3.75", and
                // non-numeric text adds a warning.
                valRaw = valRaw.Replace(',', '.');
                if (!double.TryParse(valRaw, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
                {
                    warnings.Add($"LegacyVacancyCurveImport: ignorerar icke-numeriskt värde '{valRaw}' för år {calendarYear}.");
                    continue;
                }

                plan.Cells.Set("__procentkurvor__", curveId, calendarYear, valRaw);
            }
        }
    }

    private static void RemoveBootstrapStandardIfRealCurveExists(PlanState plan)
    {
        var bootstrap = plan.RateCurves.Rows.FirstOrDefault(r => r.Id == BootstrapCurveId);
        if (bootstrap == null)
            return;

        // The bootstrap row stays if any rate-curve row binding or any tab's vacancy selection
        // still names it.
        if (plan.RateCurves.RowBindings.Values.Any(v => string.Equals(v, BootstrapCurveId, StringComparison.Ordinal))
            || plan.VacancyCurveIdBySheet.Values.Any(v => string.Equals(v, BootstrapCurveId, StringComparison.Ordinal)))
            return;

        plan.RateCurves.Rows.Remove(bootstrap);
    }

    /// <summary>
    /// Trims tildes and then whitespace, so "~ Vakanskurvor ~" becomes "Vakanskurvor"; tildes
    /// inside the name remain.
    /// </summary>
    private static string StripTildes(string s) => s.Trim('~').Trim();
}
