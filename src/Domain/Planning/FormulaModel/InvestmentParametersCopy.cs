/*
 * Copies investment parameters so that edits can work on a separate object graph and be rolled
 * back. Clone builds a new instance with new depreciation, stage and occupancy objects, and
 * CopyInto writes a source back over an existing target. Both rebuild stages and occupancies
 * through the same helpers, so they copy the same set of fields.
 */
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Deep clone for editing and rollback in the UI.</summary>
public static class InvestmentParametersCopy
{
    public static InvestmentParameters Clone(InvestmentParameters source)
        => new()
        {
            IsActive = source.IsActive,
            AreaKind = source.AreaKind,
            Depreciation = new DepreciationParameters
            {
                BuildingDepreciationRate = source.Depreciation.BuildingDepreciationRate,
                LandImprovementDepreciationRate = source.Depreciation.LandImprovementDepreciationRate,
                LandImprovementShare = source.Depreciation.LandImprovementShare
            },
            InvestmentStages = source.InvestmentStages.Select(CloneStage).ToList(),
            OccupancyStages = source.OccupancyStages.Select(CloneOccupancy).ToList()
        };

    /// <summary>
    /// Updates target in place. The existing Depreciation object keeps its identity and receives
    /// new field values, so target.Depreciation must not be null. Both stage lists are replaced by
    /// fresh copies that share no objects with source.
    /// </summary>
    public static void CopyInto(InvestmentParameters source, InvestmentParameters target)
    {
        target.IsActive = source.IsActive;
        target.AreaKind = source.AreaKind;
        target.Depreciation.BuildingDepreciationRate = source.Depreciation.BuildingDepreciationRate;
        target.Depreciation.LandImprovementDepreciationRate = source.Depreciation.LandImprovementDepreciationRate;
        target.Depreciation.LandImprovementShare = source.Depreciation.LandImprovementShare;
        target.InvestmentStages = source.InvestmentStages.Select(CloneStage).ToList();
        target.OccupancyStages = source.OccupancyStages.Select(CloneOccupancy).ToList();
    }

    /// <summary>
    /// Copies each listed field into a new stage object. The copy is a different reference, which
    /// matters to code that compares stages by reference, such as
    /// GetLinkedOccupancyStageIdsUsedByOtherStages.
    /// </summary>
    private static InvestmentStage CloneStage(InvestmentStage s)
        => new()
        {
            Id = s.Id,
            Name = s.Name,
            CostPerSquareMeter = s.CostPerSquareMeter,
            LengthMonths = s.LengthMonths,
            Order = s.Order,
            LinkedOccupancyStageId = s.LinkedOccupancyStageId
        };

    private static OccupancyStage CloneOccupancy(OccupancyStage o)
        => new()
        {
            Id = o.Id,
            Name = o.Name,
            BoaSquareMeters = o.BoaSquareMeters,
            LoaSquareMeters = o.LoaSquareMeters,
            PlanYear = o.PlanYear,
            Month = o.Month
        };
}
