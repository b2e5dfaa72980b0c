/*
 * Enumerates the error states a formula cell can carry, starting with None.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum CellError
{
    None,
    UnknownRef,
    DivZero,
    ParseError,
    CircularRef,
    InvalidNumber,
}
