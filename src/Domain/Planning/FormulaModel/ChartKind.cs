namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Single = first visible data series (bar/line + optional Kr/m²/mån overlay). Combo = all visible rows; left axis area, right axis Kr/m²/mån.</summary>
public enum ChartKind
{
    /// <summary>
    /// SingleValue is the default (0) for an unset chart kind.
    /// </summary>
    SingleValue,
    Combo,
}
