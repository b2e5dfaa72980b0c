/*
 * Tests that plan-structure changes keep the sums and inputs consistent. The changes covered are
 * advancing the budget year, adding and removing trailing years, adding and removing sheets,
 * moving a vagn's base year, default templates, and etikett-based summation filters. Each test
 * starts from TestPlan.New, applies the change and, where results matter, recalculates with the
 * shared Engine before checking cells and Results. AddVagn inserts extra vagn sheets right after
 * the first vagn, with their own 2026 inputs.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class StructureTests
{
    /// <summary>
    /// The engine is built once from the model. Each test passes its own plan to Recalculate.
    /// </summary>
    private static readonly FormulaEngine Engine = new(TestPlan.Model);

    /// <summary>
    /// The new vagn copies the first vagn's start year and template id. Its 2026 boa and revenue
    /// inputs are stored as strings, as the plan's cells expect. The tests expect boa 500 with 2000
    /// per square metre to yield 1000.
    /// </summary>
    private static SheetInstance AddVagn(PlanState plan, string id, int boa, int krPerSqm)
    {
        var first = plan.Sheets.First(s => s.SheetTypeId == "vagn");
        var vagn = new SheetInstance { Id = id, SheetTypeId = "vagn", Label = id, StartYear = first.StartYear, VagnTemplateId = first.VagnTemplateId };
        // The new sheet is inserted directly after the first vagn rather than at the end of the
        // sheet list.
        plan.Sheets.Insert(plan.Sheets.IndexOf(first) + 1, vagn);
        plan.Cells.Set(id, "boa_befintlig", 2026, boa.ToString());
        plan.Cells.Set(id, "bostadsintakter", 2026, krPerSqm.ToString());
        return vagn;
    }

    [Fact]
    public void BudgetYearAdvance_MovesThePlanOneYear_SeedsTheNewFirstYearAndShiftsVagnBaseYears()
    {
        var plan = TestPlan.New();
        // Curve rates are set on the __procentkurvor__ sheet: 10 for 2027 and 5 for 2028. The
        // advance and the 2029 result depend on these.
        plan.Cells.Set("__procentkurvor__", "rc_intakter_kostnader_standard", 2027, "10");
        plan.Cells.Set("__procentkurvor__", "rc_intakter_kostnader_standard", 2028, "5");
        plan.CellComments.Set("AO_1", "bostadsintakter", 2026, "gammal");
        plan.Cells.Set("skatteberakning_1", "underskott_ib", 2026, "100");

        // The advance moves the first year from 2026 to 2027. Adding a trailing year keeps the
        // plan at 3 years.
        var result = BudgetYearAdvancer.Advance(plan, TestPlan.Model, addTrailingYear: true);
        Engine.Recalculate(plan);

        Assert.Equal((2026, 2027, 3, 1, true), (result.OldFirstYear, result.NewFirstYear, result.NewNrOfYears, result.ShiftedVagnBaseYears, result.AddedTrailingYear));
        Assert.Equal([2027, 2028, 2029], plan.Settings.Years);
        // The new first-year input is 1100, which is the 2026 input of 1000 grown by the 2027 rate
        // of 10.
        Assert.Equal("1100", plan.Cells.Get("AO_1", "bostadsintakter", 2027));
        Assert.Null(plan.Cells.Get("AO_1", "bostadsintakter", 2026));
        // The comment on the dropped 2026 cell is deleted, and counted as one deletion.
        Assert.Equal(1, result.DeletedCommentCount);
        Assert.Equal("0", plan.Cells.Get("skatteberakning_1", "underskott_ib", 2027));
        Assert.Equal(2027, plan.Sheets.Single(s => s.Id == "vagn_1").StartYear);
        // The new 2029 rate copies the 2028 rate of 5.
        Assert.Equal("5", plan.Cells.Get("__procentkurvor__", "rc_intakter_kostnader_standard", 2029));
        // The 2029 result is 1100 × 1.05 × 1.05, because both 2028 and 2029 grow by 5.
        Assert.Equal(1100 * 1.05 * 1.05, plan.Results.GetValue("AO_1", "bostadsintakter", 2029), 6);
    }

    [Fact]
    public void TrailingYears_AddCopiesTheLastYearsInputs_RemoveDropsTheirCells_AndBothKeepTheBounds()
    {
        var plan = TestPlan.New();
        plan.Cells.Set("AO_1", "summa_nettoinvesteringar", 2028, "50");
        var bottom = UserBlockEditor.EnsureRegion(plan.Sheets.Single(s => s.Id == "AO_1"), UserBlockRegionKind.Bottom, 2, 3);

        var added = BudgetYearAdvancer.AddTrailingYears(plan, TestPlan.Model, 2);
        Assert.Equal((3, 5), (added.OldNrOfYears, added.NewNrOfYears));
        // The new final year, 2030, receives the "50" input from the last year before the
        // addition, 2028.
        Assert.Equal("50", plan.Cells.Get("AO_1", "summa_nettoinvesteringar", 2030));
        Assert.Equal(5, bottom.ColCount);

        // Removing 3 of the 5 years leaves 2026–2027. The three deleted cells are the "50" inputs
        // in 2028–2030.
        var removed = BudgetYearAdvancer.RemoveTrailingYears(plan, 3);
        Assert.Equal(2, plan.Settings.NrOfYears);
        Assert.Equal(3, removed.DeletedCellCount);
        Assert.Null(plan.Cells.Get("AO_1", "summa_nettoinvesteringar", 2028));
        Assert.Equal(2, bottom.ColCount);

        // Adding MaxPlanYears − 1 years to 2 would exceed the limit, so the call throws.
        Assert.Throws<InvalidOperationException>(() => BudgetYearAdvancer.AddTrailingYears(plan, TestPlan.Model, BudgetYearAdvancer.MaxPlanYears - 1));
        // Removing both remaining years would leave none, so the call throws and the year count
        // stays at 2.
        Assert.Throws<InvalidOperationException>(() => BudgetYearAdvancer.RemoveTrailingYears(plan, 2));
        Assert.Equal(2, plan.Settings.NrOfYears);
    }

    [Fact]
    public void AddedAoAndVagn_CountInTheSums_UntilRemovedOrLeftOutOfSummaVagnar()
    {
        var plan = TestPlan.New();
        plan.Sheets.Insert(1, new SheetInstance { Id = "AO_2", SheetTypeId = "ao", Label = "AO 2" });
        plan.Cells.Set("AO_2", "bostadsintakter", 2026, "500");
        var vagn2 = AddVagn(plan, "vagn_2", 500, 2000);

        Engine.Recalculate(plan);
        // The AO sum is 1500: 1000 from AO_1 plus 500 from AO_2.
        Assert.Equal(1500, plan.Results.GetValue("summa_ao_1", "summa_intakter", 2026), 6);
        // The vagn sum is 1200 from vagn_1 plus 1000 from vagn_2.
        Assert.Equal(1200 + 1000, plan.Results.GetValue("summa_vagnar_1", "bostadsintakter", 2026), 6);

        vagn2.Summera = false;
        plan.Sheets.RemoveAll(s => s.Id == "AO_2");
        // Removing the sheet alone leaves its cells behind, so they are cleared separately.
        plan.Cells.RemoveAllForSheet("AO_2");
        Engine.Recalculate(plan);
        Assert.Equal(1000, plan.Results.GetValue("summa_ao_1", "summa_intakter", 2026), 6);
        Assert.Equal(1200, plan.Results.GetValue("summa_vagnar_1", "bostadsintakter", 2026), 6);
        // With Summera false, vagn_2 is left out of the sum but its own row is still computed.
        Assert.Equal(1000, plan.Results.GetValue("vagn_2", "bostadsintakter", 2026), 6);
    }

    [Fact]
    public void VagnBaseYearChange_MovesItsInvestmentParameterRowsToTheNewYear()
    {
        var plan = TestPlan.New();
        var occupancy = new OccupancyStage { Name = "Hus A", PlanYear = 2, Month = 1, BoaSquareMeters = 1000 };
        plan.InvestmentParametersBySheet["vagn_1"] = new InvestmentParameters
        {
            IsActive = true,
            OccupancyStages = { occupancy },
            InvestmentStages = { new InvestmentStage { Name = "Bygg", CostPerSquareMeter = 20000, LengthMonths = 12, LinkedOccupancyStageId = occupancy.Id } },
        };
        // SyncForSheet has to run after the parameters change and before Recalculate, or the
        // investment rows would not reflect them.
        InvestmentParametersProviderManager.SyncForSheet(plan, "vagn_1");
        Engine.Recalculate(plan);
        Assert.Equal(20000, plan.Results.GetValue("summa_vagnar_1", "investering_nybyggnation", 2026), 6);

        plan.Sheets.Single(s => s.Id == "vagn_1").StartYear = 2027;
        // Changing StartYear needs another sync before the investment rows move to the new year.
        InvestmentParametersProviderManager.SyncForSheet(plan, "vagn_1");
        Engine.Recalculate(plan);

        Assert.Equal(0, plan.Results.GetValue("summa_vagnar_1", "investering_nybyggnation", 2026), 6);
        Assert.Equal(20000, plan.Results.GetValue("summa_vagnar_1", "investering_nybyggnation", 2027), 6);
        // With the start year at 2027, occupancy at PlanYear 2 lands in 2028.
        Assert.Equal(1000, plan.Results.GetValue("vagn_1", "boa_forandrad", 2028), 6);
    }

    [Fact]
    public void Templates_NewVagnGetsTheNybyggnationTemplate_AndAllaRaderCoversEveryVagnRow()
    {
        var plan = TestPlan.New();
        plan.Sheets.Add(new SheetInstance { Id = "vagn_2", SheetTypeId = "vagn", Label = "Vagn 2" });

        // EnsureDefaults gives vagn_2, which has no template, the nybyggnation template.
        VagnTemplateBootstrap.EnsureDefaults(plan, TestPlan.Model);

        Assert.Equal("tmpl_nybyggnation", plan.Sheets.Single(s => s.Id == "vagn_2").VagnTemplateId);
        var allRows = VagnTemplateBootstrap.AllVagnRowIds(TestPlan.Model, plan);
        Assert.Contains("bostadsintakter", allRows);
        // Assert.Subset takes the superset first, so every visible row of each template has to be
        // a vagn row.
        Assert.Subset(allRows, plan.VagnTemplates.Single(t => t.Id == "tmpl_alla_rader").VisibleRowIds);
        Assert.All(plan.VagnTemplates, t => Assert.Subset(allRows, t.VisibleRowIds));
    }

    [Fact]
    public void Etiketter_TrioEtikettSelectsItsTemplate_AndAPrimaryRemovedFallsBackInPlanOrder()
    {
        var plan = TestPlan.New();
        var vagn = plan.Sheets.Single(s => s.Id == "vagn_1");
        plan.Etiketter.Add(new EtikettDefinition { Id = "etik_a", Name = "A", SortOrder = 5 });
        plan.Etiketter.Add(new EtikettDefinition { Id = "etik_b", Name = "B", SortOrder = 4 });

        VagnMallEtikettCorrelation.ApplyMallToEtikettTrio(vagn, "tmpl_nybyggnation");
        // Passing null removes the trio etikett that the previous call set. After the next line
        // adds it back, etik_underhall is the only etikett.
        VagnMallEtikettCorrelation.ApplyMallToEtikettTrio(vagn, null);
        vagn.EtikettIds.Add(VagnMallEtikettCorrelation.EtikUnderhall);
        vagn.VagnTemplateId = VagnMallEtikettCorrelation.MallIdForTrioEtikett(VagnMallEtikettCorrelation.EtikUnderhall);
        vagn.PrimarEtikettId = VagnMallEtikettCorrelation.EtikUnderhall;
        Assert.Equal(["etik_underhall"], vagn.EtikettIds);
        Assert.Contains(plan.VagnTemplates, t => t.Id == vagn.VagnTemplateId && t.Id == "tmpl_underhall");

        vagn.EtikettIds.UnionWith(["etik_a", "etik_b"]);
        vagn.EtikettIds.Remove("etik_underhall");
        vagn.PrimarEtikettId = null;
        // With no primary set, etik_b is chosen because its SortOrder of 4 is below the 5 of
        // etik_a, even though etik_a was added first.
        VagnPrimarEtikettHelper.Normalize(plan, vagn);
        Assert.Equal("etik_b", vagn.PrimarEtikettId);
    }

    [Fact]
    public void SummeringFilter_OneEtikettOrSeveralWithAndOrOr_DecidesWhichVagnarAreSummed()
    {
        var plan = TestPlan.New();
        var v1 = plan.Sheets.Single(s => s.Id == "vagn_1");
        var v2 = AddVagn(plan, "vagn_2", 500, 2000);
        v1.EtikettIds.UnionWith(["etik_a", "etik_b"]);
        v2.EtikettIds.Add("etik_b");
        string[] both = ["etik_a", "etik_b"];

        // The exact match requires the same set: vagn_1 has {a, b}, while vagn_2 has only {b}.
        Assert.Equal([true, false], new[] { v1, v2 }.Select(s => VagnSummeringFilter.MatchesExactEtiketterOnVagn(s, both)));
        Assert.Equal([true, true], new[] { v1, v2 }.Select(s => VagnSummeringFilter.MatchesAnyEtiketterOnVagn(s, both)));
        Assert.Equal([true, true], new[] { v1, v2 }.Select(s => VagnSummeringFilter.MatchesAllEtiketterOnVagn(s, ["etik_b"])));
        // AO_1 has no etiketter, so it never matches.
        Assert.False(VagnSummeringFilter.MatchesSingleEtikett(plan.Sheets.Single(s => s.Id == "AO_1"), "etik_b"));

        // Only vagn_1 carries etik_a, so it is the only one summed and the total is its 1200.
        v1.Summera = VagnSummeringFilter.MatchesSingleEtikett(v1, "etik_a");
        v2.Summera = VagnSummeringFilter.MatchesSingleEtikett(v2, "etik_a");
        Engine.Recalculate(plan);
        Assert.Equal(1200, plan.Results.GetValue("summa_vagnar_1", "bostadsintakter", 2026), 6);
    }
}
