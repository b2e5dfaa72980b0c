/*
 * Maps UI keys to sections of the illustrated handbook. The constructor indexes each entry under
 * every normalized key it lists. Resolve tries the caller's candidate keys in priority order:
 * first an exact key, then title containment, then token-overlap scoring. If none of that matches,
 * it falls back to an anchor. The override and JSON classes are plain settable shapes for YAML and
 * JSON serialization.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Valravan.Welvoria.Services.Help;

/// <summary>Ett blockerbart avsnitt i bildhandboken.</summary>
public sealed record HelpClickMapEntry(
    string Anchor,
    string Title,
    string Highlight,
    IReadOnlyList<string> UiKeys,
    string? OutlineAnchor = null);

/// <summary>Överstyr highlight för ett ui_key (YAML).</summary>
public sealed class HelpClickMapOverride
{
    public string UiKey { get; set; } = "";
    public string Anchor { get; set; } = "";
    public string? Highlight { get; set; }
}

/// <summary>Maskinläsbar karta handbok ↔ ui_key.</summary>
public sealed class HelpClickMap
{
    /// <summary>
    /// Case-insensitive index from normalized UI key to entry. One entry can appear under several
    /// keys.
    /// </summary>
    private readonly Dictionary<string, HelpClickMapEntry> _byKey;

    public HelpClickMap(IReadOnlyList<HelpClickMapEntry> entries)
    {
        // A null list is treated as an empty one, so Entries is never null.
        Entries = entries ?? Array.Empty<HelpClickMapEntry>();
        _byKey = new Dictionary<string, HelpClickMapEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in Entries)
        {
            foreach (var raw in e.UiKeys)
            {
                var key = HelpClickMapBuilder.NormalizeKey(raw);
                // Keys that normalize to empty are skipped. When two entries share a key, TryAdd
                // keeps the one that comes first in Entries.
                if (key.Length > 0)
                    _byKey.TryAdd(key, e);
            }
        }
    }

    public IReadOnlyList<HelpClickMapEntry> Entries { get; }

    public HelpClickMapEntry? Resolve(IEnumerable<string> candidates, string? fallbackAnchor = null)
    {
        // Candidates are normalized and deduplicated case-insensitively. The first occurrence is
        // kept, so the caller's order decides priority.
        var ordered = new List<string>();
        foreach (var raw in candidates)
        {
            var k = HelpClickMapBuilder.NormalizeKey(raw);
            if (k.Length > 0 && !ordered.Contains(k, StringComparer.OrdinalIgnoreCase))
                ordered.Add(k);
        }

        foreach (var key in ordered)
        {
            var hit = ResolveOne(key);
            if (hit is not null)
                return hit;
        }

        // The anchor fallback is used only when no candidate matched. It compares the raw Anchor
        // text, not a normalized form.
        if (!string.IsNullOrWhiteSpace(fallbackAnchor))
        {
            var byAnchor = Entries.FirstOrDefault(e =>
                string.Equals(e.Anchor, fallbackAnchor, StringComparison.OrdinalIgnoreCase));
            if (byAnchor is not null)
                return byAnchor;
        }

        return null;
    }

    private HelpClickMapEntry? ResolveOne(string key)
    {
        if (_byKey.TryGetValue(key, out var exact))
            return exact;

        // Snabb titelmatch (t.ex. breadcrumb Vinstens ursprung exakt som rubriken).
        if (key.Length >= 4)
        {
            // Both the key and the title must be at least four characters, so short fragments do
            // not match many titles. Matching works in either direction, and the first entry in
            // list order wins.
            foreach (var e in Entries)
            {
                var titleNorm = HelpClickMapBuilder.NormalizeKey(e.Title);
                if (titleNorm.Length >= 4
                    && (titleNorm.Contains(key, StringComparison.OrdinalIgnoreCase)
                        || key.Contains(titleNorm, StringComparison.OrdinalIgnoreCase)))
                    return e;
            }
        }

        var keyTokens = HelpClickMapBuilder.Tokens(key);
        if (keyTokens.Count == 0)
            return null;

        // Each entry is scored on its normalized title plus highlight. Only a strictly higher
        // score replaces best, so on ties the earlier entry stays.
        HelpClickMapEntry? best = null;
        var bestScore = 0.0;
        foreach (var e in Entries)
        {
            var blob = HelpClickMapBuilder.NormalizeKey(e.Title + " " + e.Highlight);
            var score = HelpClickMapBuilder.TokenOverlap(keyTokens, blob);
            if (score > bestScore)
            {
                bestScore = score;
                best = e;
            }
        }

        // A best score below 0.45 counts as no match. If every score is 0, best stays null anyway.
        return bestScore >= 0.45 ? best : null;
    }
}

/// <summary>Overrides-fil för click-map (YAML). Frivillig.</summary>
public sealed class HelpClickMapOverridesFile
{
    public List<HelpClickMapOverride> Entries { get; set; } = new();
}

/// <summary>Snapshot av click-map för WebView (JSON i bildhandboken).</summary>
public sealed class HelpClickMapJsonFile
{
    public int Version { get; set; } = 1;
    public List<HelpClickMapJsonEntry> Entries { get; set; } = new();
}

/// <summary>Ett block i click-map-snapshoten (JSON-fält).</summary>
public sealed class HelpClickMapJsonEntry
{
    public string Anchor { get; set; } = "";
    public string Title { get; set; } = "";
    public string Highlight { get; set; } = "";
    public List<string> UiKeys { get; set; } = new();
    public string? OutlineAnchor { get; set; }
}
