namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// En sektion = etikett/etiketter + en lista vagn-rader.
/// Varje <see cref="ProjektrapportRadSpec"/> har sitt eget <see cref="ProjektrapportKolumnLage"/>.
/// </summary>
public sealed class ProjektrapportSektion
{
    /// <summary>GUID i N-format.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Ids are compared ordinally.
    /// </summary>
    public HashSet<string> EtikettIds { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// When true, a wagon's etiketter must equal this set exactly. When false, only the first id is
    /// matched.
    /// </summary>
    public bool FleraEtiketter { get; set; }

    public List<ProjektrapportRadSpec> Rader { get; set; } = new();
}
