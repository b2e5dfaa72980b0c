namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Central source av sanning för procentkurvor (Blanketter/Prognos):
/// rader (Standard + användarskapade) och bindningar från respektive
/// (blanketttyp, rad-id) → vald kurvrad.
/// Snapshot i Scenario inkluderar bindningarna.
/// </summary>
public class RateCurveStore
{
    /// <summary>Unikt id som identifierar procentkurve-"blanketten" i <see cref="CellStore"/>.</summary>
    public const string CellsSheetId = "__procentkurvor__";

    /// <summary>
    /// Bindningsvärde som tillfälligt frikopplar en blankettrad från alla kurvrader
    /// (t.ex. vid radering). En sådan bindning ger ingen vald kurva i
    /// <see cref="ResolveCurveRowId"/>.
    /// </summary>
    public const string NoCurveBindingId = "__valravan_no_curve__";

    public List<RateCurveRow> Rows { get; set; } = new();

    /// <summary>
    /// Procentkurvor · Pengar: (blankettyp, rad-id) → vald kurvrad (rc_*).
    /// </summary>
    public Dictionary<string, string> RowBindings { get; set; } = new();

    /// <summary>
    /// The U+001F unit separator joins the two parts, so keys built from different sheet and row
    /// ids cannot collide unless an id itself contains U+001F.
    /// </summary>
    public static string BindingKey(string sheetId, string rowId) => sheetId + '\x1F' + rowId;

    /// <summary>
    /// There is no fallback. A missing binding, the NoCurveBindingId marker, or a binding to a row
    /// of another type all throw InvalidOperationException.
    /// </summary>
    public string ResolveCurveRowId(string sheetId, string modelRowId, string typeId)
    {
        var key = BindingKey(sheetId, modelRowId);
        if (!RowBindings.TryGetValue(key, out var bound))
            throw new InvalidOperationException("Ingen vald kurva.");
        if (bound == NoCurveBindingId)
            throw new InvalidOperationException("Ingen vald kurva.");
        var ok = Rows.Any(r => r.Id == bound && r.TypeId == typeId);
        if (!ok)
            throw new InvalidOperationException($"Ogiltig kurvbindning för typ '{typeId}'.");
        return bound;
    }

    /// <summary>
    /// Picks the row labelled "Standard", then "Namn", then the one with the lowest SortOrder.
    /// Returns null when the type has no rows.
    /// </summary>
    public string? TryGetDefaultRowIdForType(string typeId)
    {
        var rows = Rows.Where(r => r.TypeId == typeId).OrderBy(r => r.SortOrder).ToList();
        if (rows.Count == 0) return null;
        return rows.FirstOrDefault(r => r.Label == "Standard")?.Id
               ?? rows.FirstOrDefault(r => r.Label == "Namn")?.Id
               ?? rows[0].Id;
    }
}
