namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Edit-time provider for a row whose value is derived from other formula rows.</summary>
public interface IComputedRowProvider
{
    /// <summary>Stable identifier for this provider (used as dependency source id).</summary>
    string ProviderId { get; }

    /// <summary>True when this provider owns the cell for the given (sheet,row,year).</summary>
    bool OwnsCell(string sheetId, string rowId, int year);

    /// <summary>Returns the value for the (sheet,row,year). Implementations consult the catalog and formulas.</summary>
    CellValue GetValue(string sheetId, string rowId, int year);
}
