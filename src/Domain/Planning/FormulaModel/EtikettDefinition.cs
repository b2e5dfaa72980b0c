/*
 * A label shared across the model, holding an id, a display name, a sort position and a
 * system-seeded flag.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Modellgemensam etikettdefinition (sektioner, projekt, kalkyl m.fl.).</summary>
public sealed class EtikettDefinition
{
    public required string Id { get; set; }

    public string Name { get; set; } = "";

    public int SortOrder { get; set; }

    public bool IsSystem { get; set; }
}
