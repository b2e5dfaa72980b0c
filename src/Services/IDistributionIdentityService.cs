namespace Valravan.Welvoria.Services;

/// <summary>
/// Reads optional distribution metadata (<c>Prognos_Distribution.json</c> next to the native EXE).
/// Primary consumer: <c>PlanningShellWindow</c> title bar (<c>Valravan [Customer]: …</c>) and related UI.
/// For simpler "go direkt till X" help copy in WPF, inject this service and use <c>CustomerDisplayName</c> / <see cref="IsCustomerBranded"/> instead of swapping assemblies.
/// </summary>
public interface IDistributionIdentityService
{
    /// <summary>
    /// Display name for shell and menus when configured; empty when not customer-branded.
    /// </summary>
    string CustomerDisplayName { get; }

    /// <summary>
    /// Informational version from the Git tag (e.g. "v26.2.5.0") or "DEV" in development. Prefixed with "v" when derived from a tag.
    /// </summary>
    string VersionString { get; }

    /// <summary>
    /// True when this process runs a distribution-stamped release (not the standard build).
    /// </summary>
    bool IsDistributionBuild { get; }

    /// <summary>
    /// True when distribution config supplied a non-empty name and it is shown in the shell.
    /// </summary>
    bool HasDistributionConfig { get; }

    /// <summary>
    /// True when there is customer metadata (e.g. shell subtitle). Use for conditional, non-type-swap branding; does not expose key names.
    /// </summary>
    bool IsCustomerBranded { get; }
}
