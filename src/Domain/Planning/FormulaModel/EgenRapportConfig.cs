/*
 * Holds one egen_rapport report's settings: its name, selected scenario ids, report type and
 * ordered row specs.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Per plan, per <c>egen_rapport</c> sheet.</summary>
public sealed class EgenRapportConfig
{
    public string Name { get; set; } = "";
    public List<string> ScenarioIds { get; set; } = [];
    public EgenRapportRapporttyp Rapporttyp { get; set; }
    public List<EgenRapportRadSpec> Rader { get; set; } = [];
}
