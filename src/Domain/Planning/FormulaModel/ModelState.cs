/*
 * Holds computed cell results in one dictionary keyed by the (sheet id, row id, year) tuple. Set
 * overwrites an existing entry, and Get returns CellValue.Zero for absent keys. Clone and LoadFrom
 * both rebuild entries through GetAll and Set.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Computed cell values keyed by (sheet_id, row_id, year). Missing entries read as zero.
/// </summary>
public class ModelState
{
    private readonly Dictionary<(string SheetId, string RowId, int Year), CellValue> _data = new();

    public void Set(string sheetId, string rowId, int year, CellValue value)
    {
        _data[(sheetId, rowId, year)] = value;
    }

    public CellValue Get(string sheetId, string rowId, int year)
    {
        // A year that was never computed is not an error and reads as CellValue.Zero. Has is the
        // only way to tell a missing entry from a stored zero.
        return _data.TryGetValue((sheetId, rowId, year), out var value) ? value : CellValue.Zero;
    }

    public double GetValue(string sheetId, string rowId, int year) => Get(sheetId, rowId, year).Value;

    public bool Has(string sheetId, string rowId, int year) => _data.ContainsKey((sheetId, rowId, year));

    public void Clear() => _data.Clear();

    public IEnumerable<(string SheetId, string RowId, int Year, CellValue Value)> GetAll()
    {
        return _data.Select(kvp => (kvp.Key.SheetId, kvp.Key.RowId, kvp.Key.Year, kvp.Value));
    }

    public ModelState Clone()
    {
        var copy = new ModelState();
        foreach (var (sheetId, rowId, year, value) in GetAll())
        {
            copy.Set(sheetId, rowId, year, value);
        }

        return copy;
    }

    public void LoadFrom(ModelState source)
    {
        // Clearing first means keys absent from the source do not survive the load.
        Clear();
        foreach (var (sheetId, rowId, year, value) in source.GetAll())
        {
            Set(sheetId, rowId, year, value);
        }
    }
}
