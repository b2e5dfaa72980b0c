/*
 * Holds everything one formula evaluation can read: row values, previous-year values, settings,
 * references flagged as non-numeric, the cell's own input and year data, and callbacks for lookups
 * across the wider plan. Callers fill it with the Set methods before evaluating, and
 * FormulaEvaluator reads it through the Resolve methods and the callback properties. Cross-sheet
 * entries sit in the same stores as local ones under a "sheetId.rowId" key. Every lookup first
 * tries the key as given, then retries with UserBlockRegion.NormalizeCellId's form of the row id.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public class EvalContext
{
    private readonly Dictionary<string, double> _values = new();
    private readonly Dictionary<string, double> _prevValues = new();
    private readonly Dictionary<string, double> _settings = new();
    /// <summary>
    /// The evaluator checks this set before _values, so a flagged id gives an InvalidNumber error
    /// even when a value is also stored for it.
    /// </summary>
    private readonly HashSet<string> _invalidRefs = new(StringComparer.Ordinal);

    public double? Input { get; set; }
    public double? PrevInput { get; set; }
    public double? StartInput { get; set; }
    public double RatePercent { get; set; }
    public int CurrentYear { get; set; }
    public IReadOnlyList<int>? PlanYears { get; set; }
    public Func<string, double>? SumGroupResolver { get; set; }
    public Func<int, string, string?, double?>? ResolveYearRow { get; set; }
    public Func<double>? AggregateSourceRowsForCurrentRow { get; set; }

    /// <summary>
    /// Defaults to 1 when the caller sets nothing, and PLAN_FIRST_YEAR returns it unchanged.
    /// </summary>
    public int PlanFirstYear { get; set; } = 1;

    public void SetValue(string rowId, double value) => _values[rowId] = value;

    public void SetCrossSheetValue(string sheetId, string rowId, double value) =>
        _values[sheetId + "." + rowId] = value;

    public void SetInvalid(string rowId) => _invalidRefs.Add(rowId);

    public void SetInvalidCrossSheet(string sheetId, string rowId) =>
        _invalidRefs.Add(sheetId + "." + rowId);

    public bool IsInvalidRef(string rowId, string? sheetId)
    {
        var key = sheetId != null ? sheetId + "." + rowId : rowId;
        if (_invalidRefs.Contains(key)) return true;
        // The second lookup runs only when normalization changes the id, so an already-canonical
        // id costs one dictionary probe.
        var canonical = UserBlockRegion.NormalizeCellId(rowId);
        if (canonical != rowId)
        {
            var canonicalKey = sheetId != null ? sheetId + "." + canonical : canonical;
            if (_invalidRefs.Contains(canonicalKey)) return true;
        }
        return false;
    }

    public void SetPrevValue(string rowId, double value) => _prevValues[rowId] = value;

    public void SetPrevCrossSheetValue(string sheetId, string rowId, double value) =>
        _prevValues[sheetId + "." + rowId] = value;

    public void SetSetting(string key, double value) => _settings[key] = value;

    /// <summary>
    /// Null means neither key form has a value, and the evaluator reports that as UnknownRef.
    /// </summary>
    public double? ResolveRowRef(string rowId, string? sheetId)
    {
        var key = sheetId != null ? sheetId + "." + rowId : rowId;
        if (_values.TryGetValue(key, out var v)) return v;
        var canonical = UserBlockRegion.NormalizeCellId(rowId);
        if (canonical != rowId)
        {
            var canonicalKey = sheetId != null ? sheetId + "." + canonical : canonical;
            if (_values.TryGetValue(canonicalKey, out v)) return v;
        }
        return null;
    }

    public double? ResolvePrev(string rowId, string? sheetId = null)
    {
        var key = sheetId != null ? sheetId + "." + rowId : rowId;
        if (_prevValues.TryGetValue(key, out var v)) return v;
        var canonical = UserBlockRegion.NormalizeCellId(rowId);
        if (canonical != rowId)
        {
            var canonicalKey = sheetId != null ? sheetId + "." + canonical : canonical;
            if (_prevValues.TryGetValue(canonicalKey, out v)) return v;
        }
        return null;
    }

    public double? ResolveSetting(string key) =>
        _settings.TryGetValue(key, out var v) ? v : null;
}
