using System;
using System.Collections.Generic;
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Regler för investeringsetapper och deras koppling till inflyttningsetapper: varje inflyttningsetapp får högst
/// en kopplad investeringsetapp.
/// </summary>
public static class InvestmentParametersStageRules
{
    /// <summary>
    /// Den tidigaste inflyttningsetappen (planår, sedan månad).
    /// </summary>
    public static string? GetFirstOccupancyStageId(IReadOnlyList<OccupancyStage> occupancyStages) =>
        occupancyStages
            .OrderBy(o => o.PlanYear)
            .ThenBy(o => o.Month)
            .FirstOrDefault()?
            .Id;

    /// <summary>
    /// Radindex i <paramref name="stagesInDisplayOrder"/> som investeringsetapperna före inflyttningen
    /// staplas från (odatumerade i UI) för ett ark med dessa inflyttningsetapper.
    /// </summary>
    public static int GetAnchorRowIndex(
        IReadOnlyList<InvestmentStage> stagesInDisplayOrder,
        IReadOnlyList<OccupancyStage> occupancyStages)
    {
        // First choice is the first stage not flagged BeforeFirstOccupancy that links to the
        // earliest occupancy stage. Otherwise it is the first stage not flagged at all.
        if (TryGetFirstOccupancyAnchorRowIndex(stagesInDisplayOrder, occupancyStages, out var occupancyAnchor))
        {
            return occupancyAnchor;
        }

        return GetFirstLinkedRowIndex(stagesInDisplayOrder);
    }

    /// <summary>
    /// Ser till att arket uppfyller reglerna i ordning:
    /// <list type="bullet">
    /// <item><description>etapper ovanför den ankande etappen är utan koppling,</description></item>
    /// <item><description>den ankande etappen får första inflyttningsetappen om den saknar koppling,</description></item>
    /// <item><description>övriga etappers nuvarande koppling bevaras (dubbletter rensas), och</description></item>
    /// <item><description>etapper som aldrig haft koppling får en föreslagen inflyttningsetapp.</description></item>
    /// </list>
    /// </summary>
    public static void NormalizeStagesForDisplayOrder(
        IReadOnlyList<InvestmentStage> stagesInDisplayOrder,
        IReadOnlyList<OccupancyStage> occupancyStages)
    {
        if (stagesInDisplayOrder.Count == 0)
        {
            return;
        }

        // The out value is only meaningful when this returns true. Otherwise the fallback below
        // overwrites it.
        var occupancyAnchorPresent = TryGetFirstOccupancyAnchorRowIndex(stagesInDisplayOrder, occupancyStages, out var anchorIdx);
        if (!occupancyAnchorPresent)
        {
            anchorIdx = GetFirstLinkedRowIndex(stagesInDisplayOrder);
        }

        // Count means every stage is flagged before the first occupancy. Then nothing is changed,
        // not even the links above.
        if (anchorIdx >= stagesInDisplayOrder.Count)
        {
            return;
        }

        var firstOccupancyStageId = GetFirstOccupancyStageId(occupancyStages);

        // Stages above the anchor count as before the first occupancy and lose any link.
        for (var i = 0; i < anchorIdx; i++)
        {
            stagesInDisplayOrder[i].LinkedOccupancyStageId = null;
        }

        // Occupancy ids are claimed in display order. With a duplicate, the earlier row keeps the
        // link and later rows lose it.
        var usedOccupancy = new HashSet<string>(StringComparer.Ordinal);

        for (var i = anchorIdx; i < stagesInDisplayOrder.Count; i++)
        {
            var stage = stagesInDisplayOrder[i];
            var current = stage.LinkedOccupancyStageId;
            var resolved = current;

            // Dubblett: två etapper kan inte ange samma inflyttningsetapp.
            if (!string.IsNullOrEmpty(resolved) && usedOccupancy.Contains(resolved))
            {
                resolved = null;
            }

            if (string.IsNullOrEmpty(resolved))
            {
                if (i == anchorIdx && occupancyAnchorPresent && firstOccupancyStageId is not null)
                {
                    // Den ankande etappen ska ha den första inflyttningsetappen.
                    resolved = firstOccupancyStageId;
                }
                else if (current is null)
                {
                    // The list passed in already holds the resolved links of the rows before this
                    // one.
                    resolved = InvestmentParametersDefaults.SuggestLinkedOccupancyStageId(occupancyStages, stagesInDisplayOrder);
                }
            }

            stage.LinkedOccupancyStageId = resolved;

            // An empty string is treated as no link and is not recorded as used.
            if (!string.IsNullOrEmpty(resolved))
            {
                usedOccupancy.Add(resolved);
            }
        }
    }

    private static bool TryGetFirstOccupancyAnchorRowIndex(
        IReadOnlyList<InvestmentStage> stagesInDisplayOrder,
        IReadOnlyList<OccupancyStage> occupancyStages,
        out int anchorIndex)
    {
        anchorIndex = -1;
        var firstOccupancyId = GetFirstOccupancyStageId(occupancyStages);
        if (firstOccupancyId is null)
        {
            return false;
        }

        for (var i = 0; i < stagesInDisplayOrder.Count; i++)
        {
            var stage = stagesInDisplayOrder[i];
            // A stage flagged BeforeFirstOccupancy never becomes the anchor, even if it links to
            // the earliest occupancy stage.
            if (!stage.BeforeFirstOccupancy
                && string.Equals(stage.LinkedOccupancyStageId, firstOccupancyId, StringComparison.Ordinal))
            {
                anchorIndex = i;
                return true;
            }
        }

        return false;
    }

    private static int GetFirstLinkedRowIndex(IReadOnlyList<InvestmentStage> stagesInDisplayOrder)
    {
        for (var i = 0; i < stagesInDisplayOrder.Count; i++)
        {
            if (!stagesInDisplayOrder[i].BeforeFirstOccupancy)
            {
                return i;
            }
        }

        // Count, one past the last index, signals that no stage is free of the
        // BeforeFirstOccupancy flag.
        return stagesInDisplayOrder.Count;
    }

}
