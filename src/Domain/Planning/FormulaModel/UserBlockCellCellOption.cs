/*
 * Declares horizontal-alignment and value-kind options; each defaults to Auto, its zero value.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum UserBlockCellHorizontalAlign
{
    Auto,
    Left,
    Right,
}

public enum UserBlockCellValueKind
{
    Auto,
    Text,
    Number,
}
