/*
 * Rebuilds InvestmentParameters for vagn sheets from legacy per-sheet settings in the archive XML.
 * Apply walks each Sheet element of type Vagn whose InvParams flag is active and matches it by
 * tilde-stripped name to an already imported vagn SheetInstance. TryBuildParameters then assembles
 * one occupancy stage, a Projektering and a Produktion investment stage, and depreciation
 * settings. The result is stored per sheet id, synced through InvestmentParametersProviderManager
 * and validated, with failures reported only as warnings. It expects plan.Sheets and plan.Cells to
 * be filled before it runs, since both the sheet lookup and the BOA/LOA areas come from them.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Migrerar VA 26-vagnparametrar (ProjTid/ProdTid/avskrivning) till <see cref="InvestmentParameters"/>.</summary>
public static class LegacyInvestmentParametersImport
{
    public static void Apply(
        PlanState plan,
        XElement root,
        ICollection<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(root);

        var sheetsRoot = root.Element("Sheets");
        if (sheetsRoot is null)
        {
            // Without a Sheets element there is nothing to migrate and the plan is left as it is.
            return;
        }

        // Labels are trimmed and matched ignoring case so they line up with the tilde-stripped
        // legacy names. Two vagn sheets whose trimmed labels differ only in case both map to the
        // first of them.
        var instancesByLabel = plan.Sheets
            .Where(s => string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            .GroupBy(s => s.Label.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var sheetEl in sheetsRoot.Elements("Sheet"))
        {
            if (!string.Equals(sheetEl.Element("Type")?.Value, "Vagn", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var invParams = sheetEl.Element("InvParams")?.Value;
            if (!IsLegacyInvParamsActive(invParams))
            {
                continue;
            }

            // Legacy names can be wrapped in tildes and spaces; both are removed from the ends, so
            // "~Vagn A~" matches a label "Vagn A".
            var rawName = StripTildes(sheetEl.Element("Name")?.Value ?? "").Trim();
            if (string.IsNullOrEmpty(rawName) ||
                !instancesByLabel.TryGetValue(rawName, out var vagnSheet))
            {
                // An empty name also ends up here, so the warning then quotes an empty name.
                warnings?.Add($"Investeringsparametrar: vagnblad «{rawName}» hittades inte efter import.");
                continue;
            }

            if (!TryBuildParameters(plan, vagnSheet, sheetEl, warnings, out var parameters))
            {
                continue;
            }

            // Any parameters already stored for this sheet are replaced, and the sync call comes
            // only after the new entry is written.
            plan.InvestmentParametersBySheet[vagnSheet.Id] = parameters;
            InvestmentParametersProviderManager.SyncForSheet(plan, vagnSheet.Id);

            // Validation runs after storing, so invalid parameters stay in the plan and only add a
            // warning.
            var validation = InvestmentParametersValidation.Validate(parameters);
            if (!validation.IsValid)
            {
                warnings?.Add(
                    $"Vagn «{rawName}»: investeringsparametrar importerades men valideringen misslyckades: {string.Join("; ", validation.Errors)}");
            }
        }
    }

    private static bool TryBuildParameters(
        PlanState plan,
        SheetInstance sheet,
        XElement sheetEl,
        ICollection<string>? warnings,
        out InvestmentParameters parameters)
    {
        // The out value is assigned before the early returns because it must be set on every path;
        // callers ignore it when false is returned.
        parameters = new InvestmentParameters { IsActive = true };

        // Both durations must be positive integers. "0", "-3" or "12,5" makes the whole sheet
        // skip.
        if (!TryParseLegacyInt(sheetEl.Element("ProjTid")?.Value, out var projMonths) || projMonths <= 0)
        {
            warnings?.Add($"Vagn «{sheet.Label}»: saknar giltig ProjTid — investeringsparametrar hoppades över.");
            return false;
        }

        if (!TryParseLegacyInt(sheetEl.Element("ProdTid")?.Value, out var prodMonths) || prodMonths <= 0)
        {
            warnings?.Add($"Vagn «{sheet.Label}»: saknar giltig ProdTid — investeringsparametrar hoppades över.");
            return false;
        }

        // The costs only need to parse; zero or negative amounts are accepted here.
        if (!TryParseLegacyDouble(sheetEl.Element("ProjKost")?.Value, out var projCost))
        {
            warnings?.Add($"Vagn «{sheet.Label}»: saknar giltig ProjKost — investeringsparametrar hoppades över.");
            return false;
        }

        if (!TryParseLegacyDouble(sheetEl.Element("ProdKost")?.Value, out var prodCost))
        {
            warnings?.Add($"Vagn «{sheet.Label}»: saknar giltig ProdKost — investeringsparametrar hoppades över.");
            return false;
        }

        // The three depreciation values are optional: a missing or unparseable value leaves 0 in
        // the out variable, and the return value is ignored.
        TryParseLegacyDouble(sheetEl.Element("AvskrFastighet")?.Value, out var avskrFastighet);
        TryParseLegacyDouble(sheetEl.Element("AvskrMarkanl")?.Value, out var avskrMark);
        TryParseLegacyDouble(sheetEl.Element("AndelMarkAnl")?.Value, out var andelMark);

        var baseYear = InvestmentParametersBaseYear.ForSheet(plan, sheet.Id);
        // Areas come from the already imported cells for the sheet's base year, not from the XML;
        // an empty or unparseable cell gives 0.
        var boaForandrad = ReadCellDouble(plan, sheet.Id, "boa_forandrad", baseYear);
        var loaForandrad = ReadCellDouble(plan, sheet.Id, "loa_forandrad", baseYear);

        var occupancyStage = new OccupancyStage
        {
            Name = "Inflyttning 1",
            PlanYear = 1,
            Month = 1,
            BoaSquareMeters = boaForandrad,
            LoaSquareMeters = loaForandrad,
        };
        parameters.AreaKind = OccupancyAreaKindStorage.Infer([occupancyStage]);
        parameters.OccupancyStages = [occupancyStage];
        // Only the Produktion stage is linked to the occupancy stage, through the stage's Id.
        parameters.InvestmentStages =
        [
            new InvestmentStage
            {
                Name = "Projektering",
                Order = 0,
                LengthMonths = projMonths,
                CostPerSquareMeter = projCost,
            },
            new InvestmentStage
            {
                Name = "Produktion",
                Order = 1,
                LengthMonths = prodMonths,
                CostPerSquareMeter = prodCost,
                LinkedOccupancyStageId = occupancyStage.Id,
            },
        ];
        parameters.Depreciation = new DepreciationParameters
        {
            BuildingDepreciationRate = avskrFastighet,
            LandImprovementDepreciationRate = avskrMark,
            LandImprovementShare = andelMark,
        };

        return true;
    }

    private static bool IsLegacyInvParamsActive(string? raw) =>
        raw is "-1" or "1" or "True";

    private static double ReadCellDouble(PlanState plan, string sheetId, string rowId, int year)
    {
        var raw = plan.Cells.Get(sheetId, rowId, year);
        return TryParseLegacyDouble(raw, out var value) ? value : 0;
    }

    private static bool TryParseLegacyInt(string? raw, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        return int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseLegacyDouble(string? raw, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        raw = raw.Trim();
        // A comma switches to Swedish culture, so "1,5" reads as 1.5, while "1.5" is read with
        // invariant culture.
        if (raw.Contains(','))
        {
            return double.TryParse(raw, NumberStyles.Any, CultureInfo.GetCultureInfo("sv-SE"), out value);
        }

        return double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Only the ends are trimmed, so tildes inside a name remain.
    /// </summary>
    private static string StripTildes(string name) => name.Trim('~', ' ');
}
