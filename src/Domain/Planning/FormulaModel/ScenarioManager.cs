/*
 * Captures the live plan workspace into Scenario snapshots, writes snapshots back into the plan,
 * refreshes an existing snapshot in place, and checks whether the live plan still equals a user
 * snapshot. Every path handles the same set of data: cells, results, settings, rate-curve
 * bindings, KVM section bindings, flattened KVM template values and per-sheet Summera flags.
 * Adding a field to one path needs the same field in the others. One scenario flagged
 * IsCurrentState holds the loaded tab input. SyncCurrentStateScenario keeps it up to date,
 * TryHydratePlanResultsFromCurrentStateSnapshot can restore results from it, and it can neither be
 * removed nor match a live-plan comparison. KVM template values are stored as one flat dictionary
 * keyed by template id and schema id joined with '\x1F', and are split on that separator again
 * when restored.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Skapar och laddar scenarios.
/// </summary>
public static class ScenarioManager
{
    /// <summary>
    /// Skapar ett snapshot av planen.
    /// </summary>
    /// <param name="isCurrentState">Sant bara för "Indata till flikarna"-snapshoten.</param>
    public static Scenario CaptureSnapshot(PlanState plan, string name, bool isCurrentState = false)
    {
        // The new snapshot sorts after every existing one. For example, sort orders 0 and 3 give
        // 4, and an empty scenario list gives 0. Gaps are never filled.
        var nextSortOrder = plan.Scenarios.Count > 0
            ? plan.Scenarios.Max(s => s.SortOrder) + 1
            : 0;
        var settingsClone = plan.Settings.Clone();
        // Only the current-state snapshot keeps the plan name. User snapshots store an empty name,
        // and ApplyScenario puts the live name back in any case.
        if (!isCurrentState)
        {
            settingsClone.PlanName = "";
        }

        // The binding dictionaries are copied with new Dictionary, so later edits to the plan's
        // bindings do not change the snapshot.
        var snapshot = new Scenario
        {
            Id = Guid.NewGuid().ToString(),
            Name = name,
            IsCurrentState = isCurrentState,
            CreatedAt = DateTime.UtcNow,
            SortOrder = nextSortOrder,
            Cells = plan.Cells.Clone(),
            Results = plan.Results.Clone(),
            Settings = settingsClone,
            RateCurveBindings = new Dictionary<string, string>(plan.RateCurves.RowBindings),
            KvmTemplateSectionBindings = new Dictionary<string, string>(plan.KvmTemplates.SectionBindings),
            KvmTemplateValues = SnapshotKvmTemplateValues(plan.KvmTemplates),
            SheetSummera = plan.Sheets.ToDictionary(s => s.Id, s => s.Summera),
        };

        return snapshot;
    }

    /// <summary>
    /// Applicerar ett snapshot på planen; plannamn och panelbredder behålls.
    /// </summary>
    public static void ApplyScenario(PlanState plan, Scenario scenario)
    {
        var keepPlanName = plan.Settings.PlanName;
        var keepTreeNavPanelWidthPx = plan.Settings.TreeNavPanelWidthPx;
        var keepVagnToolsPanelWidthPx = plan.Settings.VagnToolsPanelWidthPx;
        var keepFormelreferensPanelWidthPx = plan.Settings.FormulaRefPanelWidthPx;

        plan.Cells.LoadFrom(scenario.Cells);
        plan.Results.LoadFrom(scenario.Results);
        plan.Settings = scenario.Settings.Clone();
        plan.Settings.PlanName = keepPlanName;
        plan.Settings.TreeNavPanelWidthPx = keepTreeNavPanelWidthPx;
        plan.Settings.VagnToolsPanelWidthPx = keepVagnToolsPanelWidthPx;
        plan.Settings.FormulaRefPanelWidthPx = keepFormelreferensPanelWidthPx;
        // A fresh copy of the scenario's bindings, so edits made after applying do not write back
        // into the stored scenario.
        plan.RateCurves.RowBindings = new Dictionary<string, string>(scenario.RateCurveBindings);
        plan.KvmTemplates.SectionBindings = new Dictionary<string, string>(scenario.KvmTemplateSectionBindings);
        // Template values missing from the snapshot end up empty, because the restore clears every
        // template first.
        RestoreKvmTemplateValues(plan.KvmTemplates, scenario.KvmTemplateValues);
        // Sheets that have no entry in the snapshot keep their current Summera flag. Entries for
        // sheets that no longer exist are ignored.
        foreach (var sheet in plan.Sheets)
        {
            if (scenario.SheetSummera.TryGetValue(sheet.Id, out var summera))
            {
                sheet.Summera = summera;
            }
        }
    }

    /// <summary>
    /// Uppdaterar ett befintligt scenario med aktuell planstatus.
    /// </summary>
    public static void UpdateScenario(Scenario target, PlanState plan)
    {
        // Unlike CaptureSnapshot, this copies PlanName as it is and leaves Id, Name, SortOrder,
        // CreatedAt and IsCurrentState of the target untouched.
        target.Cells = plan.Cells.Clone();
        target.Results = plan.Results.Clone();
        target.Settings = plan.Settings.Clone();
        target.RateCurveBindings = new Dictionary<string, string>(plan.RateCurves.RowBindings);
        target.KvmTemplateSectionBindings = new Dictionary<string, string>(plan.KvmTemplates.SectionBindings);
        target.KvmTemplateValues = SnapshotKvmTemplateValues(plan.KvmTemplates);
        target.SheetSummera = plan.Sheets.ToDictionary(s => s.Id, s => s.Summera);
    }

    /// <summary>
    /// Sant om levande arbetsyta har samma innehåll som angivet användarscenario.
    /// Snapshoten «Indata till flikarna» ger alltid false.
    /// Projektnamn och panelbredder ignoreras (metadata, inte andel av arbetsytan).
    /// </summary>
    public static bool LivePlanMatchesUserScenarioSnapshot(PlanState plan, Scenario scenario)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(scenario);
        // The current-state snapshot is rejected before any data is compared.
        if (scenario.IsCurrentState)
        {
            return false;
        }

        // The checks run from cheapest to most specific in no required order, and the first
        // mismatch returns false.
        if (!CellStoresEqual(plan.Cells, scenario.Cells))
        {
            return false;
        }

        if (!ModelStatesEqual(plan.Results, scenario.Results))
        {
            return false;
        }

        // Only the settings fields listed in PlanSettingsMatchExcludingPlanName count; any other
        // field, such as plan name or panel widths, is ignored.
        if (!PlanSettingsMatchExcludingPlanName(plan.Settings, scenario.Settings))
        {
            return false;
        }

        if (!StringDictionaryEqual(plan.RateCurves.RowBindings, scenario.RateCurveBindings))
        {
            return false;
        }

        if (!StringDictionaryEqual(plan.KvmTemplates.SectionBindings, scenario.KvmTemplateSectionBindings))
        {
            return false;
        }

        // The live template values are flattened with the same key scheme as the snapshot, so the
        // keys line up for comparison.
        if (!DoubleDictionaryEqual(SnapshotKvmTemplateValues(plan.KvmTemplates), scenario.KvmTemplateValues))
        {
            return false;
        }

        if (!BoolDictionaryEqual(plan.Sheets.ToDictionary(s => s.Id, s => s.Summera), scenario.SheetSummera))
        {
            return false;
        }

        return true;
    }

    private static bool CellStoresEqual(CellStore a, CellStore b)
    {
        // Both stores are sorted by sheet, row and year, so the pairwise walk does not depend on
        // the order GetAll returns.
        var sortedA = a.GetAll()
            .OrderBy(x => x.SheetId)
            .ThenBy(x => x.RowId)
            .ThenBy(x => x.Year)
            .ToList();
        var sortedB = b.GetAll()
            .OrderBy(x => x.SheetId)
            .ThenBy(x => x.RowId)
            .ThenBy(x => x.Year)
            .ToList();
        // Different entry counts rule out equality before the element-wise walk.
        if (sortedA.Count != sortedB.Count)
        {
            return false;
        }

        for (var i = 0; i < sortedA.Count; i++)
        {
            // After sorting, the same position must hold the same cell address. Otherwise one side
            // has a cell the other lacks.
            if (sortedA[i].SheetId != sortedB[i].SheetId ||
                sortedA[i].RowId != sortedB[i].RowId ||
                sortedA[i].Year != sortedB[i].Year)
            {
                return false;
            }

            if (sortedA[i].Value != sortedB[i].Value)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same algorithm as CellStoresEqual, applied to computed results.
    /// </summary>
    private static bool ModelStatesEqual(ModelState a, ModelState b)
    {
        var sortedA = a.GetAll()
            .OrderBy(x => x.SheetId)
            .ThenBy(x => x.RowId)
            .ThenBy(x => x.Year)
            .ToList();
        var sortedB = b.GetAll()
            .OrderBy(x => x.SheetId)
            .ThenBy(x => x.RowId)
            .ThenBy(x => x.Year)
            .ToList();
        if (sortedA.Count != sortedB.Count)
        {
            return false;
        }

        for (var i = 0; i < sortedA.Count; i++)
        {
            if (sortedA[i].SheetId != sortedB[i].SheetId ||
                sortedA[i].RowId != sortedB[i].RowId ||
                sortedA[i].Year != sortedB[i].Year)
            {
                return false;
            }

            if (sortedA[i].Value != sortedB[i].Value)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Nullable.Equals treats two nulls as equal and a null against a value as unequal.
    /// </summary>
    private static bool PlanSettingsMatchExcludingPlanName(PlanSettings a, PlanSettings b) =>
        a.FirstYear == b.FirstYear
        && a.NrOfYears == b.NrOfYears
        && a.BLAuto == b.BLAuto
        && a.BLGoal == b.BLGoal
        && a.FinansieringStartYear == b.FinansieringStartYear
        && Nullable.Equals(a.UbLikvidaMedelTkr, b.UbLikvidaMedelTkr)
        && a.BeraknaVidVarjeForandring == b.BeraknaVidVarjeForandring
        && a.InkluderaVagnarIFinansiering == b.InkluderaVagnarIFinansiering
        && a.VagnNavigatorOrderMode == b.VagnNavigatorOrderMode
        && a.VagnGruppfargAktiv == b.VagnGruppfargAktiv
        && a.LastSelectedSheetId == b.LastSelectedSheetId
        && a.OverblickValdaVagnarSelectedRowId == b.OverblickValdaVagnarSelectedRowId
        && a.DupontSelectedYear == b.DupontSelectedYear
        && a.DupontUseMarknadsvarde == b.DupontUseMarknadsvarde;

    /// <summary>
    /// Equal counts plus every key of a being found in b with the same value means both
    /// dictionaries have the same key set, because keys are unique.
    /// </summary>
    private static bool StringDictionaryEqual(
        IReadOnlyDictionary<string, string> a,
        IReadOnlyDictionary<string, string> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (var (key, value) in a)
        {
            if (!b.TryGetValue(key, out var other) || other != value)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Values are compared exactly with no tolerance, so any tiny difference after recalculation
    /// counts as a change.
    /// </summary>
    private static bool DoubleDictionaryEqual(
        Dictionary<string, double> a,
        Dictionary<string, double> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (var (key, value) in a)
        {
            if (!b.TryGetValue(key, out var other) || other != value)
            {
                return false;
            }
        }

        return true;
    }

    private static bool BoolDictionaryEqual(
        Dictionary<string, bool> a,
        Dictionary<string, bool> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (var (key, value) in a)
        {
            if (!b.TryGetValue(key, out var other) || other != value)
            {
                return false;
            }
        }

        return true;
    }

    private static Dictionary<string, double> SnapshotKvmTemplateValues(KvmTemplateStore store)
    {
        var snapshot = new Dictionary<string, double>();
        foreach (var template in store.Templates)
        {
            foreach (var (schemaId, value) in template.Values)
            {
                // For example, template "t1" with schema "area" is stored under "t1" + '\x1F' +
                // "area". A later duplicate key would overwrite the earlier one.
                snapshot[template.Id + '\x1F' + schemaId] = value;
            }
        }

        return snapshot;
    }

    private static void RestoreKvmTemplateValues(KvmTemplateStore store, Dictionary<string, double> snapshot)
    {
        foreach (var template in store.Templates)
        {
            template.Values.Clear();
        }

        foreach (var (key, value) in snapshot)
        {
            var idx = key.IndexOf('\x1F');
            // Keys without a separator, or with an empty template id (separator at index 0), are
            // skipped.
            if (idx <= 0)
            {
                continue;
            }

            var templateId = key[..idx];
            // The schema id is everything after the first separator.
            var schemaId = key[(idx + 1)..];
            var template = store.FindTemplate(templateId);
            // Values for templates that no longer exist in the store are dropped.
            if (template is not null)
            {
                template.Values[schemaId] = value;
            }
        }
    }

    public static bool HasUserScenarios(PlanState plan) =>
        plan.Scenarios.Any(s => !s.IsCurrentState);

    public static Scenario? GetCurrentStateScenario(PlanState plan) =>
        plan.Scenarios.FirstOrDefault(s => s.IsCurrentState);

    /// <summary>
    /// Hydraterar <see cref="PlanState.Results"/> från det inlästa datat ("Indata till flikarna").
    /// </summary>
    /// <param name="plan">
    /// Nuvarande plan.
    /// </param>
    /// <returns>
    /// <see langword="true"/> om resultatflikarna fylldes från snapshoten; annars <see langword="false"/>.
    /// </returns>
    public static bool TryHydratePlanResultsFromCurrentStateSnapshot(PlanState plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var snap = GetCurrentStateScenario(plan);
        // Snapshots from a legacy Excel import are never used to fill results.
        if (snap is null || snap.IsFromLegacyExcelImport)
        {
            return false;
        }

        // An empty result set returns false and leaves plan.Results as it was.
        if (!snap.Results.GetAll().Any())
        {
            return false;
        }

        plan.Results.LoadFrom(snap.Results);
        return true;
    }

    /// <summary>
    /// Synkar scenariot med aktuell plan.
    /// Om inget "Indata till flikarna"-scenario finns skapas det.
    /// </summary>
    public static void SyncCurrentStateScenario(PlanState plan)
    {
        // Updating the existing scenario instead of adding a new one keeps a single current-state
        // entry. GetCurrentStateScenario returns the first match.
        var existing = GetCurrentStateScenario(plan);
        if (existing is not null)
        {
            UpdateScenario(existing, plan);
            return;
        }

        // The name "__current__" is only a label, since lookups go through IsCurrentState.
        var snapshot = CaptureSnapshot(plan, "__current__", isCurrentState: true);
        plan.Scenarios.Add(snapshot);
    }

    /// <summary>
    /// Alla scenarier utom "Indata till flikarna", sorterade på <see cref="Scenario.SortOrder"/>.
    /// </summary>
    public static IEnumerable<Scenario> GetUserScenarios(PlanState plan) =>
        plan.Scenarios.Where(s => !s.IsCurrentState).OrderBy(s => s.SortOrder);

    /// <summary>
    /// Tar bort ett scenario som inte är Indata till flikarna.
    /// </summary>
    public static bool RemoveScenario(PlanState plan, string scenarioId)
    {
        var scenario = plan.Scenarios.FirstOrDefault(s => s.Id == scenarioId);
        // An unknown id and the current-state scenario both give false without changing the list.
        if (scenario is null || scenario.IsCurrentState)
        {
            return false; // Kan inte ta bort "nuvarande tillstånd"
        }

        return plan.Scenarios.Remove(scenario);
    }
}
