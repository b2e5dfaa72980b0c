namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// <see cref="FontBold"/>, <see cref="FontItalic"/>, <see cref="FontLarge"/> and <see cref="NumberFormat"/> act as user presets.
/// </summary>
public sealed class EgenRapportRadSpec
{
    /// <summary>
    /// New rows get a random 32-hex-digit id without dashes. It keys formula tokens and stored
    /// cells for the row.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public EgenRapportRadKind Kind { get; set; }
    public string Label { get; set; } = "";
    /// <summary>
    /// Referens rows contribute a value only when both SourceSheetId and SourceRowId are non-empty.
    /// </summary>
    public string? SourceSheetId { get; set; }
    public string? SourceRowId { get; set; }
    public string? SourceDisplay { get; set; }
    public bool FontBold { get; set; }
    public bool FontItalic { get; set; }
    public bool FontLarge { get; set; }
    /// <summary>Excel format code for numeric rows (e.g. <c>#,##0;-#,##0;-</c>). Not used for Rubrik or Blankrad rows.</summary>
    public string? NumberFormat { get; set; }
}
