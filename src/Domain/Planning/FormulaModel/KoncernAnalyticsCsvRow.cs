namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// En rad ur koncernens analys-CSV: bolag, etikett, rad-id, år, värde och enhet.
/// </summary>
public sealed record KoncernAnalyticsCsvRow(
    string Bolag,
    string Label,
    string RowId,
    int Year,
    string Value,
    string? Unit);
