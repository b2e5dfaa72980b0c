/*
 * Proposes starting values for a new investment stage from the existing occupancy and investment
 * rows, and answers which occupancies are still free to link. The occupancy is chosen
 * chronologically, the stage length comes from the gap to the previous move-in, the cost is copied
 * from nearby stages, and the name comes from the occupancy's name or position. The linking
 * helpers treat an occupancy as taken when another stage already names it. All methods are static
 * and read only their arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Proposed values handed back to the caller. It is not an InvestmentStage and carries no Id or
/// Order.
/// </summary>
public sealed class SuggestedInvestmentStage
{
    public required string Name { get; init; }
    public required int LengthMonths { get; init; }
    public required double CostPerSquareMeter { get; init; }
    public required string LinkedOccupancyStageId { get; init; }
}

/// <summary>
/// Factory defaults for new investment parameters.
/// </summary>
public static class InvestmentParametersDefaults
{
    /// <summary>
    /// Length used when the new occupancy is the earliest one, since there is then no earlier
    /// move-in to measure from.
    /// </summary>
    private const int DefaultLengthMonthsWhenNoPreviousOccupancy = 12;

    /// <summary>
    /// First occupancy row (chronological) with no linked investment stage.
    /// </summary>
    public static SuggestedInvestmentStage? SuggestInvestmentStageForFirstUnlinkedOccupancy(
        IReadOnlyList<OccupancyStage> allOccupancyStages,
        IEnumerable<InvestmentStage> existingInvestmentStages,
        int baseYear)
    {
        List<InvestmentStage> existing = existingInvestmentStages.ToList();
        // Null when there are no occupancies or each one already has a linked stage.
        string? linkedId = SuggestLinkedOccupancyStageId(allOccupancyStages, existing);
        if (linkedId is null)
        {
            return null;
        }

        OccupancyStage newOccupancy = allOccupancyStages.First(o =>
            string.Equals(o.Id, linkedId, StringComparison.Ordinal));

        return SuggestInvestmentStageForNewOccupancy(
            newOccupancy,
            allOccupancyStages,
            existing,
            baseYear);
    }

    /// <summary>
    /// Suggests length, cost, and name for an investment stage linked to a new occupancy stage.
    /// Length follows the gap to the previous chronological occupancy row; cost copies the previous
    /// linked stage, or else the last stage with a positive cost.
    /// </summary>
    public static SuggestedInvestmentStage? SuggestInvestmentStageForNewOccupancy(
        OccupancyStage newOccupancy,
        IReadOnlyList<OccupancyStage> allOccupancyStages,
        IEnumerable<InvestmentStage> existingInvestmentStages,
        int baseYear)
    {
        List<InvestmentStage> existing = existingInvestmentStages.ToList();
        // Any stage already linked to this occupancy blocks the suggestion, because forStage is
        // null and so no stage is excluded.
        if (!CanLinkToOccupancyStage(newOccupancy.Id, existing, null))
        {
            return null;
        }

        List<OccupancyStage> sorted = allOccupancyStages
            .OrderBy(o => o.PlanYear)
            .ThenBy(o => o.Month)
            .ToList();

        int index = sorted.FindIndex(o => string.Equals(o.Id, newOccupancy.Id, StringComparison.Ordinal));
        // Null when the occupancy is not in the list that was passed in.
        if (index < 0)
        {
            return null;
        }

        OccupancyStage? previous = index > 0 ? sorted[index - 1] : null;
        int length = previous is null
            ? DefaultLengthMonthsWhenNoPreviousOccupancy
            : MonthsBetweenOccupancyMoveIns(baseYear, previous, newOccupancy);

        double cost = SuggestCostPerSquareMeter(existing, previous);
        string name = SuggestInvestmentStageName(newOccupancy, sorted);

        return new SuggestedInvestmentStage
        {
            Name = name,
            LengthMonths = length,
            CostPerSquareMeter = cost,
            LinkedOccupancyStageId = newOccupancy.Id
        };
    }

    /// <summary>Default name when no occupancy is linked yet.</summary>
    public static string SuggestDefaultInvestmentStageName(IReadOnlyList<InvestmentStage> existingInvestmentStages)
        => $"Investering {existingInvestmentStages.Count + 1}";

    public static int MonthsBetweenOccupancyMoveIns(
        int baseYear,
        OccupancyStage fromOccupancy,
        OccupancyStage toOccupancy)
    {
        InvestmentYearMonth from = InvestmentYearMonth.FromPlanRelative(
            baseYear,
            fromOccupancy.PlanYear,
            fromOccupancy.Month);
        InvestmentYearMonth to = InvestmentYearMonth.FromPlanRelative(
            baseYear,
            toOccupancy.PlanYear,
            toOccupancy.Month);

        // Example: from 2025-03 to 2026-01 is 12 × 1 + (1 − 3) = 10 months. Equal or reversed
        // move-ins give 1, never zero or less.
        int delta = (to.Year - from.Year) * 12 + (to.Month - from.Month);
        return Math.Max(1, delta);
    }

    private static string SuggestInvestmentStageName(
        OccupancyStage newOccupancy,
        IReadOnlyList<OccupancyStage> sortedOccupancies)
    {
        // A name like "Inflyttning 3" (prefix matched case-insensitively, number parsed after
        // trimming) yields "Investering 3". Other names use the occupancy's 1-based chronological
        // position.
        if (newOccupancy.Name.StartsWith("Inflyttning ", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(
                newOccupancy.Name.AsSpan("Inflyttning ".Length).Trim(),
                out _))
        {
            return "Investering " + newOccupancy.Name.AsSpan("Inflyttning ".Length).Trim().ToString();
        }

        for (int i = 0; i < sortedOccupancies.Count; i++)
        {
            if (string.Equals(sortedOccupancies[i].Id, newOccupancy.Id, StringComparison.Ordinal))
            {
                return $"Investering {i + 1}";
            }
        }

        return $"Investering {sortedOccupancies.Count}";
    }

    /// <summary>
    /// First choice is a positive cost on the stage linked to the previous occupancy. Otherwise it
    /// takes the last stage in list order with a positive cost, and otherwise 0.
    /// </summary>
    private static double SuggestCostPerSquareMeter(
        IReadOnlyList<InvestmentStage> existingInvestmentStages,
        OccupancyStage? previousOccupancy)
    {
        if (previousOccupancy is not null)
        {
            InvestmentStage? previousLinkedStage = existingInvestmentStages.FirstOrDefault(s =>
                string.Equals(s.LinkedOccupancyStageId, previousOccupancy.Id, StringComparison.Ordinal));
            if (previousLinkedStage is not null && previousLinkedStage.CostPerSquareMeter > 0)
            {
                return previousLinkedStage.CostPerSquareMeter;
            }
        }

        return existingInvestmentStages
            .LastOrDefault(s => s.CostPerSquareMeter > 0)
            ?.CostPerSquareMeter
            ?? 0;
    }

    /// <summary>
    /// First occupancy row (chronological by plan year and month) that no investment stage links to yet.
    /// </summary>
    public static string? SuggestLinkedOccupancyStageId(
        IReadOnlyList<OccupancyStage> occupancyStages,
        IEnumerable<InvestmentStage> existingInvestmentStages)
    {
        if (occupancyStages.Count == 0)
        {
            return null;
        }

        List<OccupancyStage> sorted = occupancyStages
            .OrderBy(o => o.PlanYear)
            .ThenBy(o => o.Month)
            .ToList();

        // Stages marked as before first occupancy are ignored here, even if they carry a linked
        // ID.
        var linkedIds = new HashSet<string>(
            existingInvestmentStages
                .Where(s => !s.BeforeFirstOccupancy && !string.IsNullOrEmpty(s.LinkedOccupancyStageId))
                .Select(s => s.LinkedOccupancyStageId!),
            StringComparer.Ordinal);

        foreach (OccupancyStage occupancy in sorted)
        {
            if (!linkedIds.Contains(occupancy.Id))
            {
                return occupancy.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Occupancy IDs that another investment stage already links to (per plan, one-to-one).
    /// </summary>
    public static HashSet<string> GetLinkedOccupancyStageIdsUsedByOtherStages(
        IEnumerable<InvestmentStage> investmentStages,
        InvestmentStage? exceptStage)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (InvestmentStage stage in investmentStages)
        {
            // Exclusion is by reference, so a copied stage with the same values is still counted
            // as another stage.
            if (ReferenceEquals(stage, exceptStage))
            {
                continue;
            }

            // Null or empty links are skipped. Unlike SuggestLinkedOccupancyStageId,
            // BeforeFirstOccupancy is not checked here.
            if (!string.IsNullOrEmpty(stage.LinkedOccupancyStageId))
            {
                ids.Add(stage.LinkedOccupancyStageId);
            }
        }

        return ids;
    }

    /// <summary>
    /// Whether an occupancy row can be linked from another investment stage (not already used).
    /// </summary>
    public static bool CanLinkToOccupancyStage(
        string occupancyStageId,
        IEnumerable<InvestmentStage> investmentStages,
        InvestmentStage? forStage)
        => !GetLinkedOccupancyStageIdsUsedByOtherStages(investmentStages, forStage)
            .Contains(occupancyStageId);
}
