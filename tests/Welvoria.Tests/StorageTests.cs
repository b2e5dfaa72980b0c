/*
 * Round-trip tests for plan storage and export. Each test builds a plan with TestPlan, adds or
 * changes state, and writes it through PlanRepository, the Koncern CSV exporter or a YAML
 * serializer. It then reads the result back and checks that every value survived. The checkout
 * test drives a single repository through a fixed sequence: acquire, refused second acquire,
 * forced takeover, save, stale save, then release. Each step depends on the lock token and
 * revision that the step before it left in the file. Temporary files are removed in finally blocks
 * so that a failed assertion still cleans up.
 */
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
        // The Låg snapshot is taken from the TestPlan inputs, so its AO_1 bostadsintakter value
        // for 2026 is "1000". The later edits change no cells.
        plan.Scenarios.Add(ScenarioManager.CaptureSnapshot(plan, "Låg"));
        plan.Charts.Add(new ChartDefinition
        {
            Name = "Omsättning", Kind = ChartKind.Combo, ChartType = ChartType.Line,
            RowReferences = { new ChartRowReference { SheetId = "resultatrakning_1", RowId = "nettoomsattning", Axis = ChartAxis.Right } },
            ScenarioIds = { ChartDefinition.CurrentScenarioId },
        });
        plan.CellComments.Set("AO_1", "bostadsintakter", 2026, "Avtal klart");
        // EnsureRegion gives the vagn a right-hand block of 2 rows by 2 columns. The cell id is
        // built from the same kind, row and column as the cell's Row and Col values.
        var block = UserBlockEditor.EnsureRegion(vagn, UserBlockRegionKind.Right, 2, 2);
        block.Cells.Add(new UserBlockCell { Row = 2, Col = 1, Id = UserBlockRegion.MakeCellId(UserBlockRegionKind.Right, 2, 1), Value = "=2*3" });
        plan.Etiketter.Add(new EtikettDefinition { Id = "etik_norr", Name = "Norr", SortOrder = 3 });
        // The vagn refers to the etikett only by id, so both the definition and the reference have
        // to survive the reload.
        vagn.EtikettIds.Add("etik_norr");
        vagn.PrimarEtikettId = "etik_norr";
        plan.VagnTemplates.Add(new VagnTemplateInstance { Id = "tmpl_egen", Name = "Egen", SortOrder = 9, VisibleRowIds = { "boa_befintlig" } });
        // Report sheets carry Summera false. Their configuration is stored in a separate
        // dictionary keyed by the sheet id.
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
            // Separate repository instances are used for saving and loading, so nothing can pass
            // between them in memory.
            new PlanRepository().Save(plan, path);
            var loaded = new PlanRepository().Load(path);

            var lag = Assert.Single(ScenarioManager.GetUserScenarios(loaded));
            Assert.Equal(("Låg", "1000", true), (lag.Name, lag.Cells.Get("AO_1", "bostadsintakter", 2026), lag.SheetSummera["vagn_1"]));
            // The expected 2200 is the sum of the two 2026 inputs: 1000 on AO_1 and 1200 on
            // vagn_1. The comparison holds to 6 decimals.
            Assert.Equal(2200, lag.Results.GetValue("resultatrakning_1", "nettoomsattning", 2026), 6);
            Assert.Equal((2026, 3), (lag.Settings.FirstYear, lag.Settings.NrOfYears));
            // Hydration has to succeed and fill the loaded plan's own Results with the same 2200,
            // with no recalculation run.
            Assert.True(ScenarioManager.TryHydratePlanResultsFromCurrentStateSnapshot(loaded));
            Assert.Equal(2200, loaded.Results.GetValue("resultatrakning_1", "nettoomsattning", 2026), 6);
            var chart = loaded.Charts.Single(c => c.Name == "Omsättning");
            Assert.Equal((ChartKind.Combo, ChartType.Line), (chart.Kind, chart.ChartType));
            Assert.Equal(("nettoomsattning", ChartAxis.Right), (chart.RowReferences.Single().RowId, chart.RowReferences.Single().Axis));
            Assert.Equal(plan.Charts.Count, loaded.Charts.Count);
            Assert.Equal("Avtal klart", loaded.CellComments.Get("AO_1", "bostadsintakter", 2026));
            var lvagn = loaded.Sheets.Single(s => s.Id == "vagn_1");
            // If the block or the region were lost, the null-conditional chain would give null
            // here. The assertion would then fail instead of throwing a null reference.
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

    [Fact]
    public void Save_ThenLoad_KeepsSettingsCurvesKvmTemplatesInputModesAndInvestmentParameters()
    {
        // The plan is not computed, because this test only covers stored settings and parameters.
        var plan = TestPlan.New();
        plan.Settings.SkatteberakningActive = true;
        plan.Settings.BLAuto = true;
        plan.Settings.UbLikvidaMedelTkr = 750;
        plan.Settings.FinansieringStartYear = 2027;
        plan.Settings.BeraknaVidVarjeForandring = false;
        plan.Settings.VagnNavigatorOrderMode = VagnNavigatorOrderMode.GroupByPrimarEtikett;
        var vagn = plan.Sheets.Single(s => s.Id == "vagn_1");
        vagn.StartYear = 2027;
        vagn.Summera = false;
        vagn.TabellFargArgb = 0x112233;
        var curve = RateCurveRowOperations.AddCurveRow(plan, "intakter_kostnader", "Kurva 2");
        plan.RateCurves.RowBindings[RateCurveStore.BindingKey("AO_1", "bostadsintakter")] = curve.Id;
        plan.KvmTemplates.Templates.Add(new KvmTemplate { Id = "kvm_1", Label = "Ny", Values = { ["bostadsintakter"] = 1500 } });
        plan.KvmTemplates.LinkSection("vagn_1", KvmTemplateStore.SectionIntakter, "kvm_1");
        plan.SetVacancyCurveId("AO_1", "rc_vakanser_standard");
        plan.SetVagnRowPlainInput("vagn_1", "lokalintakter", true);
        plan.SetAoRowPlainInput("AO_1", "lokalintakter", true);
        plan.VagnDualFaceSectionIsInputMode["vagn_1\u001FHYRESINTÄKTER"] = false;
        var occupancy = new OccupancyStage { Name = "Hus", PlanYear = 2, Month = 3, BoaSquareMeters = 800 };
        plan.InvestmentParametersBySheet["vagn_1"] = new InvestmentParameters
        {
            IsActive = true, AreaKind = OccupancyAreaKind.Boa, OccupancyStages = { occupancy },
            InvestmentStages = { new InvestmentStage { Name = "Bygg", CostPerSquareMeter = 30000, LengthMonths = 10, Order = 1, LinkedOccupancyStageId = occupancy.Id } },
            Depreciation = { BuildingDepreciationRate = 0.02, LandImprovementShare = 0.1 },
        };
        plan.Investeringskalkyl = new InvesteringskalkylParams { Direktavkastningskrav = 0.045, KalkylrantaRaw = "=D8+0.01", GrundinvesteringLage = GrundinvesteringLage.AllaAr, ArIndex = 2 };

        var path = TestPlan.TempFile();
        try
        {
            new PlanRepository().Save(plan, path);
            var loaded = new PlanRepository().Load(path);

            var st = loaded.Settings;
            // UbLikvidaMedelTkr is nullable. The ?? 0 fallback lets it sit in a tuple compared
            // against 750d.
            Assert.Equal((true, true, 750d, 2027, false, VagnNavigatorOrderMode.GroupByPrimarEtikett),
                (st.SkatteberakningActive, st.BLAuto, st.UbLikvidaMedelTkr ?? 0, st.FinansieringStartYear, st.BeraknaVidVarjeForandring, st.VagnNavigatorOrderMode));
            var lvagn = loaded.Sheets.Single(s => s.Id == "vagn_1");
            Assert.Equal((2027, false, 0x112233), (lvagn.StartYear, lvagn.Summera, lvagn.TabellFargArgb));
            Assert.Equal(("Kurva 2", curve.Id), (loaded.RateCurves.Rows.Single(r => r.Id == curve.Id).Label, loaded.RateCurves.RowBindings[RateCurveStore.BindingKey("AO_1", "bostadsintakter")]));
            Assert.Equal(1500, loaded.KvmTemplates.FindTemplate("kvm_1")!.Values["bostadsintakter"]);
            Assert.Equal("kvm_1", loaded.KvmTemplates.GetBoundTemplateId("vagn_1", KvmTemplateStore.SectionIntakter));
            Assert.Equal("rc_vakanser_standard", loaded.GetVacancyCurveId("AO_1"));
            Assert.True(loaded.IsVagnRowPlainInput("vagn_1", "lokalintakter") && loaded.IsAoRowPlainInput("AO_1", "lokalintakter"));
            Assert.False(loaded.VagnDualFaceSectionIsInputMode["vagn_1\u001FHYRESINTÄKTER"]);
            var ip = loaded.InvestmentParametersBySheet["vagn_1"];
            Assert.Equal((true, 0.1, 1), (ip.IsActive, ip.Depreciation.LandImprovementShare, ip.InvestmentStages.Count));
            Assert.Equal((occupancy.Id, 30000d, 10), (ip.InvestmentStages[0].LinkedOccupancyStageId, ip.InvestmentStages[0].CostPerSquareMeter, ip.InvestmentStages[0].LengthMonths));
            Assert.Equal((2, 3, 800d), (ip.OccupancyStages[0].PlanYear, ip.OccupancyStages[0].Month, ip.OccupancyStages[0].BoaSquareMeters));
            var kalkyl = loaded.Investeringskalkyl;
            Assert.Equal((0.045, "=D8+0.01", GrundinvesteringLage.AllaAr, 2), (kalkyl.Direktavkastningskrav, kalkyl.KalkylrantaRaw, kalkyl.GrundinvesteringLage, kalkyl.ArIndex));
        }
        finally
        {
            TestPlan.Delete(path);
        }
    }

    [Fact]
    public void Checkout_RefusesASecondHolder_TakeOverMovesTheLock_StaleSavesAreRefused_ReleaseFreesTheFile()
    {
        var plan = TestPlan.New();
        var path = TestPlan.TempFile();
        var repo = new PlanRepository();
        try
        {
            // The file has to exist before a checkout can be taken on it.
            repo.Save(plan, path);
            var anna = repo.TryAcquireCheckout(path, "Anna");
            // The refusal reports the current lock holder in Existing. Here that is Anna, who
            // acquired the lock on the line above.
            var refused = Assert.Throws<CheckoutFailedAlreadyLockedException>(() => repo.TryAcquireCheckout(path, "Bo"));
            Assert.Equal("Anna", refused.Existing.HolderDisplay);

            var bo = repo.ForceTakeOverCheckout(path, "Bo", "semester");
            // After the takeover, Anna's token no longer matches the lock, so her save is refused
            // as lock-missing.
            Assert.Throws<SaveFailedLockMissingException>(() => repo.SaveWithCheckout(plan, path, anna.LockToken, anna.BaseRevision, "Anna"));
            // A save with Bo's matching token and base revision returns the new revision, which is
            // the base revision plus one.
            var rev = repo.SaveWithCheckout(plan, path, bo.LockToken, bo.BaseRevision, "Bo");
            Assert.Equal(bo.BaseRevision + 1, rev);
            plan.Cells.Set("AO_1", "bostadsintakter", 2026, "9999");
            // Reusing bo.BaseRevision after a successful save is stale, because the file is now at
            // rev. The conflict reports that revision in Actual.
            var conflict = Assert.Throws<SaveFailedRevisionConflictException>(() => repo.SaveWithCheckout(plan, path, bo.LockToken, bo.BaseRevision, "Bo"));
            Assert.Equal(rev, conflict.Actual.Revision);
            // The refused save wrote nothing, so the file still holds the original "1000" and not
            // "9999".
            Assert.Equal("1000", repo.Load(path).Cells.Get("AO_1", "bostadsintakter", 2026));
            var meta = repo.ReadFileMeta(path);
            Assert.Equal(("Bo", rev, "Bo"), (meta.Lock.HolderDisplay, meta.Revision.Revision, meta.Revision.LastSavedByDisplay));

            repo.ReleaseCheckout(path, bo.LockToken);
            Assert.Null(repo.ReadFileMeta(path).Lock);
            // A fresh checkout after the release starts from the latest saved revision.
            Assert.Equal(rev, repo.TryAcquireCheckout(path, "Anna").BaseRevision);
        }
        finally
        {
            TestPlan.Delete(path);
        }
    }

    [Fact]
    public void KoncernCsv_HasTheSevenColumnsAndOneLinePerReportRowAndYear()
    {
        var plan = TestPlan.New();
        plan.Cells.Set("balansrakning_1", "likvida_medel", 2025, "500");
        new FormulaEngine(TestPlan.Model).Recalculate(plan);

        // The export parameters are the company name, year 2026 and month 4, which become the
        // 202604 date column. The name contains the ; separator.
        var lines = KoncernAnalyticsCsvExporter.BuildCsv(TestPlan.Model, plan, new KoncernAnalyticsExportParameters("Bo;lag", 2026, 4))
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal("Bolag;Planens datum;Rad (label);Rad (id);År;Värde;Enhet", lines[0]);
        // Because the company name contains the separator, it is quoted in the output. The row
        // value 2200 is in Tkr.
        Assert.Contains("\"Bo;lag\";202604;Nettoomsättning;nettoomsattning;2026;2200;Tkr", lines);
        Assert.Contains(lines, l => l.Contains(";likvida_medel;2025;500;Tkr"));
        // No skatteberakning rows appear, and no 2029 rows either, since the plan covers
        // 2026–2028.
        Assert.DoesNotContain(lines, l => l.Contains(";skatteberakning") || l.Contains(";2029;"));
    }

    [Fact]
    public void ComboChartsAndVagnTemplatesYaml_ReadBackAsWritten()
    {
        var plan = TestPlan.New();
        plan.Charts.Add(new ChartDefinition { Name = "Snabb", Kind = ChartKind.SingleValue, RowReferences = { new ChartRowReference { SheetId = "AO_1", RowId = "bostadsintakter" } } });

        var charts = ComboChartsYamlSerializer.DeserializeCharts(ComboChartsYamlSerializer.SerializeComboCharts(plan.Charts));
        var combos = plan.Charts.Where(c => c.Kind == ChartKind.Combo).ToList();
        Assert.Equal(combos.Select(c => c.Name), charts.Select(c => c.Name));
        // Series are compared in order on sheet, row, axis and series chart type.
        Assert.Equal(combos.SelectMany(c => c.RowReferences).Select(r => (r.SheetId, r.RowId, r.Axis, r.SeriesChartType)),
            charts.SelectMany(c => c.RowReferences).Select(r => (r.SheetId, r.RowId, r.Axis, r.SeriesChartType)));

        var yaml = VagnDefaultTemplatesYamlSerializer.SerializeBuiltinTemplates(plan.VagnTemplates);
        var templates = VagnDefaultTemplatesBuilder.Build(TestPlan.Model, yaml, "");
        foreach (var t in plan.VagnTemplates)
            Assert.Equal(t.VisibleRowIds.Order(), templates.Single(r => r.Id == t.Id).VisibleRowIds.Order());
    }
}
