namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// En nod i grafen är en cell (ark × rad × år), inte en rad över år.
/// </summary>
public readonly record struct CellNode(string SheetId, string RowId, int Year)
{
    /// <summary>
    /// Value equality covers sheet, row and year, so each year of a row is its own node.
    /// </summary>
    public override string ToString() => $"{SheetId}.{RowId}@{Year}";
}
