/*
 * Creates new plans with default settings and a fixed starting set of sheets, and adds any
 * required singleton sheet types an existing plan lacks. Both paths use the sheet type's label
 * from the model, or the type id when the label is blank, and give each added sheet the id typeId
 * + "_1". A new plan gets one "ao" sheet, one "vagn" sheet, their sum sheets and the singleton
 * types, then has default rate curves, vagn templates, labels and chart settings applied.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class PlanFactory
{
    // Vidare flikar som måste finnas i planen om de inte finns (kassaflodesanalys ska finnas med för att resten av rapporten ska fungera).
    private static readonly string[] SingletonSheetTypesAfterVagn =
    [
        "overblick",
        "overblick_valda_vagnar",
        "resultatrakning","balansrakning",
        "kassaflodesanalys",
        "nyckeltal","dupont_modellen","balanslikviditet",
        "skatteberakning"
    ];

    /// <summary>
    /// Adds, in array order, one sheet for each listed type the plan has no sheet of; types already
    /// present are left as they are, so repeated calls add nothing.
    /// </summary>
    public static void EnsureRequiredSingletonSheets(PlanState plan, CoreModel model)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);

        string SingletonLabel(string typeId) =>
            model.SheetTypes.TryGetValue(typeId, out var def) && !string.IsNullOrWhiteSpace(def.Label)
                ? def.Label
                : typeId;

        foreach (var typeId in SingletonSheetTypesAfterVagn)
        {
            if (plan.SheetsOfType(typeId).Any())
                continue;

            plan.Sheets.Add(new SheetInstance
            {
                Id = typeId + "_1",
                SheetTypeId = typeId,
                Label = SingletonLabel(typeId),
                Summera = true,
            });
        }
    }

    public static PlanState CreateNewWithAoAndVagn(CoreModel model, PlanSettings? coreSettings = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        string SingletonLabel(string typeId) =>
            model.SheetTypes.TryGetValue(typeId, out var def) && !string.IsNullOrWhiteSpace(def.Label)
                ? def.Label
                : typeId;

        // BLAuto is read first because the default for InkluderaVagnarIFinansiering depends on it.
        var blAuto = coreSettings?.BLAuto ?? false;

        // When no settings are passed, InkluderaVagnarIFinansiering is the inverse of BLAuto, so
        // it defaults to true because BLAuto defaults to false.
        var settings = new PlanSettings
        {
            PlanName = coreSettings?.PlanName?.Trim() ?? "",
            FirstYear = coreSettings?.FirstYear ?? 2025,
            NrOfYears = coreSettings?.NrOfYears ?? 10,
            BLAuto = blAuto,
            BLGoal = coreSettings?.BLGoal ?? 0.75,
            FinansieringStartYear = coreSettings?.FinansieringStartYear ?? 0,
            UbLikvidaMedelTkr = coreSettings?.UbLikvidaMedelTkr,
            BeraknaVidVarjeForandring = coreSettings?.BeraknaVidVarjeForandring ?? true,
            InkluderaVagnarIFinansiering = coreSettings == null ? !blAuto : coreSettings.InkluderaVagnarIFinansiering,
        };

        // Zero means no financing start year was given, so it falls back to the plan's first year.
        if (settings.FinansieringStartYear == 0) settings.FinansieringStartYear = settings.FirstYear;

        // The "vagn" sheet starts in the plan's first year, which PlanEvalContextFactory uses as
        // the start year for start-year-sensitive rows.
        var sheets = new List<SheetInstance>
        {
            new() { Id = "AO_1", SheetTypeId = "ao", Label = "AO 1", Summera = true },
            new() { Id = "summa_ao_1", SheetTypeId = "summa_ao", Label = SingletonLabel("summa_ao"), Summera = true },

            new() 
            { 
                Id = "vagn_1", 
                SheetTypeId = "vagn", 
                Label = "Vagn1", 
                Summera = true, 
                StartYear = settings.FirstYear,
            },
            new() { Id = "summa_vagnar_1", SheetTypeId = "summa_vagnar", Label = SingletonLabel("summa_vagnar"), Summera = true },
        };

        foreach (var typeId in SingletonSheetTypesAfterVagn)
            sheets.Add(new SheetInstance { Id = typeId + "_1", SheetTypeId = typeId, Label = SingletonLabel(typeId), Summera = true });

        var plan = new PlanState { Settings = settings, Sheets = sheets };
        
        // The bootstraps run after the plan holds its settings and sheets, since each receives the
        // assembled plan.
        RateCurveBootstrap.EnsureDefaults(plan, model);
        VagnTemplateBootstrap.EnsureDefaults(plan, model);
        EtikettBootstrap.EnsureDefaults(plan);
        ComboChartsDefaultsBootstrap.EnsureDefaults(plan);
        return plan;
    }
}
