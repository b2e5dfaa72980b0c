/*
 * Declares user-block region placement (Right, Bottom) and the two user-formula target kinds.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum UserBlockRegionKind
{
    Right,
    Bottom,
}

public enum UserFormulaTargetKind
{
    StructuredCell,
    UserBlockCell,
}
