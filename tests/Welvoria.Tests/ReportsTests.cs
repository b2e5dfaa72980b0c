/*
 * Covers report and scenario features built on a computed plan. These are table layouts for
 * standard sheets, the project report's counts and column filter, custom reports with reference,
 * input and scenario rows, scenario switching and removal, the catalog of typed formulas, and
 * formula completion. The custom report's input formulas are recalculated by their own resolver.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class ReportsTests
{
    /// <summary>
    /// One engine over the shared test model serves every test in the class.
    /// </summary>
    private static readonly FormulaEngine Engine = new(TestPlan.Model);

    /// <summary>A computed plan with the scenarios "Låg" (AO intäkter 1000) and "Hög" (2000), left on "Hög".</summary>
    private static (PlanState Plan, Scenario Lag, Scenario Hog) PlanWithScenarios()
    {
        // Låg is captured from the computed plan. bostadsintakter is then raised and recalculated
        // before Hög is captured, so the plan ends on Hög with net sales 3200 against Låg's 2200.
        var plan = TestPlan.Computed();
        var lag = ScenarioManager.CaptureSnapshot(plan, "Låg");
        plan.Scenarios.Add(lag);
        plan.Cells.Set("AO_1", "bostadsintakter", 2026, "2000");
        Engine.Recalculate(plan);
        var hog = ScenarioManager.CaptureSnapshot(plan, "Hög");
        plan.Scenarios.Add(hog);
        return (plan, lag, hog);
    }

    [Fact]
    public void StandardSheets_HaveTheirRowsComputedEveryYear_AndTheTableLayoutFromTableStructure()
    {
        var plan = TestPlan.Computed();

        foreach (var sheet in plan.Sheets)
        {
            // Sections are fetched before the skip. Every sheet type that is not skipped must have
            // sections, hence the null-forgiving operator.
            var sections = TableStructureLayoutCatalog.GetEffectiveSectionsForSheetType(TestPlan.Model, sheet.SheetTypeId);
            if (sheet.SheetTypeId is "overblick_valda_vagnar" or "dupont_modellen")
                continue;
            // Headings hold no values. Every other row must have a result in each plan year.
            var rows = sections!.SelectMany(s => s.Rows).Where(r => r.Type != "heading").ToList();
            Assert.NotEmpty(rows);
            Assert.All(rows, r => Assert.All(plan.Settings.Years, y => Assert.True(plan.Results.Has(sheet.Id, r.Id, y), $"{sheet.Id}.{r.Id} {y}")));
        }
        var layout = TestPlan.Model.LayoutCatalog!;
        // Checks the layout catalog: a heading's font size, and which rows are followed by a blank
        // line.
        Assert.True(layout.TryGetHeadingLayout("resultatrakning", "FINANSIELLA POSTER", out var heading));
        Assert.Equal(13, heading.FontSize);
        Assert.True(layout.GetBlankAfterForRow("resultatrakning", "driftnetto"));
        Assert.True(layout.GetBlankAfterForRow("vagn", "summa_intakter"));
        Assert.False(layout.GetBlankAfterForRow("vagn", "bostadsintakter"));
    }

    [Fact]
    public void Projektrapport_CountsTheSectionsRowsAndVagnarThatHaveValues()
    {
        var plan = TestPlan.New();
        // vagn_1 and vagn_2 carry etik_a and vagn_3 carries etik_b, while no vagn carries etik_c.
        // Only vagn_3 gets an input: 90 of investment in 2027.
        plan.Sheets.Single(s => s.Id == "vagn_1").EtikettIds.Add("etik_a");
        plan.Sheets.Insert(3, new SheetInstance { Id = "vagn_2", SheetTypeId = "vagn", Label = "Vagn2", StartYear = 2026, EtikettIds = { "etik_a" } });
        plan.Sheets.Insert(3, new SheetInstance { Id = "vagn_3", SheetTypeId = "vagn", Label = "Vagn3", StartYear = 2026, EtikettIds = { "etik_b" } });
        plan.Cells.Set("vagn_3", "investering_nybyggnation", 2027, "90");
        Engine.Recalculate(plan);
        // Each section gets its own copy of the same three rows. The last one names a row id that
        // does not exist.
        ProjektrapportRadSpec[] Rader() =>
            [new() { VagnRowId = "bostadsintakter" }, new() { VagnRowId = "investering_nybyggnation" }, new() { VagnRowId = "finns_inte" }];
        var config = new ProjektrapportConfig
        {
            Sektioner =
            {
                new ProjektrapportSektion { EtikettIds = { "etik_a" }, Rader = [.. Rader()] },
                new ProjektrapportSektion { EtikettIds = { "etik_b" }, Rader = [.. Rader()] },
                new ProjektrapportSektion { EtikettIds = { "etik_c" }, Rader = [.. Rader()] },
            },
        };

        // Empty rows and sections are hidden here. etik_c has no vagn, and the unknown row never
        // counts.
        var shown = ProjektrapportReportStructure.Evaluate(plan, TestPlan.Model, config);
        Assert.Equal((2, 2, 2), (shown.SektionCount, shown.RadnamnCount, shown.VagnRadCount));

        // Only the first year with a value keeps its column. 0.3 in 2026 does not count, so 12 in
        // 2027 is kept and the other years become null.
        var first = ProjektrapportFilter.FiltreraKolumner(new Dictionary<int, decimal> { [2026] = 0.3m, [2027] = 12m, [2028] = 7m }, ProjektrapportKolumnLage.ForstaAretMedVarde);
        Assert.Equal([null, 12m, null], first.OrderBy(kv => kv.Key).Select(kv => kv.Value));

        config.DoljTommaRaderOchSektioner = false;
        var all = ProjektrapportReportStructure.Evaluate(plan, TestPlan.Model, config);
        // With hiding off, every section shows with its two known rows, giving 3 × 2 = 6 row
        // names. Vagn rows are 2 vagnar × 2 rows for etik_a plus 1 × 2 for etik_b.
        Assert.Equal((3, 6, 2 * 2 + 2), (all.SektionCount, all.RadnamnCount, all.VagnRadCount));
    }

    [Fact]
    public void EgenRapport_ResolvesReferensAndIndataRows_AndExpandsRowsAndScenariosForEachReportType()
    {
        var (plan, lag, hog) = PlanWithScenarios();
        // A reference row reads net sales from the income statement, and two input rows follow it.
        // Their cells are stored on the report sheet under each spec's Id: one holds a formula
        // doubling the reference row, the other a plain 7.
        var referens = new EgenRapportRadSpec { Kind = EgenRapportRadKind.Referens, Label = "Omsättning", SourceSheetId = "resultatrakning_1", SourceRowId = "nettoomsattning" };
        var indata = new EgenRapportRadSpec { Kind = EgenRapportRadKind.EgnaIndata, Label = "Dubbel" };
        var fast = new EgenRapportRadSpec { Kind = EgenRapportRadKind.EgnaIndata, Label = "Fast" };
        var config = new EgenRapportConfig { Rapporttyp = EgenRapportRapporttyp.AktuelltScenario, ScenarioIds = [hog.Id, lag.Id], Rader = [new() { Kind = EgenRapportRadKind.Rubrik }, referens, indata, fast] };
        plan.Cells.Set("egen_rapport_1", indata.Id, 2026, $"=[{referens.Id}]*2");
        plan.Cells.Set("egen_rapport_1", fast.Id, 2026, "7");

        // This call evaluates the input formulas, and the 3200 × 2 = 6400 result is read from
        // plan.Results after it.
        EgenRapportFormulaResolver.RecalculateIndataFormulas(plan, "egen_rapport_1", config);
        var current = EgenRapportResolver.ExpandRows(plan, config);
        // A heading shows as (rubrik). The reference row resolves to the live plan's 3200 and the
        // plain input to 7.
        Assert.Equal(["(rubrik)", "Omsättning", "Dubbel", "Fast"], current.Select(r => r.DisplayLabel));
        Assert.Equal(3200m, EgenRapportResolver.ResolveExpandedRowValue(plan, "egen_rapport_1", current[1], 2026));
        Assert.Equal(7m, EgenRapportResolver.ResolveExpandedRowValue(plan, "egen_rapport_1", current[3], 2026));
        Assert.Equal(6400, plan.Results.GetValue("egen_rapport_1", indata.Id, 2026), 6);

        // Each reference row is followed by one row per scenario, in ScenarioIds order. The row
        // itself has no value, the scenario rows read Hög's 3200 and Låg's 2200, and the heading
        // and input rows drop out.
        config.Rapporttyp = EgenRapportRapporttyp.RadPerScenario;
        var perRad = EgenRapportResolver.ExpandRows(plan, config);
        Assert.Equal(["Omsättning", "Hög", "Låg"], perRad.Select(r => r.DisplayLabel));
        Assert.Equal([null, 3200m, 2200m], perRad.Select(r => EgenRapportResolver.ResolveExpandedRowValue(plan, "egen_rapport_1", r, 2026)));

        // Each scenario heading is followed by its reference rows. The last row reads Låg's 2200.
        config.Rapporttyp = EgenRapportRapporttyp.ScenarioPerRad;
        var perScenario = EgenRapportResolver.ExpandRows(plan, config);
        Assert.Equal(["Hög", "Omsättning", "Låg", "Omsättning"], perScenario.Select(r => r.DisplayLabel));
        Assert.Equal(2200m, EgenRapportResolver.ResolveExpandedRowValue(plan, "egen_rapport_1", perScenario[3], 2026));
    }

    [Fact]
    public void Scenarios_SwitchRestoresInputsAndResults_UpdateTakesTheLivePlan_RemoveKeepsTheCurrentState()
    {
        var (plan, lag, hog) = PlanWithScenarios();
        // After syncing the current-state scenario, the live plan still matches Hög, the last
        // state captured.
        ScenarioManager.SyncCurrentStateScenario(plan);
        Assert.True(ScenarioManager.LivePlanMatchesUserScenarioSnapshot(plan, hog));

        ScenarioManager.ApplyScenario(plan, lag);
        Assert.Equal("1000", plan.Cells.Get("AO_1", "bostadsintakter", 2026));
        Assert.Equal(2200, plan.Results.GetValue("resultatrakning_1", "nettoomsattning", 2026), 6);
        Assert.Equal("Test", plan.Settings.PlanName);
        Assert.False(ScenarioManager.LivePlanMatchesUserScenarioSnapshot(plan, hog));

        // Turning off summation for vagn_1 drops its 1200 from net sales. UpdateScenario stores
        // this live state into Låg, so applying Hög brings Summera back and reapplying Låg shows
        // 1000.
        plan.Sheets.Single(s => s.Id == "vagn_1").Summera = false;
        Engine.Recalculate(plan);
        ScenarioManager.UpdateScenario(lag, plan);
        ScenarioManager.ApplyScenario(plan, hog);
        Assert.True(plan.Sheets.Single(s => s.Id == "vagn_1").Summera);
        ScenarioManager.ApplyScenario(plan, lag);
        Assert.Equal(1000, plan.Results.GetValue("resultatrakning_1", "nettoomsattning", 2026), 6);

        // The current-state scenario cannot be removed, but a user scenario can, which leaves only
        // Hög.
        Assert.False(ScenarioManager.RemoveScenario(plan, ScenarioManager.GetCurrentStateScenario(plan)!.Id));
        Assert.True(ScenarioManager.RemoveScenario(plan, lag.Id));
        Assert.Equal(["Hög"], ScenarioManager.GetUserScenarios(plan).Select(s => s.Name));
    }

    [Fact]
    public void UserFormulaCatalog_ListsTypedFormulasAndUserBlockFormulasPerSheet()
    {
        var plan = TestPlan.New();
        // A plan holding only typed values has no formulas to list.
        Assert.False(UserFormulaCatalog.HasAny(TestPlan.Model, plan));
        plan.Cells.Set("AO_1", "lokalintakter", 2027, "=[bostadsintakter]/2");
        var region = UserBlockEditor.EnsureRegion(plan.Sheets.Single(s => s.Id == "vagn_1"), UserBlockRegionKind.Bottom, 1, 1);
        region.Cells.Add(new UserBlockCell { Row = 1, Col = 1, Id = UserBlockRegion.MakeCellId(UserBlockRegionKind.Bottom, 1, 1), Value = "=[bostadsintakter]+1" });

        // One formula sits on a structured AO cell and one in a bottom user block of vagn_1. Each
        // becomes the single entry of its sheet's group.
        var groups = UserFormulaCatalog.Build(TestPlan.Model, plan, includeUserBlocks: true);

        Assert.True(UserFormulaCatalog.HasAny(TestPlan.Model, plan));
        var ao = groups.Single(g => g.SheetId == "AO_1").Entries.Single().Target;
        Assert.Equal((UserFormulaTargetKind.StructuredCell, "lokalintakter", 2027), (ao.Kind, ao.RowId, ao.Year));
        var block = groups.Single(g => g.SheetId == "vagn_1").Entries.Single().Target;
        Assert.Equal((UserFormulaTargetKind.UserBlockCell, UserBlockRegionKind.Bottom, 1, 1), (block.Kind, block.BlockKind, block.BlockRow, block.BlockCol));
        // Without user blocks, vagn_1 has no group, since its only formula is in a block.
        Assert.DoesNotContain(UserFormulaCatalog.Build(TestPlan.Model, plan, includeUserBlocks: false), g => g.SheetId == "vagn_1");
    }

    [Fact]
    public void FormulaCompletion_SuggestsRowsInsideBracketsRowsOfAnotherSheetAndFunctions()
    {
        var plan = TestPlan.New();
        var completions = new FormulaCompletionProvider(NameRegistry.Build(TestPlan.Model, plan));

        // The caret at 11 is the end of the text. The replaced span starts at the opening bracket,
        // index 3, and covers [bostads, which is 8 characters.
        var rows = completions.GetCompletions("=1+[bostads", 11, "ao", "AO_1");
        Assert.Equal((3, 8), (rows.ReplacementStart, rows.ReplacementLength));
        Assert.Contains(rows.Items, i => i.Kind == CompletionKind.Row && i.InsertText.Contains("bostadsintakter"));

        // After a sheet-qualified bracket, only that sheet's rows are offered. A later bracket
        // goes back to the current sheet's rows.
        var other = completions.GetCompletions("=[resultatrakning].[netto", 25, "ao", "AO_1");
        Assert.Contains(other.Items, i => i.InsertText.Contains("nettoomsattning"));
        Assert.DoesNotContain(other.Items, i => i.InsertText.Contains("bostadsintakter"));
        var after = completions.GetCompletions("=[resultatrakning].[nettoomsattning]+[bostads", 45, "ao", "AO_1");
        Assert.Contains(after.Items, i => i.InsertText.Contains("bostadsintakter"));

        // Function names complete from their opening letters. Text that does not start with =
        // gives null.
        var functions = completions.GetCompletions("=OMF", 4, "ao", "AO_1");
        Assert.Contains(functions.Items, i => i.Kind == CompletionKind.Function && i.DisplayText.StartsWith("OMFEL"));
        Assert.Null(completions.GetCompletions("[bostads", 8, "ao", "AO_1"));
    }
}
