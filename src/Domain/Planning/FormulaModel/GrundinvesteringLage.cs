namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Läge för Grundinvestering i IB (Prognos FASIB1): manuell redigering eller härledd från en bakåtvänd FASIB.
/// </summary>
public enum GrundinvesteringLage
{
    /// <summary>
    /// Values are explicit, and Manuell = 0 is the default when unset.
    /// </summary>
    Manuell = 0,
    ValtAr = 1,
    AllaAr = 2,
}
