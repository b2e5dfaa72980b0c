namespace Valravan.Welvoria.Services;

/// <summary>Molntjänstens sdk-leverantör, eller <see cref="Unknown"/> när ingen synk detekterats.</summary>
public enum SyncProviderKind
{
    /// <summary>Sökvägen ligger utanför alla kända synkrot.</summary>
    Unknown,

    /// <summary>Windows Cloud Files API — Files On-Demand-placeholder under en synkrot som Windows identifierar.</summary>
    WindowsCloudFiles,

    /// <summary>OneDrive personlig — typiskt <c>C:\Users\&lt;namn&gt;\OneDrive</c>.</summary>
    OneDrivePersonal,

    /// <summary>OneDrive for Business / OneDrive for work-or-school — typiskt <c>C:\Users\&lt;namn&gt;\OneDrive - &lt;företag&gt;</c>.</summary>
    OneDriveBusiness,

    /// <summary>SharePoint-meddatorabonnerad bibliotek (Microsoft SharePoint Sync).</summary>
    SharePoint,
}

/// <summary>Synkrot som en sökväg ligger under: leverantör, visningsnamn, rotmapp och hur den hittades.</summary>
public sealed record SyncProviderInfo(SyncProviderKind Kind, string DisplayLabel, string RootPath, string Source);
