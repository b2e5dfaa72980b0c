/*
 * Export settings; PlanYearMonth turns year 2025, month 3 into 202503.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Parametrar för «Spara för analys».</summary>
public sealed record KoncernAnalyticsExportParameters(string Bolag, int PlanYear, int PlanMonth)
{
    public string PlanYearMonth => $"{PlanYear:D4}{PlanMonth:D2}";
}
