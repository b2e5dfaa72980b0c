namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Ögonblicksbild (snapshot) av arbetsytan: alla celler, beräknade värden och
/// inställningar. Snapshoten «Indata till flikarna» markeras med <see cref="IsCurrentState"/>.
/// </summary>
public class Scenario
{
    /// <summary>
    /// CaptureSnapshot sets this to a new Guid string, and RemoveScenario finds scenarios by it.
    /// </summary>
    public required string Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Sant för inlästa flikar («Indata till flikarna»).</summary>
    public bool IsCurrentState { get; set; }

    /// <summary>
    /// Stored in UTC.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// CaptureSnapshot assigns one more than the highest existing value, and GetUserScenarios sorts
    /// by it.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Sant om snapshoten kommer från Excel-import; sådana snapshots används inte för att hydrera resultat.
    /// </summary>
    public bool IsFromLegacyExcelImport { get; set; }

    /// <summary>Lagrade affärsdatacellvärden.</summary>
    public CellStore Cells { get; set; } = new();

    /// <summary>Beräknade resultat.</summary>
    public ModelState Results { get; set; } = new();

    /// <summary>Egna inställningar i scenariot.</summary>
    public PlanSettings Settings { get; set; } = new();

    /// <summary>
    /// Copy of RateCurveStore.RowBindings, keyed by BindingKey (sheet id and row id joined by
    /// U+001F).
    /// </summary>
    public Dictionary<string, string> RateCurveBindings { get; set; } = new();

    /// <summary>Bindningar avsnitt → KVM-schablonmall.</summary>
    public Dictionary<string, string> KvmTemplateSectionBindings { get; set; } = new();

    /// <summary>Schablonvärden per mall och schema-id.</summary>
    public Dictionary<string, double> KvmTemplateValues { get; set; } = new();

    /// <summary>Sheet-level Summera per fund (key = SheetInstance.Id, value = Summera-flagga).</summary>
    public Dictionary<string, bool> SheetSummera { get; set; } = new();
}
