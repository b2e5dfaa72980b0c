/*
 * Orders vagn navigator entries alphabetically or grouped by PrimarEtikett.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum VagnNavigatorOrderMode
{
    Alphabetical,
    GroupByPrimarEtikett,
}
