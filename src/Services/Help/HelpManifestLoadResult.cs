/*
 * Holds the outcome of loading a manifest. Errors and warnings are copied into read-only
 * collections, so later changes to the caller's lists do not show here. IsOk only means there are
 * no errors: Manifest can be non-null even when IsOk is false.
 */
using System.Collections.ObjectModel;

namespace Valravan.Welvoria.Services.Help;

public sealed class HelpManifestLoadResult
{
    public HelpManifestLoadResult(
        HelpManifest? manifest,
        IReadOnlyList<string> errors,
        IReadOnlyList<string> warnings)
    {
        Manifest = manifest;
        Errors = new ReadOnlyCollection<string>(errors.ToList());
        Warnings = new ReadOnlyCollection<string>(warnings.ToList());
    }

    public HelpManifest? Manifest { get; }
    public IReadOnlyList<string> Errors { get; }
    public IReadOnlyList<string> Warnings { get; }

    public bool IsOk => Errors.Count == 0;
}
