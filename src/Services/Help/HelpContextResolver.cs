/*
 * Finds a help topic by context id, taking the first topic in manifest order that lists the id,
 * compared ignoring case. ResolveTopicForContextOrFallback tries the requested context, then
 * "Help.General", then the first topic. It gives null only for a null manifest or one with no
 * topics; a blank contextId simply falls through to the fallbacks.
 */
using System;
using System.Linq;

namespace Valravan.Welvoria.Services.Help;

/// <summary>
/// Minimal helper for resolving a manifest topic by contextId and falling back to Help.General.
/// </summary>
public static class HelpContextResolver
{
    public static HelpTopic? FindTopicByContext(HelpManifest manifest, string contextId)
    {
        if (manifest is null) return null;
        if (string.IsNullOrWhiteSpace(contextId)) return null;

        return manifest.Topics.FirstOrDefault(t =>
            t.Contexts.Any(c => string.Equals(c, contextId, StringComparison.OrdinalIgnoreCase)));
    }

    public static HelpTopic? ResolveTopicForContextOrFallback(HelpManifest manifest, string contextId)
    {
        if (manifest is null) return null;

        return FindTopicByContext(manifest, contextId)
               ?? FindTopicByContext(manifest, "Help.General")
               ?? manifest.Topics.FirstOrDefault();
    }
}
