/*
 * Loads and validates a help manifest, logs each error and warning, and on success builds an
 * immutable catalog. The catalog holds the manifest, asset paths resolved relative to the
 * manifest's own folder, and a click map built from the handbook HTML plus an optional overrides
 * file. Topic lookups then search the manifest's topic list or hand off to HelpContextResolver.
 */
using System.IO;
using Valravan.Welvoria.UI.Diagnostics;

namespace Valravan.Welvoria.Services.Help;

/// <summary>
/// Loaded help manifest with resolved asset paths.
/// </summary>
public sealed class HelpCatalog
{
    public const string DefaultRelativeManifestPath = @"Assets\Help\help-manifest.v1.yaml";

    private HelpCatalog(
        HelpManifest manifest,
        string assetsRoot,
        string htmlPath,
        string themeCssPath,
        string pdfPath,
        HelpManifestLoadResult loadResult,
        HelpClickMap clickMap)
    {
        Manifest = manifest;
        AssetsRoot = assetsRoot;
        HtmlPath = htmlPath;
        ThemeCssPath = themeCssPath;
        PdfPath = pdfPath;
        LoadResult = loadResult;
        ClickMap = clickMap;
    }

    public HelpManifest Manifest { get; }
    public string AssetsRoot { get; }
    public string HtmlPath { get; }
    public string ThemeCssPath { get; }
    public string PdfPath { get; }
    public HelpManifestLoadResult LoadResult { get; }

    /// <summary>Märkbara block per bildhandboken (ui_key → anchor, highlight).</summary>
    public HelpClickMap ClickMap { get; }

    /// <summary>
    /// Built from AppContext.BaseDirectory, so the default manifest is looked for at
    /// &lt;base&gt;\Assets\Help\help-manifest.v1.yaml.
    /// </summary>
    public static string DefaultManifestPath
        => Path.Combine(AppContext.BaseDirectory, DefaultRelativeManifestPath);

    public static HelpCatalog? TryLoadDefault(HelpManifestService? service = null)
        => TryLoad(DefaultManifestPath, service);

    public static HelpCatalog? TryLoad(string manifestPath, HelpManifestService? service = null)
    {
        service ??= new HelpManifestService();
        var loadResult = service.LoadAndValidate(manifestPath);
        foreach (var err in loadResult.Errors)
            DebugAgentLog.Write("H7", "HelpCatalog.TryLoad", "help_manifest_error", new { err, manifestPath });
        foreach (var warn in loadResult.Warnings)
            DebugAgentLog.Write("H7", "HelpCatalog.TryLoad", "help_manifest_warning", new { warn, manifestPath });
        // The messages have already been written to the log above. Callers only get null, with no
        // reason attached.
        if (loadResult.Manifest is null || !loadResult.IsOk)
            return null;

        // Assets resolve against the manifest's directory. The application base directory is used
        // only when GetDirectoryName yields null.
        var root = Path.GetDirectoryName(manifestPath) ?? AppContext.BaseDirectory;
        var resolver = new HelpAssetResolver(root);
        var assets = resolver.Resolve(loadResult.Manifest);
        // A missing HTML file yields an empty string. Loading continues, and the click map is
        // built from no handbook text.
        var html = File.Exists(assets.HtmlPath) ? File.ReadAllText(assets.HtmlPath) : "";

        // The overrides file is looked for beside the manifest under this fixed name.
        var overridePath = Path.Combine(root, "help-click-map.overrides.yaml");
        var overrides = HelpClickMapBuilder.LoadOverrides(overridePath);
        var clickMap = HelpClickMapBuilder.FromHtml(html, overrides);

        return new HelpCatalog(
            loadResult.Manifest,
            root,
            assets.HtmlPath,
            assets.ThemeCssPath,
            assets.PdfPath,
            loadResult,
            clickMap);
    }

    public HelpTopic? FindTopicById(string topicId)
    {
        // Blank ids never match. Comparison is ordinal and case-insensitive, and if ids repeat the
        // first topic in manifest order wins.
        if (string.IsNullOrWhiteSpace(topicId))
            return null;

        return Manifest.Topics.FirstOrDefault(t =>
            string.Equals(t.Id, topicId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Falls back to the first topic in manifest order when the id is blank or unknown. It returns
    /// null only when the manifest has no topics.
    /// </summary>
    public HelpTopic? ResolveTopicOrFallback(string topicId)
    {
        return FindTopicById(topicId) ?? Manifest.Topics.FirstOrDefault();
    }

    public HelpTopic? FindTopicByContext(string contextId)
    {
        return HelpContextResolver.FindTopicByContext(Manifest, contextId);
    }

    public HelpTopic? ResolveTopicForContextOrFallback(string contextId)
    {
        return HelpContextResolver.ResolveTopicForContextOrFallback(Manifest, contextId);
    }
}
