namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Kolumner för CMD Fossläpp: Prognos DBEPRJRE G13 (vall minst ett år med värde) respektive G15 (alla analysår).
/// </summary>
public enum ProjektrapportKolumnLage
{
    /// <summary>
    /// Values are explicit, and AllaArMedVarden = 0 is the default when unset.
    /// </summary>
    AllaArMedVarden = 0,
    ForstaAretMedVarde = 1,
}
