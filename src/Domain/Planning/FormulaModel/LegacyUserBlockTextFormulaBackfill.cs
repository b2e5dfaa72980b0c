/*
 * Replaces userblock formulas with values already evaluated in a userblock CSV, keyed by tab,
 * region, Excel row and Excel column. Apply freezes only cells whose evaluated result is
 * non-numeric text. FreezeUntranslatableFormulas freezes formulas containing '[' and takes numbers
 * as well as text, setting the value kind to match. Both scan the right and bottom regions of each
 * sheet that has userblocks and convert region-relative positions to absolute Excel coordinates
 * before the lookup. The CSV is read again on each call, and each method returns the number of
 * cells it changed.
 */
using System.Globalization;
using System.IO;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Fryser fleksibla userblock-formler till utvärderat resultat när .vap-migrering misslyckas (matris N/A, saknade ref-blad).
/// </summary>
public static class LegacyUserBlockTextFormulaBackfill
{
    public static int Apply(
        PlanState plan,
        string? userBlocksPath,
        ICollection<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (string.IsNullOrWhiteSpace(userBlocksPath) || !File.Exists(userBlocksPath))
        {
            return 0;
        }

        var evaluated = ReadEvaluatedValues(userBlocksPath);
        // An empty lookup returns before any sheet is visited.
        if (evaluated.Count == 0)
        {
            return 0;
        }

        var filled = 0;
        foreach (var sheet in plan.Sheets)
        {
            if (sheet.UserBlocks is null)
            {
                continue;
            }

            // Labels are trimmed here and lowercased later to match the keys built in
            // ReadEvaluatedValues.
            var tab = sheet.Label?.Trim();
            if (string.IsNullOrEmpty(tab))
            {
                continue;
            }

            // The region keys "right" and "bottom" must equal the CSV's region column after
            // lowercasing.
            filled += FreezeRegion(sheet.UserBlocks.Right, tab, "right", evaluated);
            filled += FreezeRegion(sheet.UserBlocks.Bottom, tab, "bottom", evaluated);
        }

        return filled;
    }

    /// <summary>
    /// Fryser userblock-celler med text-formler som inte kunde översättas till Classic (inline-SUM utan ref).
    /// Använder utvärderat <c>formatted_value</c> från userblock-CSV:n.
    /// </summary>
    public static int FreezeUntranslatableFormulas(
        PlanState plan,
        string? userBlocksPath)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (string.IsNullOrWhiteSpace(userBlocksPath) || !File.Exists(userBlocksPath))
        {
            return 0;
        }

        var evaluated = ReadEvaluatedValues(userBlocksPath);
        if (evaluated.Count == 0)
        {
            return 0;
        }

        var frozen = 0;
        foreach (var sheet in plan.Sheets)
        {
            if (sheet.UserBlocks is null)
            {
                continue;
            }

            var tab = sheet.Label?.Trim();
            if (string.IsNullOrEmpty(tab))
            {
                continue;
            }

            frozen += FreezeUntranslatableRegion(sheet.UserBlocks.Right, tab, "right", evaluated);
            frozen += FreezeUntranslatableRegion(sheet.UserBlocks.Bottom, tab, "bottom", evaluated);
        }

        return frozen;
    }

    private static int FreezeUntranslatableRegion(
        UserBlockRegion? region,
        string tab,
        string regionKey,
        Dictionary<(string Tab, string Region, int ExcelRow, int ExcelCol), string> evaluated)
    {
        if (region is null)
        {
            return 0;
        }

        var tabKey = tab.ToLowerInvariant();
        var frozen = 0;
        foreach (var cell in region.Cells)
        {
            // A cell counts as a formula only if its value starts with '=' after leading
            // whitespace.
            var formula = cell.Value?.TrimStart();
            if (string.IsNullOrEmpty(formula) || formula[0] != '=')
            {
                continue;
            }

            // Formulas without '[' are left as they are; only formulas containing a bracket are
            // frozen by this method.
            var isPureRef = !formula.Contains('[', StringComparison.Ordinal);
            if (isPureRef)
            {
                continue;
            }

            // Cell positions are 1-based within the region, so with ExcelStartRow 10 cell row 1
            // maps to Excel row 10 and cell row 3 to Excel row 12.
            var excelRow = region.ExcelStartRow + cell.Row - 1;
            var excelCol = region.ExcelStartCol + cell.Col - 1;
            if (!evaluated.TryGetValue((tabKey, regionKey, excelRow, excelCol), out var evaluatedValue))
            {
                continue;
            }

            // Evaluated values that are themselves formulas are not copied in.
            if (string.IsNullOrEmpty(evaluatedValue) || evaluatedValue[0] == '=')
            {
                continue;
            }

            // The cell is changed in place, so the sheet's userblock region holds the frozen value
            // directly.
            cell.Value = evaluatedValue;
            // A numeric result becomes a Number cell and anything else a Text cell; the string is
            // stored exactly as it was read.
            cell.ValueKind = IsNumeric(evaluatedValue)
                ? UserBlockCellValueKind.Number
                : UserBlockCellValueKind.Text;
            frozen++;
        }

        return frozen;
    }

    private static int FreezeRegion(
        UserBlockRegion? region,
        string tab,
        string regionKey,
        Dictionary<(string Tab, string Region, int ExcelRow, int ExcelCol), string> evaluated)
    {
        if (region is null)
        {
            return 0;
        }

        var tabKey = tab.ToLowerInvariant();
        var filled = 0;
        foreach (var cell in region.Cells)
        {
            var formula = cell.Value?.TrimStart();
            if (string.IsNullOrEmpty(formula) || formula[0] != '=')
            {
                continue;
            }

            var excelRow = region.ExcelStartRow + cell.Row - 1;
            var excelCol = region.ExcelStartCol + cell.Col - 1;
            if (!evaluated.TryGetValue((tabKey, regionKey, excelRow, excelCol), out var evaluatedValue))
            {
                continue;
            }

            // Unlike FreezeUntranslatableRegion, numeric results are skipped so only text replaces
            // a formula, and any formula qualifies whether or not it contains '['.
            if (string.IsNullOrEmpty(evaluatedValue) || evaluatedValue[0] == '=' || IsNumeric(evaluatedValue))
            {
                continue;
            }

            cell.Value = evaluatedValue;
            cell.ValueKind = UserBlockCellValueKind.Text;
            filled++;
        }

        return filled;
    }

    private static bool IsNumeric(string value)
    {
        // The second attempt swaps commas for dots, so "1,5" counts as numeric; "1,000" already
        // passes the first attempt because NumberStyles.Any allows thousands separators.
        return double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _) ||
               double.TryParse(value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out _);
    }

    private static Dictionary<(string Tab, string Region, int ExcelRow, int ExcelCol), string> ReadEvaluatedValues(string path)
    {
        var values = new Dictionary<(string Tab, string Region, int ExcelRow, int ExcelCol), string>();

        foreach (var fields in ReadDataLines(path))
        {
            // Seven fields are needed because the evaluated value is read from the seventh.
            if (fields.Length < 7)
            {
                continue;
            }

            var tab = fields[0].Trim();
            var region = fields[1].Trim();
            if (string.IsNullOrEmpty(tab) || string.IsNullOrEmpty(region))
            {
                continue;
            }

            if (!int.TryParse(fields[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var excelRow))
            {
                continue;
            }

            if (!int.TryParse(fields[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var excelCol))
            {
                continue;
            }

            // The value is not trimmed, unlike tab and region, so surrounding spaces are kept and
            // frozen into the cell.
            var evaluatedValue = fields[6];
            if (string.IsNullOrEmpty(evaluatedValue))
            {
                continue;
            }

            // TryAdd keeps the first row for each key and ignores later duplicates. Tab and region
            // are lowercased so lookups ignore case.
            values.TryAdd((tab.ToLowerInvariant(), region.ToLowerInvariant(), excelRow, excelCol), evaluatedValue);
        }

        return values;
    }

    /// <summary>
    /// Lines are read lazily: blank lines are dropped and the first non-blank line is skipped as
    /// the header.
    /// </summary>
    private static IEnumerable<string[]> ReadDataLines(string path)
    {
        var first = true;
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            if (first)
            {
                first = false;
                continue;
            }

            yield return ParseCsvLine(line);
        }
    }

    /// <summary>
    /// Quoted fields may contain commas and use "" for a quote; unquoted fields end at the next
    /// comma and are not trimmed.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var result = new List<string>();
        var i = 0;
        while (i < line.Length)
        {
            if (line[i] == '"')
            {
                i++;
                var sb = new System.Text.StringBuilder();
                while (i < line.Length)
                {
                    if (line[i] == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            sb.Append('"');
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    sb.Append(line[i]);
                    i++;
                }

                result.Add(sb.ToString());
                if (i < line.Length && line[i] == ',')
                {
                    i++;
                }

                continue;
            }

            var start = i;
            while (i < line.Length && line[i] != ',')
            {
                i++;
            }

            result.Add(line[start..i]);
            if (i < line.Length)
            {
                i++;
            }
        }

        return result.ToArray();
    }
}
