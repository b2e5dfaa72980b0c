namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// En vagn-rad i en sektion + dess spec.
/// </summary>
public sealed class ProjektrapportRadSpec
{
    /// <summary>
    /// This is a row id in the "vagn" sheet type, and it is empty by default. The report skips ids
    /// that are not found there.
    /// </summary>
    public string VagnRowId { get; set; } = "";

    /// <summary>
    /// Denna rads kolumn-presentation.
    /// </summary>
    public ProjektrapportKolumnLage KolumnLage { get; set; }
}
