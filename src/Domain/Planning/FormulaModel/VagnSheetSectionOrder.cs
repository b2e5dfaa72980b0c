namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Sektionernas gridordning för vagn — sektionerna visas i definitionsordning.
/// </summary>
public static class VagnSheetSectionOrder
{
    public const string YtaSectionAnchorRowId = "boa_forandrad";

    /// <summary>
    /// Returns the input unchanged, so grid order is definition order.
    /// </summary>
    public static IReadOnlyList<SectionDefinition> ForGridPresentation(
        IReadOnlyList<SectionDefinition> sections) => sections;
}
