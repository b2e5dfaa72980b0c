/*
 * Builds two layout lookups per sheet type from the CSV text and the core model: heading style
 * (bold, font size, blank line after), keyed by normalized section heading, and a blank-line-after
 * flag keyed by row id. Build visits each mapped sheet type that the model contains and takes its
 * tab's CSV rows. Each section heading is matched to a CSV row by name. Each non-heading row is
 * matched first by legacy id, then by label. A small quote-aware splitter parses the lines, and
 * the static nav-order arrays with SheetTypeNavRank give callers a sort key for sheet types.
 */
using System.IO;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Loads per-tab layout rules from <c>tableStructure.csv</c> and answers formatting questions
/// using section headings, row names, and order (not control IDs).
/// </summary>
public sealed class TableStructureLayoutCatalog
{
    /// <summary>
    /// Keyed by sheet type id and the heading after Trim and upper-casing, so lookups ignore case
    /// and surrounding spaces.
    /// </summary>
    private readonly Dictionary<(string SheetTypeId, string NormHeading), HeadingLayout> _headings = new();
    /// <summary>
    /// Also stores false for rows that matched no CSV row; GetBlankAfterForRow treats that the same
    /// as a missing key.
    /// </summary>
    private readonly Dictionary<(string SheetTypeId, string RowId), bool> _blankAfterRow = new();

    /// <summary>Sheet type id → CSV Tab column.</summary>
    public static IReadOnlyDictionary<string, string> SheetTypeToTab { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ao"] = "AO 1",
        ["summa_ao"] = "Summa AO",
        ["vagn"] = "Nybyggnation",
        ["summa_vagnar"] = "Summa vagnar",
        ["overblick"] = "Överblick för VD och Ledning",
        ["resultatrakning"] = "Resultaträkning",
        ["balansrakning"] = "Balansräkning",
        ["kassaflodesanalys"] = "Kassaflödesanalys",
        ["nyckeltal"] = "Nyckeltal",
        ["balanslikviditet"] = "Balanslikviditet",
        ["skatteberakning"] = "Skatteberäkning",
    };

    /// <summary>Left control order: structure (AO) before total (Summa AO).</summary>
    public static readonly string[] AoSheetTypeNavOrder = new[] { "ao", "summa_ao" };

    /// <summary>Left control order: structure (Nybyggnation) before total (Summa vagnar).</summary>
    public static readonly string[] VagnSheetTypeNavOrder = new[] { "vagn", "summa_vagnar" };

    /// <summary>Left control order for Årsboksluts report tabs (overview and supporting analyses live in this group).</summary>
    public static readonly string[] ReportSheetTypeNavOrder = new[]
    {
        "overblick",
        "overblick_valda_vagnar",
        "resultatrakning",
        "skatteberakning",
        "balansrakning",
        "kassaflodesanalys",
        "nyckeltal",
        "dupont_modellen",
    };

    /// <summary>
    /// Linear ordinal scan; an id not in the list gets int.MaxValue so it sorts after every listed
    /// id, e.g. "summa_ao" in AoSheetTypeNavOrder ranks 1 and "vagn" ranks int.MaxValue.
    /// </summary>
    public static int SheetTypeNavRank(string sheetTypeId, IReadOnlyList<string> order)
    {
        for (var i = 0; i < order.Count; i++)
        {
            if (string.Equals(order[i], sheetTypeId, StringComparison.Ordinal))
                return i;
        }

        return int.MaxValue;
    }

    public static TableStructureLayoutCatalog Build(CoreModel model, string csvText)
    {
        var catalog = new TableStructureLayoutCatalog();
        var rowsByTab = ParseCsv(csvText);

        // Only sheet types in SheetTypeToTab are visited, so a model sheet type missing from the
        // map, or whose tab has no CSV rows, gets no entries at all.
        foreach (var (sheetTypeId, tab) in SheetTypeToTab)
        {
            if (!model.SheetTypes.ContainsKey(sheetTypeId))
                continue;

            if (!rowsByTab.TryGetValue(tab, out var tabRows))
                continue;

            // A summa tab without its own sections borrows its parent's, so the parent's row ids
            // are stored again under the summa sheet type id.
            var effectiveSections = GetEffectiveSections(model, sheetTypeId);
            if (effectiveSections == null)
                continue;

            foreach (var section in effectiveSections)
            {
                if (!string.IsNullOrEmpty(section.Heading))
                {
                    // Takes the matching CSV row with the lowest RowOrder and does not check its
                    // IsHeading flag.
                    var sectionRow = FindSectionRow(tabRows, section.Heading);
                    if (sectionRow != null)
                    {
                        var norm = NormalizeKey(section.Heading);
                        // Empty cells default to bold, size 12 and no blank line, and a font size
                        // that cannot be parsed also falls back to 12; a later section with the
                        // same normalized heading overwrites the earlier entry.
                        catalog._headings[(sheetTypeId, norm)] = new HeadingLayout(
                            Bold: ParseBool01(sectionRow.HeadingBold, defaultIfEmpty: true),
                            FontSize: ParseFontSize(sectionRow.HeadingFontSize, defaultIfEmpty: 12),
                            BlankAfter: ParseBool01(sectionRow.BlankAfter, defaultIfEmpty: false));
                    }

                    // Created anew for each section, so it only stops two rows in the same section
                    // from falling back by label onto the same CSV row.
                    var usedLegacy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var row in section.Rows)
                    {
                        // Rows of type "heading" get no blank-after entry.
                        if (row.Type == "heading")
                            continue;

                        var csvRow = FindDataRow(tabRows, row, usedLegacy);
                        if (csvRow != null)
                            usedLegacy.Add(csvRow.LegacyId);

                        // A row with no CSV match is stored as false.
                        var blankAfter = csvRow != null && ParseBool01(csvRow.BlankAfter, defaultIfEmpty: false);
                        catalog._blankAfterRow[(sheetTypeId, row.Id)] = blankAfter;
                    }

                    // Skips the heading-less branch below, which runs the same row loop without a
                    // heading lookup.
                    continue;
                }

                // A section with no heading records only the per-row flags.
                var usedLegacyIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in section.Rows)
                {
                    if (row.Type == "heading")
                        continue;

                    var csvRow = FindDataRow(tabRows, row, usedLegacyIds);
                    if (csvRow != null)
                        usedLegacyIds.Add(csvRow.LegacyId);

                    var blankAfter = csvRow != null && ParseBool01(csvRow.BlankAfter, defaultIfEmpty: false);
                    catalog._blankAfterRow[(sheetTypeId, row.Id)] = blankAfter;
                }
            }
        }

        return catalog;
    }

    /// <summary>
    /// Normalizes the heading the same way Build does, so " Totals " finds the key stored for
    /// "totals".
    /// </summary>
    public bool TryGetHeadingLayout(string sheetTypeId, string heading, out HeadingLayout layout)
    {
        if (string.IsNullOrEmpty(heading))
        {
            layout = default;
            return false;
        }

        return _headings.TryGetValue((sheetTypeId, NormalizeKey(heading)), out layout);
    }

    /// <summary>
    /// True only when an entry exists and holds true.
    /// </summary>
    public bool GetBlankAfterForRow(string sheetTypeId, string rowId)
    {
        return _blankAfterRow.TryGetValue((sheetTypeId, rowId), out var b) && b;
    }

    /// <summary>Sections to use when building layout for a tab: own list, or read layout from the parent for summa tabs.</summary>
    public static List<SectionDefinition>? GetEffectiveSectionsForSheetType(CoreModel model, string sheetTypeId)
    {
        if (!model.SheetTypes.TryGetValue(sheetTypeId, out var def))
            return null;

        // A sheet type's own section list wins even when it is empty.
        if (def.Sections != null)
            return def.Sections;

        // Otherwise only the first AggregatesFrom id is used; if that parent is unknown or has no
        // sections, the result is null.
        var agg = def.AggregatesFrom;
        if (agg is { Count: > 0 })
        {
            var parent = agg[0];
            if (model.SheetTypes.TryGetValue(parent, out var parentDef))
                return parentDef.Sections;
        }

        return null;
    }

    private static List<SectionDefinition>? GetEffectiveSections(CoreModel model, string sheetTypeId) =>
        GetEffectiveSectionsForSheetType(model, sheetTypeId);

    private static CsvRow? FindSectionRow(List<CsvRow> tabRows, string sectionHeading) =>
        tabRows
            .Where(r => NamesMatch(r.Name, sectionHeading))
            .OrderBy(r => r.RowOrder)
            .FirstOrDefault();

    /// <summary>
    /// A legacy id match takes the first non-heading CSV row in file order and ignores usedLegacy;
    /// only the label fallback skips used ids and prefers the lowest RowOrder.
    /// </summary>
    private static CsvRow? FindDataRow(List<CsvRow> tabRows, RowDefinition row, HashSet<string> usedLegacy)
    {
        if (!string.IsNullOrEmpty(row.LegacyId))
        {
            var byLegacy = tabRows.FirstOrDefault(r =>
                !ParseBool01(r.IsHeading, defaultIfEmpty: false) &&
                r.LegacyId.Equals(row.LegacyId, StringComparison.OrdinalIgnoreCase));
            if (byLegacy != null)
                return byLegacy;
        }

        return tabRows
            .Where(r =>
                !ParseBool01(r.IsHeading, defaultIfEmpty: false) &&
                !usedLegacy.Contains(r.LegacyId) &&
                NamesMatch(r.Name, row.Label))
            .OrderBy(r => r.RowOrder)
            .FirstOrDefault();
    }

    /// <summary>
    /// Matches a logical row label to a CSV row name when variants differ (e.g. a trailing " (-)").
    /// </summary>
    public static bool NamesMatch(string? csvName, string? rowLabel)
    {
        // Blank or whitespace on either side never matches.
        if (string.IsNullOrWhiteSpace(csvName) || string.IsNullOrWhiteSpace(rowLabel))
            return false;

        var csv = csvName.Trim();
        var label = rowLabel.Trim();

        if (string.Equals(csv, label, StringComparison.OrdinalIgnoreCase))
            return true;

        // Both sides produce variants, so the " (-)" suffix may be on either one: "Costs (-)"
        // matches "costs" through the stripped key.
        foreach (var c in NameKeys(csv))
        {
            foreach (var l in NameKeys(label))
            {
                if (string.Equals(c, l, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    /// <summary>Variants for matching logical UI labels to tableStructure Name (e.g. expense vs income).</summary>
    private static IEnumerable<string> NameKeys(string name)
    {
        var t = name.Trim();
        yield return t;
        if (t.EndsWith(" (-)", StringComparison.Ordinal))
            yield return t[..^4].TrimEnd();
    }

    private static string NormalizeKey(string heading) => heading.Trim().ToUpperInvariant();

    /// <summary>
    /// Only a trimmed "1" is true; "0", "true" or "yes" are false, and a blank value gives the
    /// default.
    /// </summary>
    private static bool ParseBool01(string? s, bool defaultIfEmpty)
    {
        if (string.IsNullOrWhiteSpace(s))
            return defaultIfEmpty;
        var t = s.Trim();
        return t == "1";
    }

    private static double ParseFontSize(string? s, double defaultIfEmpty)
    {
        if (string.IsNullOrWhiteSpace(s))
            return defaultIfEmpty;
        // Invariant culture without AllowThousands, so "10.5" parses while "10,5" fails and falls
        // back to the default.
        if (!double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
            return defaultIfEmpty;
        return v;
    }

    private sealed record CsvRow(
        string Tab,
        string LegacyId,
        string Name,
        int RowOrder,
        string IsHeading,
        string HeadingBold,
        string HeadingFontSize,
        string BlankAfter);

    /// <summary>
    /// Column positions are fixed, and the first line is skipped as a header without checking its
    /// names.
    /// </summary>
    private static Dictionary<string, List<CsvRow>> ParseCsv(string text)
    {
        var result = new Dictionary<string, List<CsvRow>>(StringComparer.Ordinal);
        using var r = new StringReader(text);
        var header = r.ReadLine();
        if (header == null)
            return result;

        while (true)
        {
            var line = r.ReadLine();
            if (line == null)
                break;
            if (string.IsNullOrWhiteSpace(line))
                continue;

            var cols = SplitCsvLine(line);
            // Lines with fewer than eight fields are dropped, and any extra fields are ignored.
            if (cols.Length < 8)
                continue;

            var tab = cols[0].Trim();
            var legacyId = cols[1].Trim();
            var name = cols[2].Trim();
            // An unparsable RowOrder becomes 0, which sorts ahead of positive orders in the
            // matching queries.
            _ = int.TryParse(cols[3].Trim(), out var rowOrder);
            var isHeading = cols[4].Trim();
            var headingBold = cols[5].Trim();
            var headingFont = cols[6].Trim();
            var blankAfter = cols[7].Trim();

            var row = new CsvRow(tab, legacyId, name, rowOrder, isHeading, headingBold, headingFont, blankAfter);
            // Rows are grouped by exact, case-sensitive tab name and keep their file order.
            if (!result.TryGetValue(tab, out var list))
            {
                list = new List<CsvRow>();
                result[tab] = list;
            }

            list.Add(row);
        }

        return result;
    }

    /// <summary>RFC4180-style CSV fields: quoted fields and doubled quotes inside them are supported.</summary>
    private static string[] SplitCsvLine(string line)
    {
        // Works on one physical line, because ParseCsv reads line by line. A quote toggles quoted
        // mode anywhere in a field: `"a""b",c` gives `a"b` and `c`, and `x"y,z"w` gives the single
        // field `xy,zw`.
        var parts = new List<string>();
        var sb = new System.Text.StringBuilder();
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
                parts.Add(sb.ToString());
                sb.Clear();
                i++;
                continue;
            }

            sb.Append(ch);
            i++;
        }

        // The last field is always added, so a trailing comma yields an empty final field.
        parts.Add(sb.ToString());
        return parts.ToArray();
    }
}

/// <summary>Layout from CSV heading row: bold + font size + blank line after heading.</summary>
public readonly record struct HeadingLayout(bool Bold, double FontSize, bool BlankAfter);
