using System.Collections;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public class PlanSettings {
    public int FirstYear { get; set; }
    public int NrOfYears { get; set; }
    public bool BLAuto { get; set; }
    public double BLGoal { get; set; }

    /// <summary>Första projektionsår för finansiell projektion (t.ex. CF1); tidigare år exkluderas från K2/Y1.</summary>
    public int FinansieringStartYear { get; set; }

    /// <summary>Utgående tkr på likvida medel (IB eller tidigare12) — kistans saldo y0; <c>null</c> = standardskog endast.</summary>
    public double? UbLikvidaMedelTkr { get; set; }

    /// <summary>
    /// Ta med löpande vagnrader i Y/V/K2/periodisering och Υ-summa; <c>false</c> = endast standardskog.
    /// </summary>
    public bool InkluderaVagnarIFinansiering { get; set; }

    /// <summary>
    /// Beräkna grader på varje sheet vars <c>EnableSkatteberakningFlik</c> är <c>true</c>
    /// och skriv resultatet till <c>#skattarr_diff</c>.
    /// </summary>
    public bool SkatteberakningActive { get; set; }

    public string PlanName { get; set; } = "";
    public bool ModelDirty { get; set; }
    public bool BeraknaVidVarjeForandring { get; set; } = true;
    public VagnNavigatorOrderMode VagnNavigatorOrderMode { get; set; }
    public bool VagnGruppfargAktiv { get; set; }
    public string LastSelectedSheetId { get; set; } = "";

    /// <summary>Valda ärenderader på fliken «Översikt valda ärenden» (KVM / t.ex. prc). Endast kontorsfilen.</summary>
    public string OverblickValdaVagnarSelectedRowId { get; set; } = "";

    /// <summary>Analys-flik: valt boksluts-/prognosår för Dupont-tabellen.</summary>
    public int DupontSelectedYear { get; set; }

    /// <summary>
    /// Analys-flik: när <c>true</c> re-mappas de redigerbara eget-kapital/räntebärande raderna
    /// till marknadsvärde (samma kolumn som prc-sheetets K11/P24/K18). <c>false</c> = bokfört värde.
    /// </summary>
    public bool DupontUseMarknadsvarde { get; set; }

    /// <summary>Bredd på aktiv + grannkolumn i träd/Excel och vagn/verktyg under vagn.</summary>
    public double? TreeNavPanelWidthPx { get; set; }

    /// <summary>Undre vagnfliken bredd när <see cref="TreeNavPanelWidthPx"/> är null.</summary>
    public double? VagnToolsPanelWidthPx { get; set; }

    /// <summary>Referensv-panelen bredd inuti verktygskolumnen.</summary>
    public double? FormulaRefPanelWidthPx { get; set; }

    /// <summary>
    /// Inclusive last year. FirstYear 1 with NrOfYears 3 gives 3. NrOfYears 0 gives FirstYear - 1.
    /// </summary>
    public int LastYear => FirstYear + NrOfYears - 1;
    /// <summary>
    /// Enumerable.Range throws ArgumentOutOfRangeException for a negative NrOfYears. Zero gives an
    /// empty sequence.
    /// </summary>
    public IEnumerable<int> Years => Enumerable.Range(FirstYear, NrOfYears);

    /// <summary>
    /// Every property must be listed here, or the clone silently drops it. All values are strings
    /// or value types, so the copy shares no mutable state.
    /// </summary>
    public PlanSettings Clone() => new() {
        PlanName = this.PlanName,
        FirstYear = this.FirstYear,
        NrOfYears = this.NrOfYears,
        BLAuto = this.BLAuto,
        BLGoal = this.BLGoal,
        FinansieringStartYear = FinansieringStartYear,
        UbLikvidaMedelTkr = UbLikvidaMedelTkr,
        BeraknaVidVarjeForandring = this.BeraknaVidVarjeForandring,
        InkluderaVagnarIFinansiering = InkluderaVagnarIFinansiering,
        SkatteberakningActive = this.SkatteberakningActive,
        ModelDirty = this.ModelDirty,
        VagnNavigatorOrderMode = this.VagnNavigatorOrderMode,
        VagnGruppfargAktiv = this.VagnGruppfargAktiv,
        LastSelectedSheetId = this.LastSelectedSheetId,
        OverblickValdaVagnarSelectedRowId = this.OverblickValdaVagnarSelectedRowId,
        DupontSelectedYear = DupontSelectedYear,
        DupontUseMarknadsvarde = DupontUseMarknadsvarde,
        TreeNavPanelWidthPx = TreeNavPanelWidthPx,
        VagnToolsPanelWidthPx = VagnToolsPanelWidthPx,
        FormulaRefPanelWidthPx = FormulaRefPanelWidthPx
    };
}

public class SheetInstance {
    public required string Id { get; set; }
    public required string SheetTypeId { get; set; } // e.g. "kas_mall", "sis_mall"
    public string Label { get; set; } = ""; // user display name, e.g. "KAS1", "SIS2"

    // null for static sheets (InKategorier); set for dynamic sheets (InYears)
    public int? StartYear { get; set; }

    /// <summary>Budget/rafter: flera sheets delar samma vagnshierarki när mallen är <see cref="VagnTemplateInstance.UtarbetasAvFlera"/>.</summary>
    public string? VagnTemplateId { get; set; }

    /// <summary>Primäretikett (id) för VTMPL eller för riktad sheet (t.ex. alla_sis).</summary>
    public string? PrimarEtikettId { get; set; }

    /// <summary>När satt: tabellens cellbakgrund för denna instans (överskriver mallens default). <c>null</c> = ärv från mallen.</summary>
    public int? TabellFargArgb { get; set; }

    public bool Summera { get; set; } = true;

    /// <summary>Etikett-membership (etikett-id:n, skiftlägesokänsliga).</summary>
    public HashSet<string> EtikettIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public SheetUserBlocks? UserBlocks { get; set; }
}

public class EmbeddedRowInstance {
    public required string Id { get; set; }
    public string Label { get; set; } = "";
    public required string SubtotalGroup { get; set; }
}

/// <summary>
/// Keys compare sheet and row ids ordinally and case-sensitively, unlike SheetInstance.EtikettIds.
/// One value per sheet, row and year, and Set overwrites.
/// </summary>
public class CellStore {
    private readonly Dictionary<(string SheetId, string RowId, int Year), string> _data = new();

    public void Set(string sheetId, string rowId, int year, string value) =>
        _data[(sheetId, rowId, year)] = value;

    /// <summary>
    /// Null means no entry. A stored empty string is returned as an empty string.
    /// </summary>
    public string? Get(string sheetId, string rowId, int year) =>
        _data.TryGetValue((sheetId, rowId, year), out var v) ? v : null;

    public bool Remove(string sheetId, string rowId, int year) =>
        _data.Remove((sheetId, rowId, year));

    public IEnumerable<(string SheetId, string RowId, int Year, string Value)> GetAll() =>
        _data.Select(kvp => (kvp.Key.SheetId, kvp.Key.RowId, kvp.Key.Year, kvp.Value));

    public void RemoveAllForSheet(string sheetId) {
        // Keys are copied with ToList first, because removing from the dictionary while
        // enumerating its Keys throws.
        var keys = _data.Keys.Where(k => k.SheetId == sheetId).ToList();
        foreach (var k in keys)
            _data.Remove(k);
    }

    /// <summary>
    /// Values are immutable strings, so the clone shares nothing that edits to either store could
    /// change.
    /// </summary>
    public CellStore Clone() {
        var c = new CellStore();
        foreach (var (sheetId, rowId, year, value) in GetAll())
            c.Set(sheetId, rowId, year, value);
        return c;
    }

    public void LoadFrom(CellStore source) {
        // Existing entries are discarded first, so keys absent from the source do not survive.
        _data.Clear();
        foreach (var (sheetId, rowId, year, value) in source.GetAll())
            Set(sheetId, rowId, year, value);
    }
}

/// <summary>Rad-/kolumnkommentarer (sparas i <c>.valravan</c>); inte synliga i väderoms-Excel. Se <c>doc/rad_kolumnkommentarer_plan.md</c>.</summary>
public class CellCommentStore {
    private readonly Dictionary<(string SheetId, string RowId, int Year), string> _data = new();

    /// <summary>
    /// A null text is stored as an empty string, so afterwards Get returns "" and Has returns true.
    /// </summary>
    public void Set(string sheetId, string rowId, int year, string? text) =>
        _data[(sheetId, rowId, year)] = text ?? "";

    public string? Get(string sheetId, string rowId, int year) =>
        _data.TryGetValue((sheetId, rowId, year), out var v) ? v : null;

    /// <summary>
    /// Tells an entry with an empty comment apart from no entry, which Get alone cannot do once
    /// text is "".
    /// </summary>
    public bool Has(string sheetId, string rowId, int year) =>
        _data.ContainsKey((sheetId, rowId, year));

    public bool Remove(string sheetId, string rowId, int year) =>
        _data.Remove((sheetId, rowId, year));

    public IEnumerable<(string SheetId, string RowId, int Year, string Text)> GetAll() =>
        _data.Select(kvp => (kvp.Key.SheetId, kvp.Key.RowId, kvp.Key.Year, kvp.Value));

    public void RemoveAllForSheet(string sheetId) {
        // Keys are copied before removal for the same reason as in CellStore.
        var keys = _data.Keys.Where(k => k.SheetId == sheetId).ToList();
        foreach (var k in keys)
            _data.Remove(k);
    }

    public CellCommentStore Clone() {
        var c = new CellCommentStore();
        foreach (var (sheetId, rowId, year, text) in GetAll())
            c.Set(sheetId, rowId, year, text);
        return c;
    }

    public void LoadFrom(CellCommentStore source) {
        // Existing comments are discarded first, so only the source's entries remain.
        _data.Clear();
        foreach (var (sheetId, rowId, year, text) in source.GetAll())
            Set(sheetId, rowId, year, text);
    }
}
