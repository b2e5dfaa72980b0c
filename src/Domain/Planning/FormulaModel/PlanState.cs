namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Typed in-memory state for a loaded sheet plan.
/// </summary>
public class PlanState
{
    public PlanSettings Settings { get; set; } = new();
    public List<SheetInstance> Sheets { get; set; } = new();
    public List<EmbeddedRowInstance> EmbeddedRows { get; set; } = new();

    /// <summary>
    /// Per-sheet planned values per row (sheet_id → row_id → year → amount).
    /// </summary>
    public CellStore Cells { get; set; } = new();
    public CellCommentStore CellComments { get; set; } = new();

    /// <summary>
    /// Computed results per (sheet_id, row_id, year). Kept in memory separately
    /// so the editable input doesn't get clobbered.
    /// </summary>
    public ModelState Results { get; set; } = new();

    public List<VagnTemplateInstance> VagnTemplates { get; set; } = new();

    /// <summary>
    /// Document-level shared etiketter. Each entry is a name shared across all sheets.
    /// </summary>
    public List<EtikettDefinition> Etiketter { get; set; } = new();

    /// <summary>
    /// Doc-level set of row ids that are computed in the normal cache pass.
    /// </summary>
    public ComputedRowRegistry ComputedRows { get; } = new();

    public List<Scenario> Scenarios { get; set; } = new();
    public List<ChartDefinition> Charts { get; set; } = new();

    /// <summary>
    /// Document-level KVM templates.
    /// </summary>
    public KvmTemplateStore KvmTemplates { get; set; } = new();

    /// <summary>
    /// Per-sheet rate curves and row bindings, kept as a dedicated store.
    /// </summary>
    public RateCurveStore RateCurves { get; set; } = new();

    /// <summary>
    /// Vagn dual-face section layout per <c>{sheetId}\u001F{rowId}</c>.
    /// <c>true</c> = inmatning (two input columns), <c>false</c> = visning (one column + Inmatning).
    /// </summary>
    public Dictionary<string, bool> VagnDualFaceSectionIsInputMode { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Per vagn-sheet set of row ids whose formula is broken so the shown value
    /// becomes plain editable input. The formula in the shared sheet-type
    /// definition is left unchanged.
    /// </summary>
    public Dictionary<string, HashSet<string>> VagnPlainInputRows { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Per AO/A-sheet set of row ids whose formula is broken (plain number input
    /// in yearly columns). Same mechanism as <see cref="VagnPlainInputRows"/>.
    /// </summary>
    public Dictionary<string, HashSet<string>> AoPlainInputRows { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Vacancy curve id per sheet; absence of a key means the sheet is not fylld av kurva.
    /// </summary>
    public Dictionary<string, string> VacancyCurveIdBySheet { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Per-document investeringskalkyl parameters.
    /// </summary>
    public InvesteringskalkylParams Investeringskalkyl { get; set; } = new();

    /// <summary>
    /// Per-sheet investering parameters, keyed by sheet id.
    /// </summary>
    public Dictionary<string, InvestmentParameters> InvestmentParametersBySheet { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Per-sheet projektrapport configuration keyed by sheet id.
    /// Absent key means the sheet has not configured its report yet.
    /// </summary>
    public Dictionary<string, ProjektrapportConfig> ProjektrapportConfigBySheet { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Per-sheet egen rapport configuration keyed by sheet id.
    /// </summary>
    public Dictionary<string, EgenRapportConfig> EgenRapportConfigBySheet { get; set; }
        = new(StringComparer.Ordinal);

    public IEnumerable<SheetInstance> SheetsOfType(string sheetTypeId)
    {
        // The type id comparison is exact and case-sensitive.
        return Sheets.Where(s => s.SheetTypeId == sheetTypeId);
    }

    /// <summary>
    /// Sheets of the given type that take part in summation; for <c>ao</c> the
    /// summary tree row is left out.
    /// </summary>
    public IEnumerable<SheetInstance> AggregableSheetsOfType(string sheetTypeId)
    {
        // Only sheets with Summera set take part in summation.
        var sheets = SheetsOfType(sheetTypeId).Where(s => s.Summera);
        if (string.Equals(sheetTypeId, "ao", StringComparison.OrdinalIgnoreCase))
        {
            // Here the type id is matched case-insensitively, while SheetsOfType compares it
            // exactly.
            sheets = sheets.Where(s => !SheetNavigatorVisibility.IsSummaAoTreeRow(s));
        }

        return sheets;
    }

    public bool IsVagnRowPlainInput(string sheetId, string rowId)
    {
        // A sheet with no entry has no plain-input rows.
        return VagnPlainInputRows.TryGetValue(sheetId, out var rows) && rows.Contains(rowId);
    }

    public void SetVagnRowPlainInput(string sheetId, string rowId, bool isPlain)
    {
        SetPlainInput(VagnPlainInputRows, sheetId, rowId, isPlain);
    }

    public void RemoveVagnPlainInputRowsForSheet(string sheetId)
    {
        VagnPlainInputRows.Remove(sheetId);
    }

    public bool IsAoRowPlainInput(string sheetId, string rowId)
    {
        return AoPlainInputRows.TryGetValue(sheetId, out var rows) && rows.Contains(rowId);
    }

    public void SetAoRowPlainInput(string sheetId, string rowId, bool isPlain)
    {
        SetPlainInput(AoPlainInputRows, sheetId, rowId, isPlain);
    }

    public void RemoveAoPlainInputRowsForSheet(string sheetId)
    {
        AoPlainInputRows.Remove(sheetId);
    }

    public bool IsVacancyCurveActive(string sheetId)
    {
        return VacancyCurveIdBySheet.ContainsKey(sheetId);
    }

    public string? GetVacancyCurveId(string sheetId)
    {
        return VacancyCurveIdBySheet.TryGetValue(sheetId, out var curveId) ? curveId : null;
    }

    /// <summary>
    /// A null curveId removes the entry, which also turns IsVacancyCurveActive off for that sheet.
    /// </summary>
    public void SetVacancyCurveId(string sheetId, string? curveId)
    {
        if (curveId is not null)
        {
            VacancyCurveIdBySheet[sheetId] = curveId;
            return;
        }

        // Removing a key that is absent does nothing.
        VacancyCurveIdBySheet.Remove(sheetId);
    }

    public void RemoveVacancyCurveForSheet(string sheetId)
    {
        VacancyCurveIdBySheet.Remove(sheetId);
    }

    public IEnumerable<EmbeddedRowInstance> EmbeddedRowsInGroup(string groupId)
    {
        // Plain equality, so a null groupId selects rows whose SubtotalGroup is null.
        return EmbeddedRows.Where(r => r.SubtotalGroup == groupId);
    }

    /// <summary>
    /// Drops the dual-face section modes, plain-input rows and vacancy curve of a vagn-sheet.
    /// </summary>
    public void RemoveVagnDualFaceModesForSheet(string sheetId)
    {
        var prefix = sheetId + "\u001F";
        // The matching keys are snapshotted with ToList first, because removing from a Dictionary
        // while enumerating its Keys throws.
        foreach (var key in VagnDualFaceSectionIsInputMode.Keys
                     .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
                     .ToList())
        {
            VagnDualFaceSectionIsInputMode.Remove(key);
        }

        RemoveVagnPlainInputRowsForSheet(sheetId);
        RemoveVacancyCurveForSheet(sheetId);
    }

    /// <summary>
    /// Sets are created lazily with an ordinal comparer. Clearing a row that is not marked, or a
    /// sheet with no entry, does nothing.
    /// </summary>
    private static void SetPlainInput(
        Dictionary<string, HashSet<string>> rowsBySheet,
        string sheetId,
        string rowId,
        bool isPlain)
    {
        if (isPlain)
        {
            if (!rowsBySheet.TryGetValue(sheetId, out var rows))
            {
                rows = new HashSet<string>(StringComparer.Ordinal);
                rowsBySheet[sheetId] = rows;
            }

            rows.Add(rowId);
            return;
        }

        if (rowsBySheet.TryGetValue(sheetId, out var existing))
        {
            existing.Remove(rowId);
            // An emptied set is dropped, so a sheet key exists only while it has at least one
            // plain-input row. Lookups treat an absent key and an empty set alike.
            if (existing.Count == 0)
            {
                rowsBySheet.Remove(sheetId);
            }
        }
    }
}
