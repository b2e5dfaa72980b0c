namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Rad i den dynamiska procentkurvstabellen. SortOrder och Label kan redigeras.
/// </summary>
public class RateCurveRow
{
    public required string Id { get; set; }
    public required string TypeId { get; set; }
    /// <summary>
    /// AddCurveRow and RemoveCurveRow rewrite this through ReassignSortOrdersPublic after each
    /// change.
    /// </summary>
    public int SortOrder { get; set; }
    public string Label { get; set; } = "";
}
