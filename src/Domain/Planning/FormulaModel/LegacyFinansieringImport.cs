/*
 * Imports financing settings from a legacy prognosis XML root. The start year is derived from a
 * legacy Excel column index. When automatic BL calculation is enabled, the closing cash balance
 * UbLikvidaMedelTkr is picked from one of several sources. Apply sets the start year first because
 * every later lookup reads FinansieringStartYear, then recalculates the plan so computed results
 * exist. BLGoal then decides the route: a goal that looks like a percentage is answered only from
 * a reference CSV, while any other goal uses the recalculated cash-flow or balance-sheet results
 * and falls back to the goal itself as a tkr amount.
 */
using System.Xml.Linq;
using System.Globalization;
using System.IO;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Legacy Prognos XML finansiering: BL-beräkning samt startår från <c>BLStartYear</c>.
/// </summary>
public static class LegacyFinansieringImport
{
    private const string BalansrakningSheetTypeId = "balansrakning";
    private const string BalansrakningRowLikvidaMedel = "likvida_medel";

    /// <summary>
    /// Legacy Excel-kolumnindex för planens första år; <c>BLStartYear</c> räknas om till år utifrån detta.
    /// </summary>
    internal const int LegacyExcelFirstDataColumn = 3;
    /// <summary>
    /// Row id of the closing cash balance in the reference CSV's second column.
    /// </summary>
    private const string ReferenceCsvLikvidaMedelUbLegacyId = "Formula82";

    public static void Apply(PlanState plan, XElement root, CoreModel model, string? valuesPath = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(model);

        ApplyFinansieringStartYear(plan, root);

        // Without BLAuto only the start year is imported.
        if (!plan.Settings.BLAuto)
        {
            return;
        }

        var engine = new FormulaEngine(model);
        // Results must be computed before TryReadUbFromResults reads them.
        engine.Recalculate(plan, null);

        var blGoalLooksLikePercent = LooksLikeLegacyBlGoalIsPercent(plan.Settings.BLGoal);

        if (blGoalLooksLikePercent && TryReadUbFromReferenceCsv(valuesPath, plan.Settings.FinansieringStartYear, out var ubCsv))
        {
            plan.Settings.UbLikvidaMedelTkr = ubCsv;
            return;
        }

        // A percent-looking goal never reaches the results or tkr fallbacks below.
        if (blGoalLooksLikePercent)
        {
            // BLGoal ser ut som procent och CSV innehåller inte förväntat värde:
            // lämna UbLikvidaMedelTkr orörd.
            return;
        }

        if (TryReadUbFromResults(plan, out var ubFrozen))
        {
            plan.Settings.UbLikvidaMedelTkr = ubFrozen;
            return;
        }

        // Reached only for goals that do not look like percentages, so any positive BLGoal
        // succeeds here.
        if (TryBlGoalAsTkrFallback(plan.Settings.BLGoal, out var ubTkrFallback))
        {
            plan.Settings.UbLikvidaMedelTkr = ubTkrFallback;
        }
    }

    internal static void ApplyFinansieringStartYear(PlanState plan, XElement root)
    {
        var rawLegacyCol = ParseLegacyColumnIndex(root.Element("BLStartYear")?.Value);
        // A missing, unparseable, zero or negative column falls back to the plan's first year.
        if (rawLegacyCol <= 0)
        {
            plan.Settings.FinansieringStartYear = plan.Settings.FirstYear;
            return;
        }

        // Example: FirstYear 2024 and column 5 give 2026; column 2 gives 2023 and is clamped up to
        // 2024, and a year past the plan end is clamped to LastYear.
        int startYear = plan.Settings.FirstYear + rawLegacyCol - LegacyExcelFirstDataColumn;
        if (startYear < plan.Settings.FirstYear)
        {
            startYear = plan.Settings.FirstYear;
        }

        if (startYear > plan.Settings.LastYear)
        {
            startYear = plan.Settings.LastYear;
        }

        plan.Settings.FinansieringStartYear = startYear;
    }

    /// <summary>Likvida medel vid slutet av valt basår – från sheet <c>kassaflodesanalys</c>, annars balansräkningen.</summary>
    internal static bool TryReadUbFromResults(PlanState plan, out double ub)
    {
        ub = 0;
        // A start year of 0 or less falls back to FirstYear; a year outside the plan returns
        // false.
        var y = plan.Settings.FinansieringStartYear > 0 ? plan.Settings.FinansieringStartYear : plan.Settings.FirstYear;
        if (y < plan.Settings.FirstYear || y > plan.Settings.LastYear)
        {
            return false;
        }

        var kassa = plan.Sheets.FirstOrDefault(s => string.Equals(s.SheetTypeId, "kassaflodesanalys", StringComparison.OrdinalIgnoreCase));
        if (kassa is not null)
        {
            var fromKassa = plan.Results.GetValue(kassa.Id, "likvida_medel_ub", y);
            // A non-finite cash-flow value falls through to the balance sheet's likvida_medel row.
            if (IsUsableUbValue(fromKassa))
            {
                ub = fromKassa;
                return true;
            }
        }

        var bal = plan.Sheets.FirstOrDefault(s => string.Equals(s.SheetTypeId, BalansrakningSheetTypeId, StringComparison.OrdinalIgnoreCase));
        if (bal is null)
        {
            return false;
        }

        var fromBal = plan.Results.GetValue(bal.Id, BalansrakningRowLikvidaMedel, y);
        if (!IsUsableUbValue(fromBal))
        {
            return false;
        }

        ub = fromBal;
        return true;
    }

    /// <summary>
    /// Gammal Excel-XML med <c>BLAuto</c>: <c>BLGoal</c> är ofta en målprocentsats (låga värden),
    /// medan <see cref="PlanSettings.UbLikvidaMedelTkr" /> ska ligga i tkr.
    /// </summary>
    internal static bool LooksLikeLegacyBlGoalIsPercent(double blGoal)
    {
        if (blGoal <= 0)
        {
            return false;
        }

        // Goals between 0 and 1 are read as fractions, e.g. 0.3.
        if (blGoal > 0 && blGoal < 1)
        {
            return true;
        }

        // Goals up to 100 count as percent when within 0.051 of a one-decimal value, e.g. 12.5;
        // 150 does not and takes the tkr routes.
        return blGoal <= 100 &&
               Math.Abs(blGoal - Math.Round(blGoal, 1, MidpointRounding.AwayFromZero)) < 0.051;
    }

    /// <summary>Använd BL-mål i tkr endast när värdet uppenbarligen inte ser ut som procent i XML.</summary>
    internal static bool TryBlGoalAsTkrFallback(double blGoal, out double ub)
    {
        ub = 0;
        if (blGoal <= 0 || LooksLikeLegacyBlGoalIsPercent(blGoal))
        {
            return false;
        }

        ub = blGoal;
        return true;
    }

    /// <summary>Läser likvida medel UB för angivet år ur en referens-CSV (kassaflödesanalysens rad <c>Formula82</c>).</summary>
    internal static bool TryReadUbFromReferenceCsv(string? valuesPath, int year, out double ub)
    {
        ub = 0;
        // Returns false without reading when no path is given, the file is missing, or the year is
        // not positive.
        if (string.IsNullOrWhiteSpace(valuesPath) || !File.Exists(valuesPath) || year <= 0)
        {
            return false;
        }

        // Fields used: 0 sheet tab, 1 legacy row id, 3 year, 4 amount; rows with fewer than five
        // fields are skipped.
        foreach (var parts in ReadReferenceCsvDataLines(valuesPath))
        {
            if (parts.Length < 5)
            {
                continue;
            }

            var tab = parts[0].Trim();
            if (!IsKassaflodesanalysTab(tab))
            {
                continue;
            }

            if (!parts[1].Trim().Equals(ReferenceCsvLikvidaMedelUbLegacyId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!int.TryParse(parts[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var colYear) || colYear != year)
            {
                continue;
            }

            // The first row matching tab, id and year decides the result, so an unreadable amount
            // ends the search with false.
            if (!TryParseReferenceCsvAmount(parts[4], out var amount))
            {
                return false;
            }

            if (!IsUsableUbValue(amount))
            {
                return false; // t.ex. NoInput – kolumn saknas i export
            }

            ub = amount;
            return true;
        }

        return false;
    }

    private static IEnumerable<string[]> ReadReferenceCsvDataLines(string path)
    {
        // The first line is treated as a header and skipped.
        var first = true;
        foreach (var line in File.ReadLines(path))
        {
            if (first)
            {
                first = false;
                continue;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            yield return ParseCsvLine(line);
        }
    }

    private static string[] ParseCsvLine(string line)
    {
        // Kommaseparerade fält, citattecken skyddar kommatecken inom fält.
        var list = new List<string>();
        var sb = new System.Text.StringBuilder();
        var inQuotes = false;
        foreach (var ch in line)
        {
            // Quote characters toggle quoting and are dropped, so a,"1 234,5",x gives three
            // fields; fields are not trimmed.
            if (ch == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (ch == ',' && !inQuotes)
            {
                list.Add(sb.ToString());
                sb.Clear();
                continue;
            }

            sb.Append(ch);
        }

        list.Add(sb.ToString());
        return list.ToArray();
    }

    private static bool TryParseReferenceCsvAmount(string raw, out double val)
    {
        val = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Plain spaces are removed first, so "1 234,5" becomes "1234,5" and parses in sv-SE as
        // 1234.5. Attempts then run in order: sv-SE, invariant for comma-only text, and invariant
        // with commas turned into dots.
        var t = raw.Trim().Replace(" ", "");
        if (double.TryParse(t, NumberStyles.Any, CultureInfo.GetCultureInfo("sv-SE"), out val))
        {
            return true;
        }

        if (t.Contains(',') && !t.Contains('.') && double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out val))
        {
            return true;
        }

        t = t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
    }

    private static bool IsKassaflodesanalysTab(string tab)
    {
        // Matches the tab name by two case-insensitive fragments, so the letter between them may
        // vary.
        return tab.Contains("Kassafl", StringComparison.OrdinalIgnoreCase) &&
               tab.Contains("desanalys", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// NaN and infinities are rejected; any finite value, including 0 and negatives, is accepted.
    /// </summary>
    private static bool IsUsableUbValue(double val) => !double.IsNaN(val) && !double.IsInfinity(val);

    private static int ParseLegacyColumnIndex(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0;
        }

        // Unparseable text gives 0, which the caller treats the same as a missing column.
        if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
        {
            return 0;
        }

        return idx;
    }
}
