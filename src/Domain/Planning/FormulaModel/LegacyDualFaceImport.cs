/*
 * Imports buffered legacy CSV cells for paired legacy ids (a compact id and a canonical id) into
 * the plan's cell store. Apply gives each "ao" and "vagn" sheet the buffer entries whose sheet
 * label matches it. ApplyForSheet collapses those entries into a map keyed by legacy id and year.
 * ApplyMergedDualFace then walks every pair, resolves the target row through the caller's
 * resolveRowId, and picks a writer based on which side has values, the row type and the sheet
 * type. Writers either copy strings as they are, turn compact totals into a first value plus
 * yearly percentages, or rebuild totals from a base value plus percentages, converting between tkr
 * and kr/m² on vagn sheets.
 */
using System.Globalization;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Apply merged legacy dual-face CSV cells (compact id or canonical id) onto the current plan.
/// </summary>
public static class LegacyDualFaceImport
{
    /// <summary>Legacy id pairs: compact id → canonical (dual-face) id.</summary>
    public static readonly IReadOnlyDictionary<string, string> CompactToCanonicalLegacyId =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Value3"] = "Value157",
            ["Value4"] = "Value158",
            ["Value5"] = "Value159",
            ["Value6"] = "Value160",
            ["Value7"] = "Value161",
            ["Value8"] = "Value162",
            ["Value9"] = "Value163",
            ["Value130"] = "Value164",
            ["Value134"] = "Value165",
            ["Value97"] = "Value179",
            ["Value98"] = "Value180",
            ["Value13"] = "Value166",
            ["Value14"] = "Value167",
            ["Value20"] = "Value168",
            ["Value19"] = "Value169",
            ["Value17"] = "Value170",
            ["Value15"] = "Value171",
            ["Value18"] = "Value172",
            ["Value16"] = "Value173",
            ["Value24"] = "Value174",
            ["Value21"] = "Value175",
            ["Value23"] = "Value176",
            ["Value22"] = "Value177",
            ["Value131"] = "Value178",
        };

    /// <summary>Vagn rows whose compact tkr values are converted to kr/m² on import.</summary>
    private static readonly HashSet<string> VagnHyresintakterCompactTkrToDualFaceRows = new(StringComparer.Ordinal)
    {
        "hyresbortfall_lokaler",
        "hyresbortfall_ovriga",
        "ovriga_intakter_hyresgaster",
        "resultat_forsaljning_fastigheter",
    };

    /// <summary>All compact and canonical legacy ids from <see cref="CompactToCanonicalLegacyId"/>.</summary>
    private static readonly HashSet<string> AllDualFaceLegacyIds = BuildAllDualFaceIds();

    /// <summary>
    /// True only for the four row ids in the set; the compact-only and both-sides vagn branches use
    /// it to decide whether compact totals go through area conversion.
    /// </summary>
    private static bool VagnCompactOnlyNeedsDualFaceConversion(string rowId) =>
        VagnHyresintakterCompactTkrToDualFaceRows.Contains(rowId);

    /// <summary>
    /// Puts both keys and values into one set so IsDualFaceLegacyId can test either side of a pair
    /// with a single lookup. Static initializers run in textual order, so the dictionary above is
    /// already filled when this runs.
    /// </summary>
    private static HashSet<string> BuildAllDualFaceIds()
    {
        var s = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kv in CompactToCanonicalLegacyId)
        {
            s.Add(kv.Key);
            s.Add(kv.Value);
        }
        return s;
    }

    /// <summary>
    /// Ordinal, case-sensitive match against either side of any pair.
    /// </summary>
    public static bool IsDualFaceLegacyId(string legacyId) => AllDualFaceLegacyIds.Contains(legacyId);

    /// <summary>Sum two legacy numeric strings for merge; returns the other side if one is empty, and the incoming value if either is non-numeric.</summary>
    public static string MergeVagnNumericValue(string existing, string incoming)
    {
        // Incoming is trimmed before the empty test, so a whitespace-only incoming returns
        // existing unchanged (or "" when existing is null).
        var trimmedIncoming = incoming.Trim();
        if (string.IsNullOrEmpty(trimmedIncoming))
            return existing ?? "";
        if (string.IsNullOrEmpty(existing))
            return trimmedIncoming;
        // Only the incoming side is trimmed here; if the two sides parse to 1.5 and 2, the result
        // is "3.5" in invariant G15 form.
        if (LegacyCsvNumber.TryParse(existing, out var a) && LegacyCsvNumber.TryParse(trimmedIncoming, out var b))
            return (a + b).ToString("G15", CultureInfo.InvariantCulture);
        // If either side is non-numeric, the existing value is dropped rather than combined.
        return trimmedIncoming;
    }

    /// <summary>
    /// Rejects a null plan, model or resolveRowId; an empty buffer returns without touching the
    /// plan. Every "ao" sheet is processed before any "vagn" sheet. Each sheet receives only the
    /// entries whose trimmed sheet key equals its trimmed label, ignoring case. Entries that match
    /// no sheet are ignored, and entries whose label matches several sheets are applied to each of
    /// them. Vagn sheets also pass their own StartYear, which becomes the base year for
    /// start-year-sensitive rows.
    /// </summary>
    public static void Apply(
        PlanState plan,
        CoreModel model,
        IReadOnlyDictionary<(string Sheet, string RowId, int Year), string> buffer,
        Func<string, string?, string?> resolveRowId,
        ICollection<string>? warnings = null,
        IReadOnlyDictionary<string, bool>? visasByLegacyId = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(resolveRowId);
        if (buffer.Count == 0)
            return;

        foreach (var aoSheet in plan.Sheets.Where(s => s.SheetTypeId == "ao").ToList())
        {
            var label = aoSheet.Label.Trim();
            // The whole buffer is scanned once per sheet, so the cost grows with sheets times
            // entries.
            var slice = buffer.Where(kv => string.Equals(kv.Key.Sheet.Trim(), label, StringComparison.OrdinalIgnoreCase)).ToList();
            if (slice.Count == 0)
                continue;
            ApplyForSheet(
                plan,
                model,
                slice.ToDictionary(k => k.Key, k => k.Value),
                aoSheet.Id,
                "ao",
                plan.Settings.FirstYear,
                null,
                resolveRowId,
                warnings,
                mergeAcrossTabs: false,
                visasByLegacyId);
        }

        foreach (var vagnSheet in plan.Sheets.Where(s => s.SheetTypeId == "vagn"))
        {
            var label = vagnSheet.Label.Trim();
            var slice = buffer.Where(kv => string.Equals(kv.Key.Sheet.Trim(), label, StringComparison.OrdinalIgnoreCase)).ToList();
            if (slice.Count == 0)
                continue;
            ApplyForSheet(
                plan,
                model,
                slice.ToDictionary(k => k.Key, k => k.Value),
                vagnSheet.Id,
                "vagn",
                plan.Settings.FirstYear,
                vagnSheet.StartYear,
                resolveRowId,
                warnings,
                mergeAcrossTabs: false,
                visasByLegacyId);
        }
    }

    /// <summary>
    /// Drops the sheet part of each key, so entries for the same legacy id and year can collide if
    /// their labels differ only in case or surrounding whitespace. Without mergeAcrossTabs, the
    /// entry enumerated last wins. With it, numeric values are summed through
    /// MergeVagnNumericValue.
    /// </summary>
    private static void ApplyForSheet(
        PlanState plan,
        CoreModel model,
        IReadOnlyDictionary<(string Sheet, string RowId, int Year), string> slice,
        string sheetId,
        string sheetTypeId,
        int planFirstYear,
        int? sheetStartYear,
        Func<string, string?, string?> resolveRowId,
        ICollection<string>? warnings,
        bool mergeAcrossTabs,
        IReadOnlyDictionary<string, bool>? visasByLegacyId)
    {
        // Keys here are still legacy ids; they are only resolved to model rows in
        // ApplyMergedDualFace.
        var merged = new Dictionary<(string Legacy, int Year), string>();
        foreach (var kv in slice)
        {
            var ck = (kv.Key.RowId, kv.Key.Year);
            if (mergeAcrossTabs)
            {
                if (merged.TryGetValue(ck, out var prev))
                    merged[ck] = MergeVagnNumericValue(prev, kv.Value);
                else
                    merged[ck] = kv.Value.Trim();
            }
            else
                merged[ck] = kv.Value.Trim();
        }

        ApplyMergedDualFace(plan, model, merged, sheetId, sheetTypeId, planFirstYear, sheetStartYear, resolveRowId, warnings, visasByLegacyId);
    }

    /// <summary>
    /// Handles pairs in the dictionary's enumeration order. Each pair resolves its detail legacy id
    /// to a row, and the row must exist in the model as "input" or "input_formula". The branch then
    /// depends on the data: canonical values only, compact values only, or both. With both, an
    /// input row chooses a side, and an input_formula row either takes compact totals or falls back
    /// to the canonical copy. A later pair that resolves to an already written row is skipped in
    /// the canonical-only and fallback branches, but the other branches write again.
    /// </summary>
    private static void ApplyMergedDualFace(
        PlanState plan,
        CoreModel model,
        IReadOnlyDictionary<(string Legacy, int Year), string> merged,
        string sheetId,
        string sheetTypeId,
        int planFirstYear,
        int? sheetStartYear,
        Func<string, string?, string?> resolveRowId,
        ICollection<string>? warnings,
        IReadOnlyDictionary<string, bool>? visasByLegacyId)
    {
        // Writers iterate these plan years, so buffer values for years outside the plan are never
        // written.
        var years = plan.Settings.Years.ToList();
        // Entries are "sheetId|rowId", so two pairs that resolve to the same row share one entry.
        var written = new HashSet<string>(StringComparer.Ordinal);

        foreach (var compactId in CompactToCanonicalLegacyId.Keys)
        {
            var detailLegacyId = ResolveDetailLegacyId(compactId, sheetTypeId, resolveRowId);
            // Only the detail id is resolved; the compact id is looked up in the merged data but
            // never mapped to a row.
            var rowId = resolveRowId(detailLegacyId, sheetTypeId);
            if (rowId == null)
                continue;
            if (!TryGetRowDefinition(model, sheetTypeId, rowId, out var rowDef))
                continue;

            // Any other row type is left untouched even when the buffer has values for it.
            var isInputRow = rowDef.Type is "input_formula" or "input";

            if (!isInputRow)
                continue;

            var writeKey = $"{sheetId}|{rowId}";
            var compactSeries = CollectSeries(merged, compactId);
            var canonicalSeries = CollectSeries(merged, detailLegacyId);
            // Whitespace-only strings count as absent on both sides; "0" counts as present.
            var hasCanonical = canonicalSeries.Values.Any(v => !string.IsNullOrWhiteSpace(v));
            var hasCompact = compactSeries.Values.Any(v => !string.IsNullOrWhiteSpace(v));
            if (!hasCanonical && !hasCompact)
                continue;

            // On vagn sheets the Value97 pair is imported only when it has compact values;
            // canonical-only data for it is dropped.
            if (sheetTypeId == "vagn"
                && compactId == "Value97"
                && !hasCompact)
                continue;

            // Example: with plan first year 2024 and sheet start year 2026, a vagn row in a
            // start-year-sensitive section uses 2026, and every other row uses 2024.
            var sheetBaseYear = sheetStartYear ?? planFirstYear;
            var rowBaseYear = sheetTypeId == "vagn" && IsVagnRowStartYearSensitive(model, rowId)
                ? sheetBaseYear
                : planFirstYear;

            // Canonical-only: input rows with a dual-face canonical id hold a base value plus
            // percentages and are rebuilt into totals. Any other row gets a plain copy.
            if (hasCanonical && !hasCompact)
            {
                if (written.Contains(writeKey))
                    continue;
                if (rowDef.Type == "input" && IsDualFaceCanonical(detailLegacyId))
                {
                    if (sheetTypeId == "vagn")
                        WriteVagnCanonicalKrKvmPercentToTkr(plan, sheetId, rowId, canonicalSeries, rowBaseYear, years, warnings);
                    else
                        WriteAoCanonicalTkrPercentToTkr(plan, sheetId, rowId, canonicalSeries, planFirstYear, years, warnings);
                }
                else
                    WriteSeries(plan, sheetId, rowId, canonicalSeries, years);

                written.Add(writeKey);
                continue;
            }

            // Compact-only: input rows get a plain copy unless every value is zero or blank.
            // Input_formula rows with real values become a first value plus percentages on ao
            // sheets. On the four vagn conversion rows they are converted by area, or copied when
            // the id is flagged as plain kr or the area is not positive.
            if (hasCompact && !hasCanonical)
            {
                if (rowDef.Type == "input")
                {
                    if (CompactSeriesIsAllZeroOrEmpty(compactSeries))
                        continue;
                    WriteSeries(plan, sheetId, rowId, compactSeries, years, ShouldSkipZerosForPlainCompact(compactId));
                    written.Add(writeKey);
                    continue;
                }

                if (rowDef.Type == "input_formula" && CompactSeriesIsAllZeroOrEmpty(compactSeries))
                    continue;

                if (sheetTypeId == "ao")
                    WriteAoVariantFromCompactTotals(plan, sheetId, rowId, compactSeries, planFirstYear, warnings);
                else if (VagnCompactOnlyNeedsDualFaceConversion(rowId))
                {
                    var isPlainKrCompact = IsPlainKrVisas(visasByLegacyId, compactId, detailLegacyId);
                    // Area is read at the row's base year. With no area, a kr/m² figure cannot be
                    // derived, so the tkr totals are copied unchanged.
                    if (isPlainKrCompact || GetAreaForRow(plan, sheetId, rowId, rowBaseYear) <= 0)
                        WriteSeries(plan, sheetId, rowId, compactSeries, years, isPlainKrCompact && ShouldSkipZerosForPlainCompact(compactId));
                    else
                        WriteVagnVariantFromCompactTotals(plan, sheetId, rowId, compactSeries, rowBaseYear, years, warnings);
                }
                else
                    WriteSeries(plan, sheetId, rowId, compactSeries, years);

                written.Add(writeKey);
                continue;
            }

            // Both sides on an input row: canonical wins only when compact has just the base year
            // and canonical has later years. Otherwise the compact series is copied, overwriting
            // any earlier write to the row.
            if (rowDef.Type == "input")
            {
                if (ShouldPreferCanonicalAoInputDualFace(compactSeries, canonicalSeries, rowBaseYear, compactId))
                {
                    if (sheetTypeId == "vagn" && IsDualFaceCanonical(detailLegacyId))
                        WriteVagnCanonicalKrKvmPercentToTkr(plan, sheetId, rowId, canonicalSeries, rowBaseYear, years, warnings);
                    else
                        WriteAoCanonicalTkrPercentToTkr(plan, sheetId, rowId, canonicalSeries, planFirstYear, years, warnings);
                }
                else
                    WriteSeries(plan, sheetId, rowId, compactSeries, years, ShouldSkipZerosForPlainCompact(compactId));

                written.Add(writeKey);
                continue;
            }

            // Both sides on an ao input_formula row: compact totals win when canonical has no
            // nonzero value at the earliest nonzero compact year.
            if (hasCompact && hasCanonical && sheetTypeId == "ao" && rowDef.Type == "input_formula"
                && ShouldPreferCompactAoTkrDualFace(compactSeries, canonicalSeries, planFirstYear))
            {
                WriteAoVariantFromCompactTotals(plan, sheetId, rowId, compactSeries, planFirstYear, warnings);
                written.Add(writeKey);
                continue;
            }

            // Both sides on a vagn conversion row: compact wins when a compact value has no
            // nonzero canonical value in its year or is more than twice it in size, or by the same
            // earliest-year test as ao.
            if (hasCompact && hasCanonical && sheetTypeId == "vagn" && rowDef.Type == "input_formula"
                && VagnCompactOnlyNeedsDualFaceConversion(rowId)
                && (ShouldPreferCompactVagnTkrDualFace(compactSeries, canonicalSeries)
                    || ShouldPreferCompactAoTkrDualFace(compactSeries, canonicalSeries, rowBaseYear)))
            {
                var isPlainKrCompact = IsPlainKrVisas(visasByLegacyId, compactId, detailLegacyId);
                if (isPlainKrCompact || GetAreaForRow(plan, sheetId, rowId, rowBaseYear) <= 0)
                    WriteSeries(plan, sheetId, rowId, compactSeries, years, isPlainKrCompact && ShouldSkipZerosForPlainCompact(compactId));
                else
                    WriteVagnVariantFromCompactTotals(plan, sheetId, rowId, compactSeries, rowBaseYear, years, warnings);
                written.Add(writeKey);
                continue;
            }

            // Fallback: the canonical strings are copied as they are unless a previous pair
            // already wrote this row.
            if (written.Contains(writeKey))
                continue;

            WriteSeries(plan, sheetId, rowId, canonicalSeries, years);
            written.Add(writeKey);
        }
    }

    /// <summary>On vagn sheets Value134 maps to Value179 when that row resolves; otherwise the canonical id is used.</summary>
    private static string ResolveDetailLegacyId(string compactId, string sheetTypeId, Func<string, string?, string?> resolveRowId)
    {
        // The Value179 redirect applies only when the caller can resolve Value179 on vagn;
        // otherwise the dictionary's canonical id is used.
        if (sheetTypeId == "vagn" && compactId == "Value134" && resolveRowId("Value179", "vagn") is not null)
            return "Value179";
        // The indexer throws for an unknown key, but callers pass only dictionary keys.
        return CompactToCanonicalLegacyId[compactId];
    }

    /// <summary>
    /// Skips years that are missing or blank, so those cells keep whatever the plan already held.
    /// Values are trimmed and stored as strings without parsing, so text and formulas pass through
    /// unchanged. With skipNumericZeros, values parsing within 1e-12 of zero are also skipped.
    /// </summary>
    private static void WriteSeries(
        PlanState plan,
        string sheetId,
        string rowId,
        Dictionary<int, string> series,
        IReadOnlyList<int> years,
        bool skipNumericZeros = false)
    {
        foreach (var y in years)
        {
            if (!series.TryGetValue(y, out var v) || string.IsNullOrWhiteSpace(v))
                continue;
            var t = v.Trim();
            if (skipNumericZeros && TryParseDouble(t, out var zc) && Math.Abs(zc) < 1e-12)
                continue;
            plan.Cells.Set(sheetId, rowId, y, t);
        }
    }

    /// <summary>Preserves legacy "empty" vs measured zero semantics on base-year-only compact totals.</summary>
    private static bool ShouldSkipZerosForPlainCompact(string compactLegacyId) =>
        compactLegacyId is "Value134" or "Value97";

    /// <summary>
    /// Converts a series of totals into the first nonzero total followed by percentage changes.
    /// Example: 100, 110, 99 become 100, 10, -10. Zeros before the first nonzero year and
    /// unparsable values are skipped. If the previous total is zero (for example 100, 0, 50 gives
    /// 100, -100, then a warning), no percentage is written and the new total becomes the
    /// reference.
    /// </summary>
    private static void WriteAoVariantFromCompactTotals(
        PlanState plan,
        string sheetId,
        string rowId,
        Dictionary<int, string> tSeries,
        int firstYear,
        ICollection<string>? warnings)
    {
        var yearsOrdered = plan.Settings.Years.OrderBy(y => y).ToList();
        var nonzeroYears = yearsOrdered.Where(y => tSeries.TryGetValue(y, out var s)
                                                   && !string.IsNullOrWhiteSpace(s) && TryParseDouble(s, out var v)
                                                   && Math.Abs(v) > 1e-12).ToList();
        // Counts only years in the plan settings; exactly one nonzero year makes the row a single
        // constant.
        var isPlainAoConstant = nonzeroYears.Count == 1;

        double? prevT = null;
        var wroteAnyVariantPct = false;

        foreach (var y in yearsOrdered)
        {
            if (!tSeries.TryGetValue(y, out var raw) || string.IsNullOrWhiteSpace(raw) || !TryParseDouble(raw, out var t))
                continue;

            if (prevT == null)
            {
                if (Math.Abs(t) < 1e-12)
                    continue;
                plan.Cells.Set(sheetId, rowId, y, FormatInvariant(t));
                prevT = t;
                // A constant writes its value once and stops, leaving later years untouched.
                if (isPlainAoConstant)
                    break;
                continue;
            }

            if (Math.Abs(prevT.Value) < 1e-12)
            {
                if (Math.Abs(t) > 1e-12 && warnings != null)
                    warnings.Add($"AO rad {rowId} år {y}: kan inte härleda procent från kompakt rad (föregående år är 0); hoppar över.");
                prevT = t;
                continue;
            }

            var pct = (t / prevT.Value - 1.0) * 100.0;
            plan.Cells.Set(sheetId, rowId, y, FormatInvariant(pct));
            wroteAnyVariantPct = true;
            prevT = t;
        }

        // The row is marked plain input when it holds a single constant, or when a first value was
        // written but no percentage followed.
        if (isPlainAoConstant || (!wroteAnyVariantPct && prevT != null))
            plan.SetAoRowPlainInput(sheetId, rowId, true);
    }

    /// <summary>
    /// Uses the same pattern as the ao variant, except the first value is stored in kr/m². Example:
    /// 500 tkr over 2000 m² gives 500 × 1000 / 2000 = 250. Area is read for the year of the first
    /// nonzero total. Percentages that follow do not depend on area. A single-constant series is
    /// written as its tkr value without conversion.
    /// </summary>
    private static void WriteVagnVariantFromCompactTotals(
        PlanState plan,
        string sheetId,
        string rowId,
        Dictionary<int, string> tSeries,
        int baseYear,
        IReadOnlyList<int> years,
        ICollection<string>? warnings)
    {
        var yearsOrdered = years.OrderBy(y => y).ToList();
        var nonzeroYears = yearsOrdered.Where(y => tSeries.TryGetValue(y, out var s)
                                                   && !string.IsNullOrWhiteSpace(s) && TryParseDouble(s, out var v)
                                                   && Math.Abs(v) > 1e-12).ToList();
        var isPlainVagnConstant = nonzeroYears.Count == 1;

        double? prevT = null;
        foreach (var y in yearsOrdered)
        {
            if (!tSeries.TryGetValue(y, out var raw) || string.IsNullOrWhiteSpace(raw) || !TryParseDouble(raw, out var t))
                continue;
            if (prevT == null)
            {
                if (Math.Abs(t) < 1e-12)
                    continue;
                var area = GetAreaForRow(plan, sheetId, rowId, y);
                if (isPlainVagnConstant || (area <= 0))
                {
                    // With no area, the raw tkr value is stored; a warning is added only when the
                    // series is not a single constant.
                    if (area <= 0 && !isPlainVagnConstant && warnings != null)
                        warnings.Add($"Vagn rad {rowId} år {y}: yta är 0 — kan inte konvertera kompakt belopp till kr/m².");
                    plan.Cells.Set(sheetId, rowId, y, FormatInvariant(t));
                }
                else
                {
                    var krM2 = (t * 1000.0) / area;
                    plan.Cells.Set(sheetId, rowId, y, FormatInvariant(krM2));
                }

                prevT = t;
                if (isPlainVagnConstant)
                    break;
                continue;
            }

            if (Math.Abs(prevT.Value) < 1e-12)
            {
                if (Math.Abs(t) > 1e-12 && warnings != null)
                    warnings.Add($"Vagn rad {rowId} år {y}: kan inte härleda procent från kompakt rad (föregående år är 0); hoppar över.");
                prevT = t;
                continue;
            }

            var pct = (t / prevT.Value - 1.0) * 100.0;
            plan.Cells.Set(sheetId, rowId, y, FormatInvariant(pct));
            prevT = t;
        }
    }

    /// <summary>
    /// Reads area cells on the same sheet for the given year; blank or unparsable cells count as 0.
    /// The result reflects whatever those cells hold when the call is made.
    /// </summary>
    private static double GetAreaForRow(PlanState plan, string sheetId, string rowId, int year)
    {
        // These rows use only the boa area cells.
        if (IsBoaRow(rowId))
        {
            return ParseDouble(plan.Cells.Get(sheetId, "boa_forandrad", year)) +
                   ParseDouble(plan.Cells.Get(sheetId, "boa_befintlig", year));
        }

        // These rows use only the loa area cells.
        if (IsLoaRow(rowId))
        {
            return ParseDouble(plan.Cells.Get(sheetId, "loa_forandrad", year)) +
                   ParseDouble(plan.Cells.Get(sheetId, "loa_befintlig", year));
        }

        // Every other row uses the sum of all four area cells.
        return ParseDouble(plan.Cells.Get(sheetId, "boa_forandrad", year)) +
               ParseDouble(plan.Cells.Get(sheetId, "loa_forandrad", year)) +
               ParseDouble(plan.Cells.Get(sheetId, "boa_befintlig", year)) +
               ParseDouble(plan.Cells.Get(sheetId, "loa_befintlig", year));
    }

    private static bool IsBoaRow(string rowId) =>
        rowId is "bostadsintakter" or "hyresbortfall_bostader" or "rabatter";

    private static bool IsLoaRow(string rowId) =>
        rowId is "lokalintakter" or "hyresbortfall_lokaler";

    /// <summary>
    /// Returns the first row with this id across sections in order. It returns false when the sheet
    /// type is missing or has no sections, in which case rowDef is left null.
    /// </summary>
    private static bool TryGetRowDefinition(CoreModel model, string sheetTypeId, string rowId, out RowDefinition rowDef)
    {
        rowDef = null!;
        if (!model.SheetTypes.TryGetValue(sheetTypeId, out var st) || st.Sections is null)
            return false;
        foreach (var sec in st.Sections)
            foreach (var r in sec.Rows)
                if (r.Id == rowId)
                {
                    rowDef = r;
                    return true;
                }

        return false;
    }

    private static bool IsDualFaceCanonical(string legacyId) =>
        CompactToCanonicalLegacyId.Values.Contains(legacyId);

    // Värdeserien lagras i kr/m²; detaljbladet visar tkr (kr/m² × yta / 1000).
    private static void WriteVagnCanonicalKrKvmPercentToTkr(PlanState plan, string sheetId, string rowId,
        Dictionary<int, string> series, int baseYear, IReadOnlyList<int> years, ICollection<string>? warnings)
    {
        // Only the base-year value is treated as kr/m² and converted: 250 × 2000 / 1000 = 500 tkr.
        // Later values are percentages compounded on the last written total, so 4% then gives 520.
        // Missing years write nothing and do not break the chain. Years before the base year, or
        // all years when base-year area is not positive, have no starting total and are skipped,
        // with a warning for nonzero values.
        var yearsOrdered = years.OrderBy(y => y).ToList();
        double? tkrPrev = null;

        foreach (var y in yearsOrdered)
        {
            if (!series.TryGetValue(y, out var raw) || string.IsNullOrWhiteSpace(raw) || !TryParseDouble(raw, out var v))
                continue;

            if (y == baseYear)
            {
                var area = GetAreaForRow(plan, sheetId, rowId, y);
                if (area <= 0)
                {
                    warnings?.Add($"Vagn rad {rowId} år {y}: yta är 0 — kan inte konvertera kanonisk kr/m² till tkr.");
                    continue;
                }
                var tkr = v * area / 1000.0;
                plan.Cells.Set(sheetId, rowId, y, FormatInvariant(tkr));
                tkrPrev = tkr;
                continue;
            }

            if (tkrPrev == null)
            {
                if (Math.Abs(v) > 1e-12)
                    warnings?.Add($"Vagn rad {rowId} år {y}: kanonisk serie har %-värde men basår saknas.");
                continue;
            }

            var next = tkrPrev.Value * (1.0 + v / 100.0);
            plan.Cells.Set(sheetId, rowId, y, FormatInvariant(next));
            tkrPrev = next;
        }
    }

    private static void WriteAoCanonicalTkrPercentToTkr(PlanState plan, string sheetId, string rowId,
        Dictionary<int, string> series, int firstYear, IReadOnlyList<int> years, ICollection<string>? warnings)
    {
        // Years before firstYear are ignored. The first year must hold a number or a formula to
        // start the chain.
        var yearsOrdered = years.OrderBy(y => y).ToList();
        double? tkrPrev = null;

        foreach (var y in yearsOrdered)
        {
            if (y < firstYear)
                continue;

            var hasRaw = series.TryGetValue(y, out var raw);
            var nonBlank = hasRaw && !string.IsNullOrWhiteSpace(raw);

            if (y == firstYear)
            {
                if (nonBlank)
                {
                    // A formula is stored verbatim and evaluated with an empty EvalContext to get
                    // the starting total. If evaluation fails, a warning is added and later years
                    // have no base.
                    if (UserCellFormula.TryGetExpression(raw!, out var expr))
                    {
                        plan.Cells.Set(sheetId, rowId, y, raw!.Trim());
                        var ev = FormulaEvaluator.EvalFormula(expr, new EvalContext());
                        if (ev.Error != CellError.None)
                            warnings?.Add($"AO rad {rowId} år {y}: kanonisk basår-formel kunde inte evalueras vid import.");
                        else
                            tkrPrev = ev.Value;
                    }
                    else if (TryParseDouble(raw!, out var b1))
                    {
                        plan.Cells.Set(sheetId, rowId, y, FormatInvariant(b1));
                        tkrPrev = b1;
                    }
                }

                continue;
            }

            if (tkrPrev == null)
            {
                if (nonBlank && TryParseDouble(raw!, out var vPrev) && Math.Abs(vPrev) > 1e-12)
                    warnings?.Add($"AO rad {rowId} år {y}: kanonisk serie har %-värde men basår saknas.");
                continue;
            }

            // Blank or unparsable years count as 0%, so the previous total is carried forward and
            // written. Example: 100, 5, blank, 10 give 100, 105, 105, 115.5.
            var pct = !nonBlank
                ? 0.0
                : (TryParseDouble(raw!, out var vp) ? vp : 0.0);
            var next = tkrPrev.Value * (1.0 + pct / 100.0);
            plan.Cells.Set(sheetId, rowId, y, FormatInvariant(next));
            tkrPrev = next;
        }
    }

    /// <summary>
    /// Compares values year by year and ignores compact values below 1e-6. Example: compact 500
    /// against canonical 250 is not more than double and gives false, while 501 gives true. A
    /// compact value with no usable canonical value in the same year also gives true.
    /// </summary>
    private static bool ShouldPreferCompactVagnTkrDualFace(
        Dictionary<int, string> compactSeries,
        Dictionary<int, string> canonicalSeries)
    {
        foreach (var (y, cs) in compactSeries)
        {
            if (string.IsNullOrWhiteSpace(cs) || !TryParseDouble(cs, out var vCompact) || Math.Abs(vCompact) < 1e-6)
                continue;
            if (!canonicalSeries.TryGetValue(y, out var ds) || string.IsNullOrWhiteSpace(ds) || !TryParseDouble(ds, out var vCanon)
                || Math.Abs(vCanon) < 1e-6)
                return true;
            if (Math.Abs(vCompact) > Math.Abs(vCanon) * 2.0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A canonical-id entry decides on its own, even when it is false. The compact-id entry is used
    /// only when the canonical id is absent. A null or empty map gives false.
    /// </summary>
    private static bool IsPlainKrVisas(
        IReadOnlyDictionary<string, bool>? visasByLegacyId,
        string compactLegacyId,
        string canonicalLegacyId)
    {
        if (visasByLegacyId is null || visasByLegacyId.Count == 0)
            return false;
        if (visasByLegacyId.TryGetValue(canonicalLegacyId, out var canonPlain))
            return canonPlain;
        return visasByLegacyId.TryGetValue(compactLegacyId, out var compactPlain) && compactPlain;
    }

    private static bool ShouldPreferCompactAoTkrDualFace(
        Dictionary<int, string> compactSeries,
        Dictionary<int, string> canonicalSeries,
        int firstYear)
    {
        // The earliest year with a nonzero compact value. When there is none, FirstOrDefault
        // yields 0 and the method returns false.
        var baseYear = compactSeries
            .Where(kv => !string.IsNullOrWhiteSpace(kv.Value) && TryParseDouble(kv.Value, out var v) && Math.Abs(v) > 1e-6)
            .Select(kv => kv.Key)
            .OrderBy(y => y)
            .FirstOrDefault();
        if (baseYear == 0)
            return false;

        // Compact is preferred unless canonical has its own nonzero value in that same year.
        if (canonicalSeries.TryGetValue(baseYear, out var canonBase)
            && !string.IsNullOrWhiteSpace(canonBase)
            && TryParseDouble(canonBase, out var canonVal)
            && Math.Abs(canonVal) > 1e-6)
            return false;

        return true;
    }

    private static bool ShouldPreferCanonicalAoInputDualFace(
        Dictionary<int, string> compactSeries,
        Dictionary<int, string> canonicalSeries,
        int firstYear,
        string compactLegacyId)
    {
        // These two pairs always keep their compact value on input rows.
        if (compactLegacyId is "Value134" or "Value97")
            return false;
        if (!CompactSeriesIsBaseYearOnly(compactSeries, firstYear))
            return false;
        return CanonicalSeriesHasForecastValues(canonicalSeries, firstYear);
    }

    /// <summary>
    /// True only when firstYear holds a nonblank value and every other year is blank; a "0" in
    /// another year makes it false.
    /// </summary>
    private static bool CompactSeriesIsBaseYearOnly(Dictionary<int, string> series, int firstYear)
    {
        if (!series.TryGetValue(firstYear, out var b) || string.IsNullOrWhiteSpace(b))
            return false;
        foreach (var (yr, v) in series)
        {
            if (yr != firstYear && !string.IsNullOrWhiteSpace(v))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Only years after firstYear count; values in earlier years are ignored.
    /// </summary>
    private static bool CanonicalSeriesHasForecastValues(Dictionary<int, string> series, int firstYear)
    {
        foreach (var (yr, v) in series)
        {
            if (yr > firstYear && !string.IsNullOrWhiteSpace(v))
                return true;
        }

        return false;
    }

    /// <summary>
    /// An empty series counts as all-zero. A nonblank value that does not parse counts as content
    /// and returns false.
    /// </summary>
    private static bool CompactSeriesIsAllZeroOrEmpty(Dictionary<int, string> series)
    {
        if (series.Count == 0)
            return true;
        foreach (var (_, v) in series)
        {
            if (string.IsNullOrWhiteSpace(v))
                continue;
            if (!TryParseDouble(v, out var d))
                return false;
            if (Math.Abs(d) > 1e-12)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Scans the whole merged map for each call and matches the legacy id exactly, with ordinal
    /// comparison.
    /// </summary>
    private static Dictionary<int, string> CollectSeries(
        IReadOnlyDictionary<(string Legacy, int Year), string> merged,
        string legacyId)
    {
        var d = new Dictionary<int, string>();
        foreach (var kv in merged)
        {
            if (kv.Key.Legacy == legacyId)
                d[kv.Key.Year] = kv.Value;
        }

        return d;
    }

    private static bool TryParseDouble(string s, out double v)
    {
        if (LegacyCsvNumber.TryParse(s, out v))
            return true;
        return false;
    }

    /// <summary>
    /// Blank or unparsable input becomes 0, so missing area cells add nothing to the sum.
    /// </summary>
    private static double ParseDouble(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return 0;
        return TryParseDouble(s, out var v) ? v : 0;
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator; G15 keeps up to 15 significant
    /// digits, e.g. 1/3 gives "0.333333333333333".
    /// </summary>
    private static string FormatInvariant(double v) =>
        v.ToString("G15", CultureInfo.InvariantCulture);

    /// <summary>
    /// True only when the row appears in a vagn section flagged StartYearSensitive; rows in
    /// unflagged sections use the plan's first year.
    /// </summary>
    private static bool IsVagnRowStartYearSensitive(CoreModel model, string rowId)
    {
        if (!model.SheetTypes.TryGetValue("vagn", out var st) || st.Sections is null)
            return false;
        foreach (var sec in st.Sections)
        {
            if (!sec.StartYearSensitive)
                continue;
            foreach (var r in sec.Rows)
                if (r.Id == rowId)
                    return true;
        }

        return false;
    }
}
