/*
 * Distinguishes three completion kinds: Row, SheetType and Function, in that order.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum CompletionKind { Row, SheetType, Function }
