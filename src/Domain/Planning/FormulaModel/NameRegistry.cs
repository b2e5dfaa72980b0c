/*
 * Collects display labels for rows, sheets and sheet types from a core model and a plan, and
 * serves them as lookups and as autocomplete lists for the formula box. Build creates an instance
 * and fills it. Rebuild clears all seven tables before filling them again. Populate fills the
 * tables in a fixed order: sheet-type rows, aggregated types, the plan's embedded rows, sheet
 * labels, own-report rows, then user-block cells. Some steps keep a label that is already stored
 * and others overwrite it, so this order decides which label wins. Label lookups try the exact id,
 * then the id normalized by UserBlockRegion, then fall back to the id itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Vad som autocompletas i skrivrutan. Byggs bl.a. från ark-typens raddefinitioner,
/// planens ark och <see cref="UserBlockRegion"/>.
/// </summary>
public class NameRegistry
{
    /// <summary>
    /// Maps row id to display label across every source, using the default case-sensitive comparer.
    /// For sheet-type rows the first definition of an id wins. Embedded rows and user-block cells
    /// overwrite whatever label is already there.
    /// </summary>
    private readonly Dictionary<string, string> _rowLabels = new();
    private readonly Dictionary<string, string> _sheetLabels = new();
    private readonly Dictionary<string, string> _sheetTypeLabels = new();
    /// <summary>
    /// Holds an ordered row list per sheet type, with headings left out. Rows without a label are
    /// kept here with a fallback label. Aggregating types get the concatenated lists of their
    /// source types.
    /// </summary>
    private readonly Dictionary<string, List<(string Id, string Label)>> _rowsBySheetType = new();
    /// <summary>
    /// Holds the plan's embedded rows in plan order; they are offered for every sheet type except
    /// egen_rapport.
    /// </summary>
    private readonly List<(string Id, string Label)> _embeddedRows = new();
    /// <summary>
    /// Holds rows per sheet instance. Own-report rows and user-block cells are appended to the same
    /// list, obtained through GetOrCreateSheetRows.
    /// </summary>
    private readonly Dictionary<string, List<(string Id, string Label)>> _rowsBySheetId = new();
    /// <summary>
    /// Holds hint text per user-block cell id; only cells whose built hint is non-empty get an
    /// entry.
    /// </summary>
    private readonly Dictionary<string, string> _userBlockHints = new();

    public static NameRegistry Build(CoreModel model, PlanState plan)
    {
        var registry = new NameRegistry();
        registry.Populate(model, plan);
        return registry;
    }

    /// <summary>
    /// Every table must be cleared first, otherwise entries from the previous model or plan would
    /// survive and the keep-first rules would block new labels.
    /// </summary>
    public void Rebuild(CoreModel model, PlanState plan)
    {
        _rowLabels.Clear(); _sheetLabels.Clear(); _sheetTypeLabels.Clear();
        _rowsBySheetType.Clear(); _embeddedRows.Clear(); _rowsBySheetId.Clear(); _userBlockHints.Clear();
        Populate(model, plan);
    }

    /// <summary>
    /// Never returns null. With no match under the exact or normalized id, the id itself is
    /// returned as the label.
    /// </summary>
    public string GetRowLabel(string rowId)
    {
        if (_rowLabels.TryGetValue(rowId, out var lab))
            return lab;
        var normalized = UserBlockRegion.NormalizeCellId(rowId);
        return _rowLabels.TryGetValue(normalized, out var normLab) ? normLab : rowId;
    }

    /// <summary>Hjälptext för en användarblock-cell, t.ex. när etiketten blev "Höger B9".</summary>
    public string? GetUserBlockHint(string rowId)
    {
        if (_userBlockHints.TryGetValue(rowId, out var hint)) return hint;
        var normalized = UserBlockRegion.NormalizeCellId(rowId);
        return _userBlockHints.TryGetValue(normalized, out var normHint) ? normHint : null;
    }

    public string GetSheetLabel(string sheetId) => _sheetLabels.TryGetValue(sheetId, out var lab) ? lab : sheetId;

    public string GetSheetTypeLabel(string sheetTypeId)
        => _sheetTypeLabels.TryGetValue(sheetTypeId, out var lab) ? lab : sheetTypeId;

    /// <summary>
    /// Uses the same exact-then-normalized check as GetRowLabel.
    /// </summary>
    public bool HasRow(string rowId) =>
        _rowLabels.ContainsKey(rowId) || _rowLabels.ContainsKey(UserBlockRegion.NormalizeCellId(rowId));

    public bool HasSheet(string sheetId) => _sheetLabels.ContainsKey(sheetId);
    public int RowCount => _rowLabels.Count;
    public int SheetCount => _sheetLabels.Count;

    /// <summary>
    /// Builds a new snapshot list on each call, in dictionary enumeration order.
    /// </summary>
    public IReadOnlyList<(string Id, string Label)> AllRowEntries
        => _rowLabels.Select(kv => (kv.Key, kv.Value)).ToList();

    public IReadOnlyList<(string Id, string Label)> AllSheetTypeEntries
        => _sheetTypeLabels.Select(kv => (kv.Key, kv.Value)).ToList();

    public IReadOnlyList<(string Id, string Label)> GetRowsForSheetType(string typeId)
    {
        // Returns the stored list itself, not a copy. An unknown type gets a fresh empty list.
        return _rowsBySheetType.TryGetValue(typeId, out var rows) ? rows : new();
    }

    /// <summary>
    /// Rader som får redigeras i ark-typen <c>sheetTypeId</c> med arket <c>sheetId</c>: ark-typens fasta rader +
    /// allmänna inbäddade + arkets egna rader. För egen rapport används endast arkets egna rader.
    /// </summary>
    public IReadOnlyList<(string Id, string Label)> GetCompletableRows(string sheetTypeId, string? sheetId = null)
    {
        var result = new List<(string Id, string Label)>();
        // Ids that differ only in case are offered once, and the first occurrence wins. Type rows
        // therefore take precedence over embedded rows, and embedded rows over the sheet's own
        // rows.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add((string Id, string Label) row)
        {
            // Entries with an empty id are dropped, and so are entries whose id or label carries a
            // hidden marker.
            if (string.IsNullOrEmpty(row.Id)) return;
            if (IsExcludedFromTypeahead(row.Id, row.Label)) return;
            if (seen.Add(row.Id)) result.Add(row);
        }

        // Matched ignoring case. For this type only the sheet's own list is used, so a call
        // without sheetId returns an empty list.
        if (string.Equals(sheetTypeId, "egen_rapport", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(sheetId) && _rowsBySheetId.TryGetValue(sheetId, out var sheetOnly))
                foreach (var r in sheetOnly) Add(r);
            return result;
        }

        foreach (var r in GetRowsForSheetType(sheetTypeId)) Add(r);
        foreach (var r in _embeddedRows) Add(r);
        if (!string.IsNullOrEmpty(sheetId) && _rowsBySheetId.TryGetValue(sheetId, out var embeddedRows))
            foreach (var r in embeddedRows) Add(r);
        return result;
    }

    private void Populate(CoreModel model, PlanState plan)
    {
        // 1a. Ark-typer → rader
        foreach (var (_, typeDef) in model.SheetTypes)
        {
            // First pass: only non-heading rows with a non-empty label are stored. Because of the
            // ContainsKey check, the first type in model.SheetTypes enumeration order that defines
            // an id sets its label.
            if (typeDef.Sections == null) continue;
            foreach (var section in typeDef.Sections)
                foreach (var row in section.Rows)
                {
                    if (row.Type == "heading") continue;
                    if (string.IsNullOrEmpty(row.Label)) continue;
                    if (!_rowLabels.ContainsKey(row.Id))
                        _rowLabels[row.Id] = row.Label;
                }
        }

        // 1a-bis. Indexera raderna per ark-typ.
        foreach (var (typeId, typeDef) in model.SheetTypes)
        {
            // A type with no label is shown under its id.
            _sheetTypeLabels[typeId] = !string.IsNullOrEmpty(typeDef.Label) ? typeDef.Label! : typeId;

            if (typeDef.Sections != null)
            {
                var bucket = new List<(string Id, string Label)>();
                foreach (var section in typeDef.Sections)
                    foreach (var row in section.Rows)
                    {
                        if (row.Type == "heading") continue;
                        // The label is the row's own label, else the label from the first pass
                        // (possibly from another type), else the id. An empty but non-null Label
                        // is kept as is, since ?? only replaces null.
                        var label = row.Label ?? (_rowLabels.TryGetValue(row.Id, out var lbl) ? lbl : row.Id);
                        if (!_rowLabels.ContainsKey(row.Id)) _rowLabels[row.Id] = label;
                        bucket.Add((row.Id, label));
                    }
                _rowsBySheetType[typeId] = bucket;
            }
        }

        // 1a-tris. Ark-typer utan egna rader men med <c>aggregates_from</c> får raderna från
        //          de underliggande typerna.
        foreach (var (typeId, typeDef) in model.SheetTypes)
        {
            // Types that already have rows are skipped. A bucket left empty because every row was
            // a heading counts as having no rows.
            if (_rowsBySheetType.TryGetValue(typeId, out var existing) && existing.Count > 0) continue;
            // Sources are looked up in the buckets as they stand now. An aggregating source counts
            // only if it was filled earlier in this loop. Duplicates are kept: sources with rows
            // [x,y] and [y,z] give [x,y,y,z], and GetCompletableRows later drops the second y.
            if (typeDef.AggregatesFrom is not { Count: > 0 } agg) continue;

            var combined = new List<(string Id, string Label)>();
            foreach (var source in agg)
                if (_rowsBySheetType.TryGetValue(source, out var sourceRows))
                    combined.AddRange(sourceRows);

            if (combined.Count > 0)
                _rowsBySheetType[typeId] = combined;
        }

        // 1b. Inbäddade rader i planen
        foreach (var embedded in plan.EmbeddedRows)
        {
            var label = !string.IsNullOrEmpty(embedded.Label) ? embedded.Label! : embedded.Id;
            // Overwrites unconditionally, so a plan's embedded row replaces a sheet-type label
            // with the same id.
            _rowLabels[embedded.Id] = label;
            _embeddedRows.Add((embedded.Id, label));
        }

        // 1c. Ark-instanser i planen
        foreach (var sheet in plan.Sheets)
            _sheetLabels[sheet.Id] = !string.IsNullOrEmpty(sheet.Label) ? sheet.Label! : sheet.Id;

        // 1d. Rader i egna rapporter → autocomplete på arkets SheetId.
        foreach (var sheet in plan.Sheets)
        {
            // Matched here with case-sensitive comparison. Sheets with no entry in
            // EgenRapportConfigBySheet add nothing.
            if (!string.Equals(sheet.SheetTypeId, "egen_rapport", StringComparison.Ordinal)) continue;
            if (!plan.EgenRapportConfigBySheet.TryGetValue(sheet.Id, out var config)) continue;
            var bucket = GetOrCreateSheetRows(sheet.Id);
            foreach (var rad in config.Rader)
            {
                // Headings and blank rows are not offered for completion.
                if (rad.Kind is EgenRapportRadKind.Rubrik or EgenRapportRadKind.Blankrad) continue;
                var label = ResolveEgenRapportRadLabelForRegistry(rad);
                // An existing label is kept in _rowLabels, but the bucket still gets this report's
                // own label. GetRowLabel can therefore differ from what autocomplete shows for the
                // same id.
                if (!_rowLabels.ContainsKey(rad.Id)) _rowLabels[rad.Id] = label;
                bucket.Add((rad.Id, label));
            }
        }

        // 1e. Användarblock (höger och botten) på ark som inte är av typen user_tab.
        foreach (var sheet in plan.Sheets)
        {
            if (sheet.UserBlocks is null) continue;
            // Sheets of type user_tab are skipped even when they have blocks.
            if (string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.Ordinal)) continue;

            RegisterUserBlockRegion(sheet.Id, sheet.UserBlocks.Right);
            RegisterUserBlockRegion(sheet.Id, sheet.UserBlocks.Bottom);
        }
    }

    private List<(string Id, string Label)> GetOrCreateSheetRows(string sheetId)
    {
        if (!_rowsBySheetId.TryGetValue(sheetId, out var list))
        {
            list = new List<(string Id, string Label)>();
            _rowsBySheetId[sheetId] = list;
        }
        return list;
    }

    /// <summary>
    /// Etikett som registreras för en rad i en egen rapport: explicit etikett, annars för tabellradkälla
    /// källradens etikett, annars platshållare från <see cref="EgenRapportResolver"/>.
    /// </summary>
    private string ResolveEgenRapportRadLabelForRegistry(EgenRapportRadSpec rad)
    {
        // A Referens row takes its source row's label through GetRowLabel. Since this runs in step
        // 1d, labels from sheet types and embedded rows are available, but user-block cells
        // registered in step 1e are not yet.
        if (!string.IsNullOrWhiteSpace(rad.Label)) return rad.Label!;
        if (rad.Kind == EgenRapportRadKind.Referens && !string.IsNullOrEmpty(rad.SourceRowId))
            return GetRowLabel(rad.SourceRowId!);
        return EgenRapportResolver.ResolvePlaceholderLabel(rad);
    }

    private void RegisterUserBlockRegion(string sheetId, UserBlockRegion? region)
    {
        if (region is null) return;
        // Any region kind other than Right is labelled "Botten".
        var scopeHint = region.Kind == UserBlockRegionKind.Right ? "Höger" : "Botten";
        var sheetRows = GetOrCreateSheetRows(sheetId);

        foreach (var cell in region.Cells)
        {
            var kind = ClassifyCell(cell);
            // Text cells holding a hidden marker get neither label nor hint. Empty and formula
            // cells are still registered.
            if (kind == CellKind.Text && IsLegacyHiddenMarker(cell.Value)) continue;
            var colLetter = UserBlockRegion.ColumnNumberToLetters(cell.Col);
            // The label is the scope word, the column letters and the row number: letters "B" and
            // row 9 in a right region give "Höger B9".
            var autoLabel = $"{colLetter}{cell.Row}";
            var label = $"{scopeHint} {autoLabel}";
            // Overwrites unconditionally, so a cell id matching an earlier row id takes the
            // user-block label.
            _rowLabels[cell.Id] = label;
            sheetRows.Add((cell.Id, label));

            var hint = BuildUserBlockHint(region, cell);
            if (!string.IsNullOrEmpty(hint))
                _userBlockHints[cell.Id] = hint;
        }
    }

    /// <summary>Exkludera gamla <c>.hidden</c>-markörer ur autocomplete.</summary>
    public static bool IsExcludedFromTypeahead(string id, string label) =>
        IsLegacyHiddenMarker(id) || IsLegacyHiddenMarker(label);

    /// <summary>Ark-typer vars kvalifikator inte är tillförlitlig i formler mellan ark.</summary>
    public static bool IsUnreliableCrossSheetQualifier(string? sheetTypeId)
    {
        // Returns true only for ao and vagn, ignoring case; null gives false.
        return string.Equals(sheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
               || string.Equals(sheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Text i autocomplete som ska dölja raden — t.ex. <c>.hidden</c> / <c>.not_in_use</c>.</summary>
    public static bool IsLegacyHiddenMarker(string? text)
    {
        // ".hidden" matches anywhere in the trimmed text, while ".not_in_use" must be the entire
        // trimmed text.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        if (t.Contains(".hidden", StringComparison.OrdinalIgnoreCase)) return true;
        return string.Equals(t, ".not_in_use", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hjälptext för en cell: textcellens egen text, annars närmaste text till vänster på samma rad
    /// och/eller cellens formaterade talvärde.
    /// </summary>
    private static string? BuildUserBlockHint(UserBlockRegion region, UserBlockCell cell)
    {
        var kind = ClassifyCell(cell);
        // A text cell's hint is its own trimmed text, with no neighbour lookup.
        if (kind == CellKind.Text)
            return cell.Value.Trim();

        var leftLabel = FindLeftTextNeighbour(region, cell);
        // Only number cells get a formatted value; formula and empty cells can only get the left
        // label. Value "12.5" with DecimalPlaces 1 and left text "Pris" gives "Pris = 12,5".
        var numberLiteral = kind == CellKind.Number ? FormatNumberLiteral(cell) : null;
        if (!string.IsNullOrEmpty(leftLabel) && !string.IsNullOrEmpty(numberLiteral))
            return $"{leftLabel} = {numberLiteral}";
        if (!string.IsNullOrEmpty(leftLabel))
            return leftLabel;
        return numberLiteral;
    }

    private static CellKind ClassifyCell(UserBlockCell cell)
    {
        if (cell.IsFormula) return CellKind.Formula;
        // Emptiness is checked before the stored ValueKind. Only cells with no explicit kind fall
        // through to parsing, trying invariant culture first, then sv-SE.
        var raw = cell.Value?.Trim() ?? "";
        if (raw.Length == 0) return CellKind.Empty;
        if (cell.ValueKind == UserBlockCellValueKind.Text) return CellKind.Text;
        if (cell.ValueKind == UserBlockCellValueKind.Number) return CellKind.Number;
        return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out _) ||
               double.TryParse(raw, NumberStyles.Any, new CultureInfo("sv-SE"), out _)
            ? CellKind.Number
            : CellKind.Text;
    }

    private static string? FindLeftTextNeighbour(UserBlockRegion region, UserBlockCell cell)
    {
        UserBlockCell? best = null;
        foreach (var other in region.Cells)
        {
            // Only cells on the same row and strictly to the left are considered. The greatest
            // column among them is the nearest, and non-text cells between do not block it.
            if (other.Row != cell.Row || other.Col >= cell.Col) continue;
            if (ClassifyCell(other) != CellKind.Text || IsLegacyHiddenMarker(other.Value)) continue;
            if (best is null || other.Col > best.Col)
                best = other;
        }
        return best?.Value.Trim();
    }

    private static string FormatNumberLiteral(UserBlockCell cell)
    {
        var raw = cell.Value.Trim();
        double num;
        if (!double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out num) &&
            !double.TryParse(raw, NumberStyles.Any, new CultureInfo("sv-SE"), out num))
        {
            // When neither culture parses the value, the trimmed raw text is shown unchanged.
            return raw;
        }

        // Null or negative DecimalPlaces becomes 0, so "N0" rounds to a whole number in sv-SE
        // format.
        var decimals = Math.Max(0, cell.DecimalPlaces ?? 0);
        var body = num.ToString("N" + decimals, new CultureInfo("sv-SE"));
        return cell.ShowPercentSuffix ? body + " %" : body;
    }

    private enum CellKind { Empty, Text, Number, Formula }
}
