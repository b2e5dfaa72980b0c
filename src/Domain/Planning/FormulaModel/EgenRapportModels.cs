/*
 * Declares two enums: the EgenRapport row kinds and the EgenRapport report types.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum EgenRapportRadKind
{
    Referens,
    Rubrik,
    EgnaIndata,
    Blankrad,
}

public enum EgenRapportRapporttyp
{
    AktuelltScenario,
    RadPerScenario,
    ScenarioPerRad,
    EjVald,
}
