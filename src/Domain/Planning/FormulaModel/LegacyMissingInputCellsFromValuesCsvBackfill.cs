/*
 * Copies values from a Values CSV into input cells of the plan that are still empty, or optionally
 * into cells holding simple formulas. Apply maps sheets by label and reads tab, legacy row, year
 * and value from fields 0, 1, 3 and 4 of each data row. It resolves the row id through the
 * resolveRowId callback and keeps only rows whose CoreModel form type is "input". Dual-face legacy
 * vagn rows and ao rantekostnader outside the first plan year are skipped, and the return value
 * counts the cells written. ReadDataLines and ParseCsvLine form a small CSV reader that drops
 * blank lines and the header.
 */
using System.Globalization;
using System.IO;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Fyller tomma **input**-celler från Sheets.Values.csv när Cells.csv saknar värdet (delade .md-filer / import).
/// </summary>
public static class LegacyMissingInputCellsFromValuesCsvBackfill
{
    public static int Apply(
        PlanState plan,
        CoreModel model,
        string? valuesPath,
        Func<string, string, string?> resolveRowId,
        ICollection<string>? warnings = null,
        bool replaceExistingFormulas = false)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(resolveRowId);

        if (string.IsNullOrWhiteSpace(valuesPath) || !File.Exists(valuesPath))
        {
            // A missing path or file means there is nothing to backfill; it returns 0 without a
            // warning.
            return 0;
        }

        var sheetByLabel = BuildSheetLabelMap(plan, warnings);
        var applied = 0;

        foreach (var fields in ReadDataLines(valuesPath))
        {
            // Rows with fewer than five fields cannot supply the value column and are ignored.
            if (fields.Length < 5)
            {
                continue;
            }

            var tab = fields[0].Trim();
            var legacyRowRaw = fields[1].Trim();
            if (string.IsNullOrEmpty(tab) || string.IsNullOrEmpty(legacyRowRaw))
            {
                continue;
            }

            if (!int.TryParse(fields[3].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var year))
            {
                continue;
            }

            var formula = fields[4].Trim();
            if (string.IsNullOrEmpty(formula))
            {
                continue;
            }

            // The tab is trimmed but the map keys are the untrimmed labels, so a match needs the
            // label itself to have no surrounding spaces.
            if (!sheetByLabel.TryGetValue(tab, out var sheet))
            {
                continue;
            }

            // A null from the callback means the legacy row has no counterpart for this sheet
            // type.
            var rowId = resolveRowId(legacyRowRaw, sheet.SheetTypeId);
            if (rowId is null)
            {
                continue;
            }

            var form = CoreModelLookup.FindRow(model, sheet.SheetTypeId, rowId);
            // Only rows the model defines as input are filled; computed rows are never written
            // from the CSV.
            if (form is null || !string.Equals(form.Type, "input", StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase) &&
                LegacyDualFaceImport.IsDualFaceLegacyId(legacyRowRaw))
            {
                continue;
            }

            if (string.Equals(rowId, "rantekostnader", StringComparison.Ordinal) &&
                string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase) &&
                year != plan.Settings.FirstYear)
            {
                continue;
            }

            var existing = plan.Cells.Get(sheet.Id, rowId, year);
            if (!ShouldReplaceCell(existing, replaceExistingFormulas))
            {
                continue;
            }

            plan.Cells.Set(sheet.Id, rowId, year, formula);
            applied++;
        }

        return applied;
    }

    private static bool ShouldReplaceCell(string? existing, bool replaceExistingFormulas)
    {
        if (string.IsNullOrWhiteSpace(existing))
        {
            return true;
        }

        // A non-empty cell is kept unless replacing is switched on and its content passes
        // IsReplaceableFormula.
        return replaceExistingFormulas && IsReplaceableFormula(existing);
    }

    private static bool IsReplaceableFormula(string raw)
    {
        var trimmed = raw.TrimStart();
        if (trimmed.Length == 0 || trimmed[0] != '=')
        {
            return false;
        }

        // A formula without '[' counts as a plain reference: "=A1" is replaceable, while
        // "=SUM([x])" is not because it contains '[' and does not start with "=YEAR(".
        var isPureRef = !trimmed.Contains('[', StringComparison.Ordinal);
        if (isPureRef)
        {
            return true;
        }

        return trimmed.StartsWith("=YEAR(", StringComparison.OrdinalIgnoreCase);
    }

    private static Dictionary<string, SheetInstance> BuildSheetLabelMap(
        PlanState plan,
        ICollection<string>? warnings)
    {
        var map = new Dictionary<string, SheetInstance>(StringComparer.OrdinalIgnoreCase);
        foreach (var sheet in plan.Sheets)
        {
            // Lookup ignores case, so labels "Vagn" and "vagn" collide, and the later sheet is
            // left out with a warning.
            if (map.ContainsKey(sheet.Label))
            {
                warnings?.Add($"Values-CSV backfill: flera blad har namn «{sheet.Label}» — använder första förekomsten.");
                continue;
            }

            map[sheet.Label] = sheet;
        }

        return map;
    }

    private static IEnumerable<string[]> ReadDataLines(string path)
    {
        var first = true;
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // The first non-blank line is the header and is always skipped, even when blank lines
            // come before it.
            if (first)
            {
                first = false;
                continue;
            }

            yield return ParseCsvLine(line);
        }
    }

    /// <summary>
    /// Splits on commas, with double-quoted fields in which "" stands for one quote: a,"b,""c""",d
    /// gives a, then b,"c", then d. A trailing comma adds no empty last field, and fields are not
    /// trimmed.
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
