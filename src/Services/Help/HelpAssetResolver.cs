/*
 * Turns the handbook file names from a loaded manifest into full paths under one assets root, and
 * returns them together as a HelpResolvedAssets record.
 */
using System.IO;
using Valravan.Welvoria.Services.Help;

namespace Valravan.Welvoria.Services.Help;

/// <summary>
/// Resolves handbook assets from manifest relative paths.
/// </summary>
public sealed class HelpAssetResolver
{
    public HelpAssetResolver(string? assetsRoot)
    {
        AssetsRoot = assetsRoot;
    }

    public string? AssetsRoot { get; }

    public HelpResolvedAssets Resolve(HelpManifest manifest)
    {
        var htmlPath = Path.Combine(AssetsRoot!, manifest.Handbook.HtmlFile);
        var themePath = Path.Combine(AssetsRoot!, manifest.Handbook.ThemeCssFile);
        // A blank or whitespace PdfFile falls back to lathund.pdf. The HTML and theme names are
        // combined exactly as given.
        var pdfFile = string.IsNullOrWhiteSpace(manifest.Handbook.PdfFile) ? "lathund.pdf" : manifest.Handbook.PdfFile;
        var pdfPath = Path.Combine(AssetsRoot!, pdfFile);
        return new HelpResolvedAssets(htmlPath, themePath, pdfPath);
    }
}

public sealed record HelpResolvedAssets(string HtmlPath, string ThemeCssPath, string PdfPath);
