/*
 * Enumerates the formula token categories, with Eof marking the end of input.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum TokenType
{
    Number, RowRef, Func, Operator, Comparison, LParen, RParen, Comma, Eof,
}
