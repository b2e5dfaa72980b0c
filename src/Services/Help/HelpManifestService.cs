/*
 * Loads the help manifest YAML and checks it against the files it names. LoadAndValidate returns
 * an error with no manifest for a blank path, a missing file, a parse failure or a null result. It
 * returns an error together with the manifest when the help HTML cannot be read or has no h1 ids.
 * Otherwise, topic anchors not found among the h1 ids are rewritten in place to the first h1 id,
 * each with a warning. A missing theme CSS or PDF only adds warnings. Asset paths are resolved by
 * HelpAssetResolver relative to the manifest's directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using Valravan.Welvoria.UI.Diagnostics;

namespace Valravan.Welvoria.Services.Help;

public sealed class HelpManifestService
{
    /// <summary>
    /// Built once per service with camelCase keys; unknown YAML keys are ignored, so extra fields
    /// do not fail the load.
    /// </summary>
    private readonly IDeserializer _deserializer;

    public HelpManifestService()
    {
        _deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();
    }

    public HelpManifestLoadResult LoadAndValidate(string manifestFilePath)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(manifestFilePath))
            return new HelpManifestLoadResult(null, errors: new[] { "Manifest path was empty." }, warnings: Array.Empty<string>());

        if (!File.Exists(manifestFilePath))
        {
            return new HelpManifestLoadResult(
                null,
                errors: new[] { $"Help manifest file not found: '{manifestFilePath}'." },
                warnings: Array.Empty<string>());
        }

        HelpManifest? manifest;
        // Any read or parse exception becomes a single error message plus a debug log entry, and
        // no manifest is returned.
        try
        {
            var yaml = File.ReadAllText(manifestFilePath, Encoding.UTF8);
            manifest = _deserializer.Deserialize<HelpManifest>(yaml);
        }
        catch (Exception ex)
        {
            errors.Add($"Failed to parse help manifest YAML '{manifestFilePath}': {ex.Message}");
            DebugAgentLog.Write("H7", "HelpManifestService.LoadAndValidate", "manifest_parse_failed", new
            {
                manifestFilePath,
                ex
            });
            return new HelpManifestLoadResult(null, errors, warnings);
        }

        // A document that deserialises to null is reported as an error, not treated as an empty
        // manifest.
        if (manifest is null)
        {
            errors.Add($"Help manifest YAML deserialized to null: '{manifestFilePath}'.");
            return new HelpManifestLoadResult(null, errors, warnings);
        }

        // Validate referenced assets
        var baseDir = Path.GetDirectoryName(manifestFilePath) ?? AppContext.BaseDirectory;
        // Asset paths resolve against the manifest's directory; AppContext.BaseDirectory is used
        // only when GetDirectoryName returns null.
        var assetResolver = new HelpAssetResolver(baseDir);
        var assets = assetResolver.Resolve(manifest);

        // LoadTextOrNull returns null both for a missing file and for an unreadable one, so either
        // case is reported as "not found".
        var html = LoadTextOrNull(assets.HtmlPath);
        if (html is null)
        {
            errors.Add($"Help HTML asset not found: '{assets.HtmlPath}'.");
            DebugAgentLog.Write("H7", "HelpManifestService.LoadAndValidate", "html_asset_missing", new
            {
                htmlPath = assets.HtmlPath
            });

            return new HelpManifestLoadResult(manifest, errors, warnings);
        }

        var h1Anchors = HtmlHeadingAnchorExtractor.ExtractH1Ids(html);
        if (h1Anchors.Count == 0)
        {
            errors.Add($"No H1 anchors (id=\"...\") found in help HTML: '{assets.HtmlPath}'.");
            DebugAgentLog.Write("H7", "HelpManifestService.LoadAndValidate", "html_no_h1_anchors", new
            {
                htmlPath = assets.HtmlPath
            });
            return new HelpManifestLoadResult(manifest, errors, warnings);
        }

        // The first h1 id in document order becomes the fallback anchor for topics with a blank or
        // unknown anchor.
        var fallbackAnchor = h1Anchors.First();

        foreach (var topic in manifest.Topics)
        {
            if (string.IsNullOrWhiteSpace(topic.Anchor))
            {
                warnings.Add($"Topic '{topic.Id}' has empty anchor. Falling back to '{fallbackAnchor}'.");
                // Topics are changed in place, so the returned manifest already carries the
                // corrected anchors.
                topic.Anchor = fallbackAnchor;
                continue;
            }

            // The match is ordinal and case-sensitive, so an anchor that differs from an h1 id
            // only in case is also replaced.
            if (!h1Anchors.Contains(topic.Anchor))
            {
                warnings.Add($"Topic '{topic.Id}' anchor '{topic.Anchor}' not found in HTML H1 ids. Falling back to '{fallbackAnchor}'.");
                topic.Anchor = fallbackAnchor;
            }
        }

        if (string.IsNullOrWhiteSpace(manifest.Handbook.ThemeCssFile))
        {
            warnings.Add("Manifest handbook.themeCssFile was empty; WebView theme may fall back to default.");
        }

        // File existence is checked only when a CSS name is set; a blank name produces just the
        // earlier warning. The PDF is always checked.
        if (!File.Exists(assets.ThemeCssPath) && !string.IsNullOrWhiteSpace(manifest.Handbook.ThemeCssFile))
        {
            warnings.Add($"Theme CSS not found: '{assets.ThemeCssPath}'. (Help window will still render HTML.)");
        }

        if (!File.Exists(assets.PdfPath))
        {
            warnings.Add($"Help PDF not found: '{assets.PdfPath}'. (Spara-lathund-knappen kommer inte fungera.)");
        }

        return new HelpManifestLoadResult(manifest, errors, warnings);
    }

    /// <summary>
    /// Swallows I/O exceptions as well as reporting a missing file, so callers cannot tell the two
    /// cases apart.
    /// </summary>
    private static string? LoadTextOrNull(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            return File.ReadAllText(path, Encoding.UTF8);
        }
        catch
        {
            return null;
        }
    }
}
