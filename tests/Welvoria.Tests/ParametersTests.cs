/*
 * Checks the input calculators around a vagn: staged investment and depreciation from
 * InvestmentParameters, the investment appraisal, rate-curve bindings per row, vacancy curves and
 * kr/m² templates. The calculators are called either directly or through the plan and the engine.
 * Plan edits are followed by Recalculate before any result is read.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class ParametersTests
{
    private static readonly FormulaEngine Engine = new(TestPlan.Model);

    [Fact]
    public void InvestmentParameters_StagesGiveInvestmentAreaAndDepreciationPerYear_AndInvalidInputGivesNoValues()
    {
        // Move-in comes in month 7 of plan year 2 with 1200 m² of BOA. The Hus stage is linked to
        // it and ends there.
        var occupancy = new OccupancyStage { Name = "Hus A", PlanYear = 2, Month = 7, BoaSquareMeters = 1200 };
        var parameters = new InvestmentParameters
        {
            IsActive = true,
            OccupancyStages = { occupancy },
            InvestmentStages =
            {
                new InvestmentStage { Name = "Mark", CostPerSquareMeter = 1000, LengthMonths = 6, Order = 0 },
                new InvestmentStage { Name = "Hus", CostPerSquareMeter = 24000, LengthMonths = 12, Order = 1, LinkedOccupancyStageId = occupancy.Id },
            },
            Depreciation = { BuildingDepreciationRate = 0.02, LandImprovementDepreciationRate = 0.05, LandImprovementShare = 0.2 },
        };

        // Mark (6 months, order 0) comes before Hus (12 months ending at the July move-in). So
        // 2026 gets all of Mark, 1200 × 1000, plus half of Hus, 1200 × 24000 × 6/12, and the other
        // half falls in 2027.
        var result = InvestmentParametersCalculator.Calculate(parameters, 2026, 2026, 3);

        Assert.True(result.Validation.IsValid);
        Assert.Equal(1200 * 1000 + 1200 * 24000 * 6 / 12.0, result.GetAnnualValue("investering_nybyggnation", 2026), 3);
        Assert.Equal(1200 * 24000 * 6 / 12.0, result.GetAnnualValue("investering_nybyggnation", 2027), 3);
        // The area arrives at mid-year: half of 1200 in 2027 and all of it in 2028.
        Assert.Equal(600, result.GetAnnualValue("boa_forandrad", 2027), 6);
        Assert.Equal(1200, result.GetAnnualValue("boa_forandrad", 2028), 6);
        // Total cost is 1200 × (1000 + 24000). Buildings take the 0.8 not set aside for land
        // improvements and depreciate at 0.02 for half a year in 2027. Land improvements
        // depreciate at 0.05 for a full year in 2028.
        var total = 1200 * 25000.0;
        Assert.Equal(total * 0.8 * 0.02 * 6 / 12, result.GetAnnualValue("avskrivning_byggnader", 2027), 3);
        Assert.Equal(total * 0.2 * 0.05, result.GetAnnualValue("avskrivning_markanl", 2028), 3);

        // Three faults are introduced: a zero stage length, a link to a missing occupancy stage,
        // and a share of 20. Validation lists three errors, and every annual value is zero.
        parameters.InvestmentStages[0].LengthMonths = 0;
        parameters.InvestmentStages[1].LinkedOccupancyStageId = "saknas";
        parameters.Depreciation.LandImprovementShare = 20;
        var invalid = InvestmentParametersCalculator.Calculate(parameters, 2026, 2026, 3);
        Assert.Equal(3, invalid.Validation.Errors.Count);
        Assert.Equal(0, invalid.GetAnnualValue("investering_nybyggnation", 2026));

        // A stage that ends at a move-in in January of the first plan year falls in the year
        // before: the vagn gets it in its first year.
        var plan = TestPlan.New();
        var moveIn = new OccupancyStage { Name = "Hus B", PlanYear = 1, Month = 1, BoaSquareMeters = 1000 };
        plan.InvestmentParametersBySheet["vagn_1"] = new InvestmentParameters
        {
            IsActive = true,
            OccupancyStages = { moveIn },
            InvestmentStages = { new InvestmentStage { Name = "Bygg", CostPerSquareMeter = 10000, LengthMonths = 12, LinkedOccupancyStageId = moveIn.Id } },
        };
        // SyncForSheet registers the calculated values for vagn_1 before the engine runs.
        InvestmentParametersProviderManager.SyncForSheet(plan, "vagn_1");
        Engine.Recalculate(plan);
        Assert.Equal(10000, plan.Results.GetValue("vagn_1", "investering_nybyggnation", 2026), 6);
        Assert.Equal(0, plan.Results.GetValue("vagn_1", "investering_nybyggnation", 2027), 6);
    }

    [Fact]
    public void Investeringskalkyl_DiscountsTheVagnsDriftnettoAndSubtractsTheBaseInvestment()
    {
        var plan = TestPlan.New();
        plan.Cells.Set("vagn_1", "investering_nybyggnation", 2026, "10000");
        Engine.Recalculate(plan);
        // KalkylrantaRaw =D8+0.01 resolves to 0.05 + 0.01 = 0.06, the rate used for discounting.
        var p = new InvesteringskalkylParams { Direktavkastningskrav = 0.05, KalkylrantaRaw = "=D8+0.01", GrundinvesteringLage = GrundinvesteringLage.ValtAr };

        var r = InvesteringskalkylCalculator.Calculate(p, new InvesteringskalkylRequest { SheetId = "vagn_1", StartYear = 2026 },
            (row, year) => plan.Results.GetValue("vagn_1", row, year), 2026, 3);

        // Ten years of driftnetto 1200 are discounted at 6 %. The residual value is 1200 / 0.05 =
        // 24000, discounted at year 11, and the 10000 investment is subtracted.
        var nuvarde = Enumerable.Range(1, 10).Sum(t => 1200 / Math.Pow(1.06, t));
        Assert.Equal(0.06, r.Kalkylranta, 9);
        // The UI text −0,5 is read as percentage points with a decimal comma, so 0.05 − 0.005 =
        // 0.045.
        Assert.True(InvesteringskalkylParams.TryParseKalkylrantaUi("-0,5", out var offset));
        Assert.Equal(0.045, new InvesteringskalkylParams { Direktavkastningskrav = 0.05, KalkylrantaRaw = offset }.ResolveKalkylranta(), 9);
        Assert.Equal(11, r.Years.Count);
        Assert.Equal(nuvarde, r.SummaNuvardeDriftnetto, 6);
        Assert.Equal(24000, r.Restvarde, 6);
        Assert.Equal(10000, r.Grundinvestering, 6);
        Assert.Equal(nuvarde + 24000 / Math.Pow(1.06, 11) - 10000, r.NuvardeNetto, 6);
    }

    [Fact]
    public void RateCurves_EachRowReadsItsBoundCurve_AndARemovedCurveLeavesNoGrowth()
    {
        var plan = TestPlan.New();
        plan.Cells.Set("AO_1", "lokalintakter", 2026, "1000");
        // The standard curve adds 10 % in 2027. The new curve adds 20 % and is bound only to
        // bostadsintakter, so that row grows from 1000 to 1200 while lokalintakter grows to 1100.
        plan.Cells.Set(RateCurveStore.CellsSheetId, "rc_intakter_kostnader_standard", 2027, "10");
        var curve = RateCurveRowOperations.AddCurveRow(plan, "intakter_kostnader", "Kurva 2");
        plan.Cells.Set(RateCurveStore.CellsSheetId, curve.Id, 2027, "20");
        plan.RateCurves.RowBindings[RateCurveStore.BindingKey("AO_1", "bostadsintakter")] = curve.Id;

        Engine.Recalculate(plan);
        Assert.Equal(1200, plan.Results.GetValue("AO_1", "bostadsintakter", 2027), 6);
        Assert.Equal(1100, plan.Results.GetValue("AO_1", "lokalintakter", 2027), 6);

        // Removing a bound curve sets its binding to NoCurveBindingId, not back to the standard
        // curve, so bostadsintakter stays at 1000.
        RateCurveRowOperations.RemoveCurveRow(plan, curve.Id);
        Engine.Recalculate(plan);
        Assert.Equal(RateCurveStore.NoCurveBindingId, plan.RateCurves.RowBindings[RateCurveStore.BindingKey("AO_1", "bostadsintakter")]);
        Assert.Equal(1000, plan.Results.GetValue("AO_1", "bostadsintakter", 2027), 6);
    }

    [Fact]
    public void VacancyCurve_PickedForAnAoAndCopiedToTheVagnar_GivesHyresbortfall()
    {
        var plan = TestPlan.New();
        var curveId = plan.RateCurves.TryGetDefaultRowIdForType("vakanser")!;
        // A 5 in 2026 and a 0.02 in 2027 both act as rates: 5 % and 2 % of AO revenue 1000 give
        // −50 and −20.
        plan.Cells.Set(RateCurveStore.CellsSheetId, curveId, 2026, "5");
        plan.Cells.Set(RateCurveStore.CellsSheetId, curveId, 2027, "0.02");

        plan.SetVacancyCurveId("AO_1", curveId);
        // Each vagn takes the AO's curve, so vagn_1 loses 5 % of 1200, which is −60, and net sales
        // come to 950 + 1140.
        foreach (var vagn in plan.SheetsOfType("vagn"))
            plan.SetVacancyCurveId(vagn.Id, plan.GetVacancyCurveId("AO_1"));
        Engine.Recalculate(plan);

        Assert.Equal(-50, plan.Results.GetValue("AO_1", "hyresbortfall_bostader", 2026), 6);
        Assert.Equal(-20, plan.Results.GetValue("AO_1", "hyresbortfall_bostader", 2027), 6);
        Assert.Equal(-60, plan.Results.GetValue("vagn_1", "hyresbortfall_bostader", 2026), 6);
        Assert.Equal(950 + 1140, plan.Results.GetValue("resultatrakning_1", "nettoomsattning", 2026), 6);
    }

    [Fact]
    public void KvmTemplate_LinkedToAVagnSection_ReplacesItsBaseYearKrPerSqm()
    {
        var plan = TestPlan.New();
        // A template sets bostadsintakter to 1500. Linking its intäkter section replaces the
        // vagn's base-year 1200, and unlinking brings 1200 back.
        plan.KvmTemplates.Templates.Add(new KvmTemplate { Id = "kvm_1", Label = "Nyproduktion", Values = { ["bostadsintakter"] = 1500 } });

        plan.KvmTemplates.LinkSection("vagn_1", KvmTemplateStore.SectionIntakter, "kvm_1");
        Engine.Recalculate(plan);
        Assert.Equal(1500, plan.Results.GetValue("vagn_1", "bostadsintakter", 2026), 6);

        plan.KvmTemplates.UnlinkSection("vagn_1", KvmTemplateStore.SectionIntakter);
        Engine.Recalculate(plan);
        Assert.Equal(1200, plan.Results.GetValue("vagn_1", "bostadsintakter", 2026), 6);
    }
}
