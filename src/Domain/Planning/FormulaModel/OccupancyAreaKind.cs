namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Area kind for occupancy (uthyrning); drives sheet row ids and which uthyrningsgrad parameter applies.</summary>
public enum OccupancyAreaKind
{
    /// <summary>
    /// Values are explicit, and Boa = 0 is the default when unset.
    /// </summary>
    Boa = 0,
    Loa = 1,
}
