/*
 * Holds the renovation calculation's inputs: investment stages with cost per square meter and a
 * length in months, occupancy stages that start at a plan year and month with BOA and LOA areas,
 * and depreciation settings. Helpers convert the area kind to and from stored text and infer it
 * from the stages' areas. A base-year helper picks the sheet's StartYear when it exists and the
 * plan's first year otherwise.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Indataparametrar för ombyggnadskalkyl.</summary>
public sealed class InvestmentParameters {
    public bool IsActive { get; set; }
    public OccupancyAreaKind AreaKind { get; set; }
    public List<InvestmentStage> InvestmentStages { get; set; } = [];
    public List<OccupancyStage> OccupancyStages { get; set; } = [];
    public DepreciationParameters Depreciation { get; set; } = new();
}

/// <summary>Del-investering med kostnad per kvadratmeter och tidslängd i månader.</summary>
public sealed class InvestmentStage {
    /// <summary>
    /// Each new stage gets a fresh hyphen-free GUID as its id unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public double CostPerSquareMeter { get; set; }
    public int LengthMonths { get; set; }
    /// <summary>
    /// A stage counts as coming before first occupancy exactly when it has no linked occupancy
    /// stage id.
    /// </summary>
    public bool BeforeFirstOccupancy => LinkedOccupancyStageId == null;
    public int Order { get; set; }
    public string? LinkedOccupancyStageId { get; set; }
}

/// <summary>Lagring och härledning av yttyp: boyta (BOA) eller lokalyta (LOA).</summary>
public static class OccupancyAreaKindStorage {
    /// <summary>
    /// Only Loa is stored as "loa". FromStorage reads "loa" in any case as Loa and anything else,
    /// including null, as Boa, so a round trip keeps the kind.
    /// </summary>
    public static string ToStorage(OccupancyAreaKind kind) =>
        kind == OccupancyAreaKind.Loa ? "loa" : "boa";

    public static OccupancyAreaKind FromStorage(string? value) =>
        string.Equals(value, "loa", StringComparison.OrdinalIgnoreCase)
            ? OccupancyAreaKind.Loa
            : OccupancyAreaKind.Boa;

    public static OccupancyAreaKind Infer(IEnumerable<OccupancyStage> stages) {
        double boa = 0, loa = 0;
        foreach (var stage in stages) {
            boa += stage.BoaSquareMeters;
            loa += stage.LoaSquareMeters;
        }

        // Example: BOA 0 and LOA 500 give Loa, BOA 100 and LOA 500 give Boa, and no stages give
        // Boa.
        return loa > 0 && boa <= 0 ? OccupancyAreaKind.Loa : OccupancyAreaKind.Boa;
    }
}

/// <summary>Etapp med ny ytanvändning från given månad.</summary>
public sealed class OccupancyStage {
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public int PlanYear { get; set; } = 1;
    public int Month { get; set; } = 1;
    public double BoaSquareMeters { get; set; }
    public double LoaSquareMeters { get; set; }

    public double GetSquareMeters() => BoaSquareMeters + LoaSquareMeters;

    /// <summary>
    /// The whole value goes to BOA and LOA is cleared, so GetSquareMeters afterwards returns
    /// exactly the value that was set.
    /// </summary>
    public void SetSquareMeters(double value) {
        BoaSquareMeters = value;
        LoaSquareMeters = 0;
    }
}

public sealed class DepreciationParameters {
    public double BuildingDepreciationRate { get; set; }
    public double LandImprovementDepreciationRate { get; set; }
    public double LandImprovementShare { get; set; }
}

/// <summary>Löser bastår för ombyggnadskalkylens parametertabell.</summary>
public static class InvestmentParametersBaseYear {
    public static int ForSheet(PlanState plan, string? sheetId) {
        var sheet = plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.Ordinal));
        // A sheet that is not found, or one without a StartYear, falls back to the plan's
        // FirstYear.
        return sheet?.StartYear ?? plan.Settings.FirstYear;
    }
}
