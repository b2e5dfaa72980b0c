/*
 * Keeps the computed-row registry in step with each "vagn" sheet's investment parameters by either
 * dropping that sheet's provider or rebuilding it from a fresh calculation. SyncForSheet reads the
 * sheet's base year and the plan settings and runs the calculator. It then moves new-construction
 * spending from before the plan into the first plan year, converts the values to grid form and
 * registers a new provider under the sheet's stable provider id.
 */
using System;
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Synkar <see cref="InvestmentParametersCalculator"/> till <see cref="ComputedRowRegistry"/>.</summary>
public static class InvestmentParametersProviderManager
{
    public static void SyncAll(PlanState plan)
    {
        foreach (var sheet in plan.Sheets.Where(s =>
                     string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)))
        {
            SyncForSheet(plan, sheet.Id);
        }
    }

    public static void SyncForSheet(PlanState plan, string sheetId)
    {
        var providerId = InvestmentParametersRowProvider.GetProviderId(sheetId);

        // Missing or inactive parameters remove any provider registered earlier for this sheet and
        // stop here.
        if (!plan.InvestmentParametersBySheet.TryGetValue(sheetId, out var parameters) || !parameters.IsActive)
        {
            plan.ComputedRows.Unregister(providerId);
            return;
        }

        var baseYear = InvestmentParametersBaseYear.ForSheet(plan, sheetId);
        var calculated = InvestmentParametersCalculator.Calculate(
            parameters,
            baseYear,
            plan.Settings.FirstYear,
            plan.Settings.NrOfYears);
        // Months before the first plan year are folded into that year's new-construction
        // investment, as the investment parameters window's preview shows them.
        var annual = calculated.AnnualValues.ToDictionary(kv => kv.Key, kv => kv.Value);
        var firstYearKey = (InvestmentParameterTargetRows.InvesteringNybyggnation, plan.Settings.FirstYear);
        // Example: 100 in the first plan year plus 40 spent before it gives 140 under that year.
        // When the year has no entry, the default 0 is used.
        annual[firstYearKey] = annual.GetValueOrDefault(firstYearKey)
            + calculated.GetInvesteringNybyggnationBefore(plan.Settings.FirstYear);
        var gridResult = new InvestmentParametersCalculationResult
        {
            Validation = calculated.Validation,
            AnnualValues = InvestmentParameterGridValues.ToGridAnnualValues(annual),
            MonthlyValues = calculated.MonthlyValues
        };
        var provider = new InvestmentParametersRowProvider(sheetId, gridResult);
        plan.ComputedRows.Register(provider);
    }
}
