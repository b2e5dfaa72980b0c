/*
 * Marks a full recalculation pass as standard, before goal seek or after goal seek.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum FullRecalculatePassKind
{
    Standard,
    BeforeGoalSeek,
    AfterGoalSeek,
}
