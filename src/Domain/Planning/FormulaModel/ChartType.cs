/*
 * Chooses between bar and line rendering for a chart series.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum ChartType
{
    Bar,
    Line,
}
