/*
 * Reads a simple CSV whose header names template columns in positions 2 to 5. For each column
 * name, it returns the row labels from column 0 whose cell in that column is non-empty. Lines are
 * split by a small quote-aware splitter, and both column names and labels compare
 * case-insensitively.
 */
using System.Text;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Enkel CSV: första raden = kolumnrubriker. Kolumn 0 = radetikett, kolumn 1 hoppas över.
/// Kolumn 2–5 = mallkolumner; en icke-tom cell = synlig rad i mallen.
/// </summary>
public static class VagnMallarCsvParser
{
    public static Dictionary<string, HashSet<string>> ParseColumnToVisibleLabels(string csvText)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        using var reader = new StringReader(csvText);
        var headerLine = reader.ReadLine();
        if (string.IsNullOrEmpty(headerLine))
            return result;

        var headers = SplitCsvLine(headerLine);
        // A header with fewer than six fields yields an empty map, so all four template columns
        // must be present.
        if (headers.Count < 6)
            return result;

        for (var c = 2; c < Math.Min(headers.Count, 6); c++)
        {
            var name = headers[c].Trim();
            if (string.IsNullOrEmpty(name)) continue;
            // Blank header names get no set. A repeated name replaces the earlier set, and both
            // columns then add to the set that remains.
            result[name] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = SplitCsvLine(line);
            // Lines without a comma have a single field and are skipped.
            if (fields.Count < 2) continue;

            var radLabel = fields[0].Trim();
            if (string.IsNullOrEmpty(radLabel)) continue;

            // Shorter lines check only the columns they reach.
            for (var c = 2; c < Math.Min(fields.Count, 6); c++)
            {
                var col = headers[c].Trim();
                if (!result.TryGetValue(col, out var set)) continue;
                var cell = c < fields.Count ? fields[c].Trim() : "";
                if (string.IsNullOrEmpty(cell)) continue;

                set.Add(radLabel);
            }
        }

        return result;
    }

    /// <summary>
    /// A quote switches to a literal mode anywhere in a field, and a doubled quote inside that mode
    /// gives one quote: a,"b,""c""",d splits into a, b,"c" and d. The last field is always added,
    /// so a trailing comma yields an empty final field.
    /// </summary>
    private static List<string> SplitCsvLine(string line)
    {
        var list = new List<string>();
        var sb = new StringBuilder();
        var i = 0;
        var inQuotes = false;
        while (i < line.Length)
        {
            var ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i += 2;
                        continue;
                    }

                    inQuotes = false;
                    i++;
                    continue;
                }

                sb.Append(ch);
                i++;
                continue;
            }

            if (ch == '"')
            {
                inQuotes = true;
                i++;
                continue;
            }

            if (ch == ',')
            {
                list.Add(sb.ToString());
                sb.Clear();
                i++;
                continue;
            }

            sb.Append(ch);
            i++;
        }

        list.Add(sb.ToString());
        return list;
    }
}
