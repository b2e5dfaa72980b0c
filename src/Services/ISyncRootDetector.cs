namespace Valravan.Welvoria.Services;

/// <summary>
/// Detekterar om en fil- eller mappväg ligger under en molnsynk-rot (Windows Cloud Files API,
/// OneDrive-personligt, OneDrive-jobb, eller SharePoint-meddatorabonnerad synkrot).
/// </summary>
public interface ISyncRootDetector
{
    /// <summary>
    /// Slår upp sökvägen och returnerar sync-info. Returnerar
    /// <c>null</c> för sökvägar utan synksistem, tomt
    /// inmatningsvärde, eller om sökningen inte är möjlig.
    /// </summary>
    SyncProviderInfo? Detect(string absolutePath);
}
