/*
 * Turns investment parameters into a monthly timeline of construction spending, occupied area and
 * depreciation, then rolls that timeline up into yearly rows for the output years. Calculate
 * validates the input and places each investment stage on calendar months, working backward from
 * the occupancy move-ins it feeds. It widens the timeline to cover the output years plus all
 * stages and move-ins, fills per-month schedules, then walks the months once to build running
 * totals. The per-month results are kept for diagnostics, and AggregateAnnualValues sums or
 * averages them per calendar year. No state is kept between calls, since each call builds its own
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Values for one calendar month as filled in by Calculate. The spend and depreciation fields are
/// amounts for that month, while the cumulative, area and base fields are levels reached at that
/// month.
/// </summary>
public sealed class InvestmentParametersMonthlyValues
{
    public double InvesteringNybyggnation { get; init; }
    /// <summary>
    /// Running total of each month's new-construction spend, from the first timeline month through
    /// this one.
    /// </summary>
    public double AckumuleradInvestering { get; init; }
    /// <summary>
    /// Sum of the areas of each occupancy whose move-in is at or before this month. Only this field
    /// or the next one gets filled, depending on the plan's AreaKind.
    /// </summary>
    public double AckumuleradBoa { get; init; }
    public double AckumuleradLoa { get; init; }
    /// <summary>
    /// Full investment of each stage whose end month has been reached, counted whole rather than as
    /// the amount spent so far.
    /// </summary>
    public double FardigstalldInvestering { get; init; }
    /// <summary>
    /// Building share of the investment in stages that are both finished and past their
    /// depreciation start. It is recomputed each month, not summed over months.
    /// </summary>
    public double AckumuleratByggnadsunderlag { get; init; }
    public double AckumuleratMarkanlUnderlag { get; init; }
    /// <summary>
    /// Monthly depreciation, computed as the base times the annual rate divided by 12.
    /// </summary>
    public double AvskrivningByggnader { get; init; }
    public double AvskrivningMarkanl { get; init; }
}

/// <summary>
/// Outcome of one Calculate call. When validation fails or the parameters are inactive, only
/// Validation is set and both dictionaries stay empty.
/// </summary>
public sealed class InvestmentParametersCalculationResult
{
    public InvestmentParametersValidationResult Validation { get; init; } = new();

    /// <summary>
    /// (rowId, calendarYear) => annual value aggregated from the monthly values
    /// (sums, or monthly averages for the area rows).
    /// </summary>
    public IReadOnlyDictionary<(string RowId, int CalendarYear), double> AnnualValues { get; init; }
        = new Dictionary<(string, int), double>();

    /// <summary>
    /// Month-level values for diagnostics.
    /// </summary>
    public IReadOnlyDictionary<InvestmentYearMonth, InvestmentParametersMonthlyValues> MonthlyValues { get; init; }
        = new Dictionary<InvestmentYearMonth, InvestmentParametersMonthlyValues>();

    /// <summary>
    /// Missing keys read as zero, so any row asked of an empty result returns 0.0.
    /// </summary>
    public double GetAnnualValue(string rowId, int calendarYear)
        => AnnualValues.TryGetValue((rowId, calendarYear), out double value) ? value : 0.0;

    /// <summary>
    /// New-construction investment in the months before <paramref name="firstYear"/>, which the
    /// plan shows in its first year.
    /// </summary>
    public double GetInvesteringNybyggnationBefore(int firstYear)
        => MonthlyValues.Where(kv => kv.Key.Year < firstYear).Sum(kv => kv.Value.InvesteringNybyggnation);
}

/// <summary>
/// Pure sequential investment calculator. Occupancy and investment stages are placed
/// on a monthly timeline from their plan-relative year and month.
/// </summary>
public static class InvestmentParametersCalculator
{
    /// <summary>
    /// Runs the whole calculation. baseYear anchors the plan-relative years and months of stages
    /// and occupancies, while outputFirstYear and outputNrOfYears choose the calendar years that
    /// get annual values.
    /// </summary>
    public static InvestmentParametersCalculationResult Calculate(
        InvestmentParameters parameters,
        int baseYear,
        int outputFirstYear,
        int outputNrOfYears)
    {
        InvestmentParametersValidationResult validation = InvestmentParametersValidation.Validate(parameters);
        if (!validation.IsValid)
        {
            return new InvestmentParametersCalculationResult { Validation = validation };
        }

        // Inactive parameters still carry their validation result but produce no values.
        if (!parameters.IsActive)
        {
            return new InvestmentParametersCalculationResult { Validation = validation };
        }

        // Inclusive last year: a first year of 2025 with 3 years gives 2027.
        int outputLastYear = outputFirstYear + outputNrOfYears - 1;
        // Sorted by plan year, then month, so the first entry is the earliest move-in and anchors
        // the stages placed before first occupancy. At least one occupancy is needed here, since
        // the index throws on an empty list.
        List<OccupancyStage> sortedOccupancies = parameters.OccupancyStages
            .OrderBy(o => o.PlanYear)
            .ThenBy(o => o.Month)
            .ToList();
        OccupancyStage firstOccupancy = sortedOccupancies[0];
        InvestmentYearMonth inflyttning = InvestmentYearMonth.FromPlanRelative(
            baseYear,
            firstOccupancy.PlanYear,
            firstOccupancy.Month);

        // Lookup used by linked stages. ToDictionary throws if two occupancies share an Id under
        // ordinal comparison.
        Dictionary<string, OccupancyStage> occupancyById = sortedOccupancies
            .ToDictionary(o => o.Id, StringComparer.Ordinal);

        double firstOccupancyArea = firstOccupancy.GetSquareMeters();
        double landShare = parameters.Depreciation.LandImprovementShare;
        // A land share of 0.1 leaves 0.9 of each depreciation base for buildings.
        double buildingShare = 1.0 - landShare;

        List<PlacedInvestmentStage> placedStages = PlaceInvestmentStages(
            parameters.InvestmentStages,
            inflyttning,
            baseYear,
            occupancyById,
            firstOccupancyArea);

        (InvestmentYearMonth timelineStart, InvestmentYearMonth timelineEnd) =
            ComputeTimelineBounds(placedStages, sortedOccupancies, inflyttning, baseYear, outputFirstYear, outputLastYear);

        // Each timeline month is pre-seeded with zero, so the later lookups and += on these
        // dictionaries always find a key.
        List<InvestmentYearMonth> months = EnumerateMonths(timelineStart, timelineEnd).ToList();
        Dictionary<InvestmentYearMonth, double> investmentSchedule = months.ToDictionary(m => m, _ => 0.0);
        Dictionary<InvestmentYearMonth, double> cumulativeBoa = months.ToDictionary(m => m, _ => 0.0);
        Dictionary<InvestmentYearMonth, double> cumulativeLoa = months.ToDictionary(m => m, _ => 0.0);

        foreach (PlacedInvestmentStage placed in placedStages)
        {
            InvestmentYearMonth m = placed.Start;
            // Spreads the stage's cost evenly over LengthMonths months counted forward from Start,
            // which lands on End.
            for (int month = 0; month < placed.Stage.LengthMonths; month++)
            {
                if (!investmentSchedule.ContainsKey(m))
                {
                    investmentSchedule[m] = 0.0;
                }

                investmentSchedule[m] += placed.MonthlyInvestment;
                m = m.AddMonths(1);
            }
        }

        foreach (OccupancyStage occupancy in sortedOccupancies)
        {
            InvestmentYearMonth moveIn = InvestmentYearMonth.FromPlanRelative(
                baseYear,
                occupancy.PlanYear,
                occupancy.Month);
            double area = occupancy.GetSquareMeters();

            // Area is a step that stays on from the move-in month to the end of the timeline, and
            // overlapping occupancies add up.
            foreach (InvestmentYearMonth month in months.Where(m => m.CompareTo(moveIn) >= 0))
            {
                // The plan-wide AreaKind decides whether area counts as Loa or Boa, not the
                // occupancy itself.
                if (parameters.AreaKind == OccupancyAreaKind.Loa)
                {
                    cumulativeLoa[month] += area;
                }
                else
                {
                    cumulativeBoa[month] += area;
                }
            }
        }

        double cumulativeInvestment = 0.0;
        double buildingBase = 0.0;
        double landBase = 0.0;
        var monthly = new Dictionary<InvestmentYearMonth, InvestmentParametersMonthlyValues>();

        foreach (InvestmentYearMonth month in months)
        {
            double investmentThisMonth = investmentSchedule[month];
            cumulativeInvestment += investmentThisMonth;

            // A stage counts as completed with its full total from its end month onward.
            double completed = placedStages
                .Where(p => p.End.CompareTo(month) <= 0)
                .Sum(p => p.TotalInvestment);

            // A stage depreciates only once it is finished and at or past its DepreciationStart.
            // For a linked stage placed by default, that is the move-in month, one month after its
            // end.
            double depreciationBase = placedStages
                .Where(p => p.End.CompareTo(month) <= 0
                            && p.DepreciationStart.CompareTo(month) <= 0)
                .Sum(p => p.TotalInvestment);

            buildingBase = depreciationBase * buildingShare;
            landBase = depreciationBase * landShare;

            // Example: a base of 12,000,000 with a land share of 0.1 gives a building base of
            // 10,800,000, and an annual rate of 0.02 gives 18,000 per month.
            double buildingDepreciation = buildingBase * parameters.Depreciation.BuildingDepreciationRate / 12.0;
            double landDepreciation = landBase * parameters.Depreciation.LandImprovementDepreciationRate / 12.0;

            monthly[month] = new InvestmentParametersMonthlyValues
            {
                InvesteringNybyggnation = investmentThisMonth,
                AckumuleradInvestering = cumulativeInvestment,
                AckumuleradBoa = cumulativeBoa[month],
                AckumuleradLoa = cumulativeLoa[month],
                FardigstalldInvestering = completed,
                AckumuleratByggnadsunderlag = buildingBase,
                AckumuleratMarkanlUnderlag = landBase,
                AvskrivningByggnader = buildingDepreciation,
                AvskrivningMarkanl = landDepreciation
            };
        }

        // Months before the first output year stay in the monthly values but do not enter the
        // annual rows. GetInvesteringNybyggnationBefore reads them from there.
        Dictionary<(string RowId, int CalendarYear), double> annual =
            AggregateAnnualValues(monthly, outputFirstYear, outputLastYear);

        return new InvestmentParametersCalculationResult
        {
            Validation = validation,
            AnnualValues = annual,
            MonthlyValues = monthly
        };
    }

    /// <summary>
    /// Places the linked stages first, then the before-first-occupancy stages ahead of the earliest
    /// linked start. Linked stages that share an occupancy stack backward in ascending Order: the
    /// lowest Order ends just before the move-in, and each following one ends the month before the
    /// previous one starts.
    /// </summary>
    private static List<PlacedInvestmentStage> PlaceInvestmentStages(
        IEnumerable<InvestmentStage> stages,
        InvestmentYearMonth anchor,
        int baseYear,
        IReadOnlyDictionary<string, OccupancyStage> occupancyById,
        double firstOccupancyArea)
    {
        List<InvestmentStage> beforeStages = stages
            .Where(s => s.BeforeFirstOccupancy)
            .OrderBy(s => s.Order)
            .ToList();

        List<InvestmentStage> linkedStages = stages
            .Where(s => !s.BeforeFirstOccupancy)
            .OrderBy(s => s.Order)
            .ToList();

        var placed = new List<PlacedInvestmentStage>();
        var nextStartByOccupancy = new Dictionary<string, InvestmentYearMonth>(StringComparer.Ordinal);
        InvestmentYearMonth? earliestLinkedStart = null;

        foreach (InvestmentStage stage in linkedStages)
        {
            OccupancyStage linked = occupancyById[stage.LinkedOccupancyStageId!];
            double linkedArea = linked.GetSquareMeters();
            InvestmentYearMonth linkedMoveIn = InvestmentYearMonth.FromPlanRelative(
                baseYear,
                linked.PlanYear,
                linked.Month);
            // Example: a move-in of 2026-03 gives a default end of 2026-02, so a 6-month stage
            // starts in 2025-09.
            InvestmentYearMonth defaultEnd = linkedMoveIn.AddMonths(-1);
            InvestmentYearMonth end = nextStartByOccupancy.TryGetValue(linked.Id, out InvestmentYearMonth allocatedStart)
                ? allocatedStart.AddMonths(-1)
                : defaultEnd;

            InvestmentYearMonth start = end.AddMonths(-(stage.LengthMonths - 1));
            earliestLinkedStart = earliestLinkedStart is null
                ? start
                : InvestmentYearMonth.Min(earliestLinkedStart.Value, start);

            placed.Add(CreatePlaced(stage, start, end, linkedMoveIn, linkedArea));
            // Records the start so the next stage for the same occupancy ends the month before it.
            nextStartByOccupancy[linked.Id] = start;
        }

        // Before-stages are placed from the highest Order down, so the lowest Order ends up
        // earliest. The chain ends the month before the earliest linked start, or before the first
        // move-in if there are no linked stages.
        InvestmentYearMonth beforeEnd = (earliestLinkedStart ?? anchor).AddMonths(-1);
        for (int i = beforeStages.Count - 1; i >= 0; i--)
        {
            InvestmentStage stage = beforeStages[i];
            InvestmentYearMonth start = beforeEnd.AddMonths(-(stage.LengthMonths - 1));
            // These stages depreciate from the first move-in and are costed on the first
            // occupancy's area.
            placed.Add(CreatePlaced(stage, start, beforeEnd, anchor, firstOccupancyArea));
            beforeEnd = start.AddMonths(-1);
        }

        return placed;
    }

    private static PlacedInvestmentStage CreatePlaced(
        InvestmentStage stage,
        InvestmentYearMonth start,
        InvestmentYearMonth end,
        InvestmentYearMonth depreciationStart,
        double linkedArea)
    {
        // Example: 1,000 m² at 20,000 per m² over 10 months gives 20,000,000 in total and
        // 2,000,000 per month. A length of zero or less gives no monthly amount.
        double totalInvestment = linkedArea * stage.CostPerSquareMeter;
        double monthlyInvestment = stage.LengthMonths > 0 ? totalInvestment / stage.LengthMonths : 0.0;
        return new PlacedInvestmentStage
        {
            Stage = stage,
            Start = start,
            End = end,
            DepreciationStart = depreciationStart,
            TotalInvestment = totalInvestment,
            MonthlyInvestment = monthlyInvestment
        };
    }

    /// <summary>
    /// Starts from January of the first output year through December of the last. It then widens to
    /// each stage's start and end and each move-in, so every output year has twelve months and
    /// nothing placed falls outside the timeline.
    /// </summary>
    private static (InvestmentYearMonth Start, InvestmentYearMonth End) ComputeTimelineBounds(
        List<PlacedInvestmentStage> placedStages,
        List<OccupancyStage> occupancyStages,
        InvestmentYearMonth anchor,
        int baseYear,
        int outputFirstYear,
        int outputLastYear)
    {
        InvestmentYearMonth start = new(outputFirstYear, 1);
        InvestmentYearMonth end = new(outputLastYear, 12);

        if (placedStages.Count > 0)
        {
            foreach (PlacedInvestmentStage placed in placedStages)
            {
                start = InvestmentYearMonth.Min(start, placed.Start);
                end = InvestmentYearMonth.Max(end, placed.End);
            }
        }

        foreach (OccupancyStage occupancy in occupancyStages)
        {
            InvestmentYearMonth moveIn = InvestmentYearMonth.FromPlanRelative(
                baseYear,
                occupancy.PlanYear,
                occupancy.Month);
            start = InvestmentYearMonth.Min(start, moveIn);
            end = InvestmentYearMonth.Max(end, moveIn);
        }

        return (start, end);
    }

    /// <summary>
    /// Lazily yields the months from start to end inclusive, and yields nothing if start is after
    /// end.
    /// </summary>
    private static IEnumerable<InvestmentYearMonth> EnumerateMonths(
        InvestmentYearMonth start,
        InvestmentYearMonth end)
    {
        InvestmentYearMonth cursor = start;
        while (cursor.CompareTo(end) <= 0)
        {
            yield return cursor;
            cursor = cursor.AddMonths(1);
        }
    }

    /// <summary>
    /// Flow rows sum the year's months, while area rows average the cumulative area over the
    /// months. Example: 1,200 m² moving in from July gives (6 × 0 + 6 × 1,200) / 12 = 600 for that
    /// year.
    /// </summary>
    private static Dictionary<(string RowId, int CalendarYear), double> AggregateAnnualValues(
        Dictionary<InvestmentYearMonth, InvestmentParametersMonthlyValues> monthly,
        int planFirstYear,
        int planLastYear)
    {
        var annual = new Dictionary<(string, int), double>();

        for (int year = planFirstYear; year <= planLastYear; year++)
        {
            List<InvestmentYearMonth> monthsInYear = monthly.Keys
                .Where(m => m.Year == year)
                .OrderBy(m => m.Month)
                .ToList();

            // A year with no timeline months gets zero for each target row.
            if (monthsInYear.Count == 0)
            {
                foreach (string rowId in InvestmentParameterTargetRows.All)
                {
                    annual[(rowId, year)] = 0.0;
                }

                continue;
            }

            annual[("investering_nybyggnation", year)] =
                monthsInYear.Sum(m => monthly[m].InvesteringNybyggnation);

            annual[("boa_forandrad", year)] =
                monthsInYear.Average(m => monthly[m].AckumuleradBoa);

            annual[("loa_forandrad", year)] =
                monthsInYear.Average(m => monthly[m].AckumuleradLoa);

            annual[("avskrivning_byggnader", year)] =
                monthsInYear.Sum(m => monthly[m].AvskrivningByggnader);

            annual[("avskrivning_markanl", year)] =
                monthsInYear.Sum(m => monthly[m].AvskrivningMarkanl);
        }

        return annual;
    }

    /// <summary>
    /// A stage fixed to calendar months together with its derived amounts, used only inside this
    /// calculator.
    /// </summary>
    private sealed class PlacedInvestmentStage
    {
        public required InvestmentStage Stage { get; init; }
        public required InvestmentYearMonth Start { get; init; }
        public required InvestmentYearMonth End { get; init; }
        public required InvestmentYearMonth DepreciationStart { get; init; }
        public required double TotalInvestment { get; init; }
        public required double MonthlyInvestment { get; init; }
    }
}
