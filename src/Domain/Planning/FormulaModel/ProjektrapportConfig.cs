namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Per-sheet configuration for «Projektrapport».
/// Stored in <see cref="PlanState.ProjektrapportConfigBySheet"/>.
/// </summary>
public sealed class ProjektrapportConfig
{
    /// <summary>Inkludera AO:s resultat/försäljning i rapporten.</summary>
    public bool InkluderaResultatForsaljningAo { get; set; }

    /// <summary>
    /// Empty rather than null by default. The two toggles below default to true, so a new config
    /// shows only selected wagons and hides empty rows and sections.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>Sektioner i ordning på skärmen och i PDF.</summary>
    public List<ProjektrapportSektion> Sektioner { get; set; } = new();

    /// <summary>Ta bara med vagnar som är valda för summering.</summary>
    public bool InkluderaBaraValdaVagnar { get; set; } = true;

    /// <summary>Dölj tomma rader och tomma sektioner på skärm och i PDF.</summary>
    public bool DoljTommaRaderOchSektioner { get; set; } = true;
}
