/*
 * Counts how many sections, row names and wagon rows a projektrapport would show for a
 * configuration, without any UI. Evaluate walks the configured sections in order and picks wagons
 * through ProjektrapportFilter.VagnarISektion. It resolves each row spec against the vagn sheet
 * type's row definitions and reads yearly values from plan.Results. The hide-empty flag decides at
 * three levels whether an empty wagon, row or section is skipped or still counted.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Counts for projektrapport tree diagnostics (pure domain).</summary>
public sealed class ProjektrapportVisibleStructure
{
    public int SektionCount { get; init; }
    public int RadnamnCount { get; init; }
    public int VagnRadCount { get; init; }
}

/// <summary>Headless evaluation of which sections / rows / wagons the report would show.</summary>
public static class ProjektrapportReportStructure
{
    public static ProjektrapportVisibleStructure Evaluate(
        PlanState plan,
        CoreModel model,
        ProjektrapportConfig config)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(config);

        var years = plan.Settings.Years.ToArray();
        int sektionCount = 0;
        int radnamnCount = 0;
        int vagnRadCount = 0;

        foreach (var sektion in config.Sektioner)
        {
            var wagons = ProjektrapportFilter.VagnarISektion(plan, sektion, config.InkluderaBaraValdaVagnar);
            // With hiding off, a section with no wagons still goes on and is counted, but its rows
            // add nothing because there are no wagons to count.
            if (wagons.Count == 0 && config.DoljTommaRaderOchSektioner)
            {
                continue;
            }

            bool anyRadInSektion = false;
            foreach (var rad in sektion.Rader)
            {
                // Row specs whose id is not found in the vagn type are skipped even when hiding is
                // off, so they never count.
                var row = FindVagnRowDefinition(model, rad.VagnRowId);
                if (row is null)
                {
                    continue;
                }

                int wagonsWithData = 0;
                foreach (var w in wagons)
                {
                    var raw = ReadRawValues(plan, w.Id, rad.VagnRowId, years);
                    var filtered = ProjektrapportFilter.FiltreraKolumner(raw, rad.KolumnLage);
                    // A wagon counts when any filtered value has an absolute value of 0.5 or more.
                    // With hiding off every wagon counts, so 3 wagons give wagonsWithData 3.
                    if (!ProjektrapportFilter.ArHeltTom(filtered) || !config.DoljTommaRaderOchSektioner)
                    {
                        wagonsWithData++;
                    }
                }

                if (wagonsWithData == 0 && config.DoljTommaRaderOchSektioner)
                {
                    continue;
                }

                radnamnCount++;
                vagnRadCount += wagonsWithData;
                anyRadInSektion = true;
            }

            if (anyRadInSektion || !config.DoljTommaRaderOchSektioner)
            {
                sektionCount++;
            }
        }

        return new ProjektrapportVisibleStructure
        {
            SektionCount = sektionCount,
            RadnamnCount = radnamnCount,
            VagnRadCount = vagnRadCount
        };
    }

    private static RowDefinition? FindVagnRowDefinition(CoreModel model, string rowId)
    {
        if (!model.SheetTypes.TryGetValue("vagn", out var vagnType)
            || vagnType.Sections is null)
        {
            return null;
        }

        foreach (var section in vagnType.Sections)
        {
            foreach (var row in section.Rows)
            {
                if (string.Equals(row.Id, rowId, StringComparison.Ordinal))
                {
                    return row;
                }
            }
        }

        return null;
    }

    private static Dictionary<int, decimal> ReadRawValues(
        PlanState plan,
        string sheetId,
        string rowId,
        int[] years)
    {
        var dict = new Dictionary<int, decimal>();
        foreach (var year in years)
        {
            var cell = plan.Results.Get(sheetId, rowId, year);
            // Error cells read as 0, so ArHeltTom treats them as empty.
            dict[year] = cell.HasError ? 0m : (decimal)cell.Value;
        }

        return dict;
    }
}
