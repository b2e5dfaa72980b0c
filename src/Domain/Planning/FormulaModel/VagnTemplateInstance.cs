/*
 * Holds one vagn template's id, name, sort order, system flag and case-insensitive visible row
 * ids. Clone builds a new set, so editing a clone's rows leaves the source untouched.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public sealed class VagnTemplateInstance
{
    public required string Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public bool IsSystem { get; set; }
    public HashSet<string> VisibleRowIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public VagnTemplateInstance Clone() => new()
    {
        Id = Id,
        Name = Name,
        SortOrder = SortOrder,
        IsSystem = IsSystem,
        VisibleRowIds = new HashSet<string>(VisibleRowIds, StringComparer.OrdinalIgnoreCase),
    };
}
