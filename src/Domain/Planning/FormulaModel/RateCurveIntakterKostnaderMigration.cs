namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Normalizes legacy rate-curve type ids to the unified <c>intakter_kostnader</c> type.
/// Run from <see cref="RateCurveBootstrap.EnsureDefaults"/>.
/// </summary>
public static class RateCurveIntakterKostnaderMigration
{
    /// <summary>Canonical rate-curve type id (AO, A, Investmentkalkyl).</summary>
    public const string UnifiedTypeId = "intakter_kostnader";

    public static void Apply(PlanState plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        foreach (var row in plan.RateCurves.Rows)
        {
            // The match is exact and case-sensitive, and other ids are untouched. Running again
            // changes nothing, because the unified id matches neither.
            if (row.TypeId == "intakter" || row.TypeId == "kostnader")
            {
                row.TypeId = UnifiedTypeId;
            }
        }
    }
}
