/*
 * Makes sure a plan holds the three system labels, both when it is created and after it is loaded.
 * An empty list is replaced by fresh copies in seed order. Otherwise each system label missing by
 * both Id and case-insensitive name is appended, so repeated calls add nothing. Copies keep the
 * shared static definitions out of plan state.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Systemseeds och efter laddning (idempotent om rader redan finns).</summary>
public static class EtikettBootstrap
{
    /// <summary>Seedordning: 0 nybyggnation, 1 underhall, 2 avyttring.</summary>
    private static readonly EtikettDefinition[] SystemEtiketterOrdered =
    [
        new()
        {
            Id = "etik_nybyggnation",
            Name = "Nybyggnation",
            SortOrder = 0,
            IsSystem = true,
        },
        new()
        {
            Id = "etik_underhall",
            Name = "Underhåll",
            SortOrder = 1,
            IsSystem = true,
        },
        new()
        {
            Id = "etik_avyttring",
            Name = "Avyttring",
            SortOrder = 2,
            IsSystem = true,
        },
    ];

    public static void EnsureDefaults(PlanState plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (plan.Etiketter.Count == 0)
        {
            plan.Etiketter = [.. SystemEtiketterOrdered.Select(CloneDefinition)];
            return;
        }

        foreach (var def in SystemEtiketterOrdered)
        {
            if (plan.Etiketter.Any(e => e.Id == def.Id)
                || plan.Etiketter.Any(e => string.Equals(e.Name, def.Name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // The next sort order is recomputed on each pass: with existing orders 0 and 5, two
            // missing labels get 6 and then 7.
            var nextSort = plan.Etiketter.Max(e => e.SortOrder) + 1;
            plan.Etiketter.Add(CloneDefinitionWithSort(def, nextSort));
        }
    }

    private static EtikettDefinition CloneDefinition(EtikettDefinition d) => new()
    {
        Id = d.Id,
        Name = d.Name,
        SortOrder = d.SortOrder,
        IsSystem = d.IsSystem,
    };

    private static EtikettDefinition CloneDefinitionWithSort(EtikettDefinition d, int sortOrder) => new()
    {
        Id = d.Id,
        Name = d.Name,
        SortOrder = sortOrder,
        IsSystem = d.IsSystem,
    };

    /// <summary>
    /// Custom ids are "etik_" followed by the first 12 hex digits of a new GUID with no hyphens.
    /// </summary>
    public static string NextCustomEtikettId() => $"etik_{Guid.NewGuid().ToString("N")[..12]}";
}
