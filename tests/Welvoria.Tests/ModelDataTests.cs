/*
 * Runs the loaded core model end to end. It covers sheet types and templates from loading,
 * summaries and reports from AO and vagn inputs, investment rows from a provider, and the
 * liquidity goal seek. Most tests also check that the balance sheet balances.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class ModelDataTests
{
    /// <summary>
    /// Loaded once and shared by every test in the class.
    /// </summary>
    private static readonly CoreModel Model = new CoreModelLoader().Load();

    /// <summary>
    /// A three-year plan from 2026 with AO revenue 1000 and costs 300, vagn revenue 1200, a 10 %
    /// curve step in 2027, and 500 of opening liquidity against 500 of equity in 2025.
    /// </summary>
    private static PlanState NewPlan()
    {
        var plan = PlanFactory.CreateNewWithAoAndVagn(Model, new PlanSettings { FirstYear = 2026, NrOfYears = 3 });
        plan.Cells.Set("AO_1", "bostadsintakter", 2026, "1000");
        plan.Cells.Set("AO_1", "taxebundna_kostnader", 2026, "300");
        plan.Cells.Set("__procentkurvor__", "rc_intakter_kostnader_standard", 2027, "10");
        plan.Cells.Set("vagn_1", "boa_befintlig", 2026, "1000");
        plan.Cells.Set("vagn_1", "bostadsintakter", 2026, "1200");
        plan.Cells.Set("balansrakning_1", "likvida_medel", 2025, "500");
        plan.Cells.Set("balansrakning_1", "ovrigt_eget_kapital", 2025, "500");
        return plan;
    }

    /// <summary>
    /// Total assets must equal total liabilities and equity in every plan year, to six decimals.
    /// </summary>
    private static void AssertBalanced(PlanState plan)
    {
        foreach (var year in plan.Settings.Years)
            Assert.Equal(plan.Results.GetValue("balansrakning_1", "summa_tillgangar", year),
                plan.Results.GetValue("balansrakning_1", "summa_skulder_och_ek", year), 6);
    }

    [Fact]
    public void Load_GivesEverySheetTypeThePlanFactoryCreates_AndTheLayoutCatalog()
    {
        var plan = PlanFactory.CreateNewWithAoAndVagn(Model);

        Assert.All(plan.Sheets, s => Assert.True(Model.SheetTypes.ContainsKey(s.SheetTypeId), s.SheetTypeId));
        Assert.NotNull(Model.LayoutCatalog);
        // The factory gives four vagn templates and two charts. Its single vagn uses
        // tmpl_nybyggnation, which shows boa_forandrad.
        Assert.Equal(4, plan.VagnTemplates.Count);
        Assert.Equal("tmpl_nybyggnation", plan.Sheets.Single(s => s.SheetTypeId == "vagn").VagnTemplateId);
        Assert.Contains("boa_forandrad", plan.VagnTemplates.Single(t => t.Id == "tmpl_nybyggnation").VisibleRowIds);
        Assert.Equal(2, plan.Charts.Count);
    }

    [Fact]
    public void Recalculate_ComputesSummaryAndReportRowsFromAoAndVagnInputs()
    {
        var plan = NewPlan();

        new FormulaEngine(Model).Recalculate(plan);

        Assert.Equal(1000, plan.Results.GetValue("summa_ao_1", "summa_intakter", 2026), 6);
        Assert.Equal(1200, plan.Results.GetValue("summa_vagnar_1", "summa_intakter", 2026), 6);
        Assert.Equal(2200, plan.Results.GetValue("resultatrakning_1", "nettoomsattning", 2026), 6);
        // Both revenues grow by the 10 % step, giving 1100 + 1320 = 2420 in 2027.
        Assert.Equal(1100 + 1320, plan.Results.GetValue("resultatrakning_1", "nettoomsattning", 2027), 6);
        // The result before tax is 2200 − 300 = 1900, taxed at 0.206. Closing liquidity adds the
        // net result to the opening 500.
        Assert.Equal(1900 * 0.206, plan.Results.GetValue("skatteberakning_1", "aktuell_skatt", 2026), 6);
        Assert.Equal(1900 - 1900 * 0.206, plan.Results.GetValue("resultatrakning_1", "nettoresultat", 2026), 6);
        Assert.Equal(500 + 1900 - 1900 * 0.206, plan.Results.GetValue("kassaflodesanalys_1", "likvida_medel_ub", 2026), 6);
        AssertBalanced(plan);
    }

    [Fact]
    public void InvestmentProviderRows_FlowFromVagnIntoBalanceSheetAndCashFlow()
    {
        var plan = NewPlan();
        var values = new Dictionary<(string, int), double> { [("investering_nybyggnation", 2026)] = 800 };
        // A provider supplies 800 of new-build investment for 2026. The asserts follow it into
        // gross investment, property on the balance sheet and −800 in the investing cash flow.
        plan.ComputedRows.Register(new InvestmentParametersRowProvider("vagn_1",
            new InvestmentParametersCalculationResult { AnnualValues = values }));

        new FormulaEngine(Model).Recalculate(plan);

        Assert.Equal(800, plan.Results.GetValue("summa_vagnar_1", "summa_bruttoinvesteringar", 2026), 6);
        Assert.Equal(800, plan.Results.GetValue("balansrakning_1", "fastigheter", 2026), 6);
        Assert.Equal(-800, plan.Results.GetValue("kassaflodesanalys_1", "kassaflode_investering", 2026), 6);
        AssertBalanced(plan);
    }

    [Fact]
    public void GoalSeek_ReachesTheTargetClosingLiquidityEveryYear()
    {
        var plan = NewPlan();
        // Without the goal seek, the 2026 closing liquidity would be 500 + 1900 − 391.4 = 2008.6,
        // above the target of 1000. The seeker must therefore lower it, which shows as a negative
        // change in long-term debt.
        plan.Settings.BLAuto = true;
        plan.Settings.UbLikvidaMedelTkr = 1000;
        var engine = new FormulaEngine(Model);

        Assert.Equal(GoalSeekRunOutcome.Completed, LiquidFinancingGoalSeeker.Run(plan, engine));

        foreach (var year in plan.Settings.Years)
            Assert.Equal(1000, plan.Results.GetValue("kassaflodesanalys_1", "likvida_medel_ub", year), 0.5);
        Assert.True(plan.Results.GetValue("balanslikviditet_1", "forandring_langfristiga_skulder", 2026) < 0);
        AssertBalanced(plan);
    }
}
