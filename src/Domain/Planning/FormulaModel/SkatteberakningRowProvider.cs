/*
 * Computed-row provider that makes the income statement row uppskjuten_skatt equal the negated
 * arets_uppskjutna_skattekostnad from the tax calculation sheet's results, for the same year. The
 * constructor resolves both sheet ids once. OwnsCell then claims the target row for every year,
 * and GetValue reads the tax sheet's results at call time.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Syntetisk providerkälla för uppskjuten skatt:
/// Resultatrakning rad <c>uppskjuten_skatt</c> får Skatteberäkningsflikens rad
/// <c>arets_uppskjutna_skattekostnad</c> med motsatt förtecken.
/// Aktiv när <see cref="PlanSettings.SkatteberakningActive"/> är på.
/// </summary>
public sealed class SkatteberakningRowProvider : IComputedRowProvider
{
    public const string TargetRowId = "uppskjuten_skatt";
    public const string ProviderIdValue = "skatteberakning:value70";

    private readonly PlanState _plan;
    private readonly string _rrSheetId;
    private readonly string _skatteSheetId;

    public SkatteberakningRowProvider(PlanState plan)
    {
        _plan = plan;
        // Single throws unless exactly one sheet of each type exists. The ids are cached, so
        // sheets added later are not seen.
        _rrSheetId = plan.Sheets.Single(s => string.Equals(s.SheetTypeId, "resultatrakning", StringComparison.OrdinalIgnoreCase)).Id;
        _skatteSheetId = plan.Sheets.Single(s => string.Equals(s.SheetTypeId, "skatteberakning", StringComparison.OrdinalIgnoreCase)).Id;
    }

    public string ProviderId => ProviderIdValue;

    /// <summary>
    /// Matching is ordinal and case-sensitive on ids. The year is not checked, so all years are
    /// owned.
    /// </summary>
    public bool OwnsCell(string sheetId, string rowId, int year) =>
        string.Equals(sheetId, _rrSheetId, StringComparison.Ordinal)
        && string.Equals(rowId, TargetRowId, StringComparison.Ordinal);

    public CellValue GetValue(string sheetId, string rowId, int year)
    {
        // Reads computed results, not cells. For example, 120 for the year returns -120.
        var skatt = _plan.Results.GetValue(_skatteSheetId, "arets_uppskjutna_skattekostnad", year);
        return CellValue.FromNumber(-skatt);
    }
}
