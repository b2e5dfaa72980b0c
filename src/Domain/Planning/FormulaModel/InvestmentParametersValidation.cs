/*
 * Checks a set of investment parameters and gathers readable error messages instead of stopping at
 * the first problem. The result counts as valid only when no message was added. Occupancy stages
 * are checked for count, plan year and month, then the depreciation rates and the land-improvement
 * share. Investment stages are then checked for unlinked stages placed after linked ones, positive
 * length, links to existing occupancy stages and at most one linked stage per occupancy stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public sealed class InvestmentParametersValidationResult
{
    public bool IsValid => Errors.Count == 0;

    public List<string> Errors { get; } = [];
}

public static class InvestmentParametersValidation
{
    public static InvestmentParametersValidationResult Validate(InvestmentParameters parameters)
    {
        var result = new InvestmentParametersValidationResult();

        if (parameters.OccupancyStages.Count == 0)
        {
            result.Errors.Add("Minst en inflyttningsetapp krävs.");
        }

        foreach (var stage in parameters.OccupancyStages)
        {
            // Plan years start at 1 here, so 0 and negative values are rejected.
            if (stage.PlanYear < 1)
            {
                result.Errors.Add($"Inflyttningsetapp '{stage.Name}': planår måste vara minst 1.");
            }

            if (stage.Month is < 1 or > 12)
            {
                result.Errors.Add($"Inflyttningsetapp '{stage.Name}': månad måste vara 1–12.");
            }
        }

        var d = parameters.Depreciation;
        if (d.BuildingDepreciationRate < 0)
        {
            result.Errors.Add("Avskrivning på fastighet måste vara ≥ 0.");
        }

        if (d.LandImprovementDepreciationRate < 0)
        {
            result.Errors.Add("Avskrivning på markanläggning måste vara ≥ 0.");
        }

        // The share is a fraction, so 0.25 passes and 25 fails.
        if (d.LandImprovementShare is < 0 or > 1)
        {
            result.Errors.Add("Andel markanläggning måste ligga mellan 0 och 1.");
        }

        var beforeStages = parameters.InvestmentStages.Where(s => s.BeforeFirstOccupancy).ToList();
        var afterStages = parameters.InvestmentStages.Where(s => !s.BeforeFirstOccupancy).ToList();
        // Stages marked BeforeFirstOccupancy must all sort before every other stage. Example: with
        // other stages at Order 2 and 5, a before-stage at Order 3 is an error, while one at Order
        // 1 passes.
        if (beforeStages.Count > 0 && afterStages.Count > 0)
        {
            var minAfterOrder = afterStages.Min(s => s.Order);
            var misorderedBeforeStages = beforeStages
                .Where(s => s.Order >= minAfterOrder)
                .OrderBy(s => s.Order)
                .ToList();
            if (misorderedBeforeStages.Count > 0)
            {
                var names = string.Join(", ", misorderedBeforeStages.Select(s => $"'{s.Name}'"));
                result.Errors.Add(
                    $"Investeringsetapp {names} saknar koppling till inflyttning men ligger efter en kopplad etapp. " +
                    "Välj «Avser inflyttningsetapp» eller flytta etappen ovanför de kopplade.");
            }
        }

        // Ordinal comparison, so ids that differ only in case count as different.
        var occupancyIds = new HashSet<string>(parameters.OccupancyStages.Select(o => o.Id), StringComparer.Ordinal);
        foreach (var stage in parameters.InvestmentStages)
        {
            if (stage.LengthMonths <= 0)
            {
                result.Errors.Add($"Investeringsetapp '{stage.Name}': längd måste vara > 0 månader.");
            }

            // A null or empty link is allowed; only a non-empty id that is missing from the
            // occupancy stages is an error.
            if (!string.IsNullOrEmpty(stage.LinkedOccupancyStageId)
                && !occupancyIds.Contains(stage.LinkedOccupancyStageId))
            {
                result.Errors.Add($"Investeringsetapp '{stage.Name}': kopplad inflyttningsetapp finns inte.");
            }
        }

        // Undvik 1:N mellan inflyttningsetapper och investeringsetapper.
        var occupancyNameById = parameters.OccupancyStages.ToDictionary(o => o.Id, o => o.Name, StringComparer.Ordinal);
        // Only stages not marked before first occupancy are grouped. One message is added for each
        // occupancy stage that two or more of them link to.
        var linkedGroups = afterStages
            .Where(s => !string.IsNullOrEmpty(s.LinkedOccupancyStageId))
            .GroupBy(s => s.LinkedOccupancyStageId!, StringComparer.Ordinal)
            .Where(g => g.Count() > 1);
        foreach (var group in linkedGroups)
        {
            // Falls back to the raw id when no occupancy stage has it, a case the loop above has
            // already reported.
            var occupancyName = occupancyNameById.GetValueOrDefault(group.Key) ?? group.Key;
            var investmentNames = string.Join(", ", group.Select(s => $"'{s.Name}'"));
            result.Errors.Add(
                $"Flera investeringsetapper ({investmentNames}) är kopplade till inflyttningsetappen '{occupancyName}'. " +
                "Varje inflyttningsetapp får högst en kopplad investeringsetapp.");
        }

        return result;
    }
}
