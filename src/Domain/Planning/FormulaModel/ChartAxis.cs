/*
 * Names the two chart axes, Left and Right, as an enumeration.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum ChartAxis
{
    Left,
    Right,
}
