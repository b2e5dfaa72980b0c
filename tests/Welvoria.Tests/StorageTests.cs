using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class StorageTests
{
    [Fact]
    public void Save_ThenLoad_KeepsScenariosChartsCommentsBlocksReportsTemplatesAndEtiketter()
    {
        var plan = TestPlan.Computed();
        var vagn = plan.Sheets.Single(s => s.Id == "vagn_1");
        plan.Scenarios.Add(ScenarioManager.CaptureSnapshot(plan, "Låg"));
        plan.Charts.Add(new ChartDefinition
        {
            Name = "Omsättning", Kind = ChartKind.Combo, ChartType = ChartType.Line,
            RowReferences = { new ChartRowReference { SheetId = "resultatrakning_1", RowId = "nettoomsattning", Axis = ChartAxis.Right } },
            ScenarioIds = { ChartDefinition.CurrentScenarioId },
        });
        plan.CellComments.Set("AO_1", "bostadsintakter", 2026, "Avtal klart");
        var block = UserBlockEditor.EnsureRegion(vagn, UserBlockRegionKind.Right, 2, 2);
        block.Cells.Add(new UserBlockCell { Row = 2, Col = 1, Id = UserBlockRegion.MakeCellId(UserBlockRegionKind.Right, 2, 1), Value = "=2*3" });
        plan.Etiketter.Add(new EtikettDefinition { Id = "etik_norr", Name = "Norr", SortOrder = 3 });
        vagn.EtikettIds.Add("etik_norr");
        vagn.PrimarEtikettId = "etik_norr";
        plan.VagnTemplates.Add(new VagnTemplateInstance { Id = "tmpl_egen", Name = "Egen", SortOrder = 9, VisibleRowIds = { "boa_befintlig" } });
        plan.Sheets.Add(new SheetInstance { Id = "projektrapport_1", SheetTypeId = "projektrapport", Label = "PR", Summera = false });
        plan.ProjektrapportConfigBySheet["projektrapport_1"] = new ProjektrapportConfig
        {
            Name = "PR",
            Sektioner = { new ProjektrapportSektion { EtikettIds = { "etik_norr" }, Rader = { new ProjektrapportRadSpec { VagnRowId = "bostadsintakter" } } } },
        };
        plan.Sheets.Add(new SheetInstance { Id = "egen_rapport_1", SheetTypeId = "egen_rapport", Label = "ER", Summera = false });
        plan.EgenRapportConfigBySheet["egen_rapport_1"] = new EgenRapportConfig
        {
            Name = "ER", Rapporttyp = EgenRapportRapporttyp.AktuelltScenario,
            Rader = { new EgenRapportRadSpec { Kind = EgenRapportRadKind.Referens, SourceSheetId = "resultatrakning_1", SourceRowId = "nettoomsattning" } },
        };
        ScenarioManager.SyncCurrentStateScenario(plan);

        var path = TestPlan.TempFile();
        try
        {
            new PlanRepository().Save(plan, path);
            var loaded = new PlanRepository().Load(path);

            Assert.Equal(["Låg"], ScenarioManager.GetUserScenarios(loaded).Select(s => s.Name));
            Assert.True(ScenarioManager.TryHydratePlanResultsFromCurrentStateSnapshot(loaded));
            Assert.Equal(2200, loaded.Results.GetValue("resultatrakning_1", "nettoomsattning", 2026), 6);
            var chart = loaded.Charts.Single(c => c.Name == "Omsättning");
            Assert.Equal((ChartKind.Combo, ChartType.Line), (chart.Kind, chart.ChartType));
            Assert.Equal(("nettoomsattning", ChartAxis.Right), (chart.RowReferences.Single().RowId, chart.RowReferences.Single().Axis));
            Assert.Equal(plan.Charts.Count, loaded.Charts.Count);
            Assert.Equal("Avtal klart", loaded.CellComments.Get("AO_1", "bostadsintakter", 2026));
            var lvagn = loaded.Sheets.Single(s => s.Id == "vagn_1");
            Assert.Equal("=2*3", lvagn.UserBlocks?.Right?.Cells.Single(c => c.Row == 2 && c.Col == 1).Value);
            Assert.Equal((2, 2), (lvagn.UserBlocks!.Right!.RowCount, lvagn.UserBlocks.Right.ColCount));
            Assert.Contains("etik_norr", lvagn.EtikettIds);
            Assert.Equal("etik_norr", lvagn.PrimarEtikettId);
            Assert.Equal("Norr", loaded.Etiketter.Single(e => e.Id == "etik_norr").Name);
            Assert.Equal(["boa_befintlig"], loaded.VagnTemplates.Single(t => t.Id == "tmpl_egen").VisibleRowIds);
            var pr = loaded.ProjektrapportConfigBySheet["projektrapport_1"].Sektioner.Single();
            Assert.Equal(("etik_norr", "bostadsintakter"), (pr.EtikettIds.Single(), pr.Rader.Single().VagnRowId));
            var er = loaded.EgenRapportConfigBySheet["egen_rapport_1"];
            Assert.Equal(("resultatrakning_1", "nettoomsattning"), (er.Rader.Single().SourceSheetId, er.Rader.Single().SourceRowId));
        }
        finally
        {
            TestPlan.Delete(path);
        }
    }
}
