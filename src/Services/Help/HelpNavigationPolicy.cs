/*
 * Decides which URIs the help WebView may open and builds URIs for the help document. IsAllowed
 * permits about: pages, https to the help assets host, https to the fonts host for font files
 * only, and file: URIs that resolve inside the assets root. Everything else, including null, is
 * refused. BuildDocumentUri builds a file URI and BuildHelpHostDocumentUri builds one on the help
 * assets host; both strip a leading '#' from the anchor.
 */
using System;
using System.IO;

namespace Valravan.Welvoria.Services.Help;

/// <summary>Tillåtna WebView-navigeringar i hjälpfönstret.</summary>
public static class HelpNavigationPolicy
{
    public const string HelpAssetsHost = "valravan.help";
    public const string WindowsFontsHost = "valravan.fonts";

    public static bool IsAllowed(Uri? target, string assetsRoot)
    {
        if (target == null)
            return false;

        if (string.Equals(target.Scheme, "about", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.Equals(target.Scheme, "https", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(target.Host, HelpAssetsHost, StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(target.Host, WindowsFontsHost, StringComparison.OrdinalIgnoreCase))
            {
                // The extension is taken from the path alone, so a query string does not affect
                // it. Only .ttf, .otf and .ttc are accepted, in any case.
                var ext = Path.GetExtension(target.AbsolutePath);
                return ext.Equals(".ttf", StringComparison.OrdinalIgnoreCase)
                       || ext.Equals(".otf", StringComparison.OrdinalIgnoreCase)
                       || ext.Equals(".ttc", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        if (!string.Equals(target.Scheme, "file", StringComparison.OrdinalIgnoreCase))
            return false;

        // Without an assets root, every file: URI is refused.
        if (string.IsNullOrWhiteSpace(assetsRoot))
            return false;

        try
        {
            var rootFull = Path.GetFullPath(assetsRoot);
            // The local path is unescaped and then normalised by GetFullPath, so ".." segments are
            // resolved before the prefix check.
            var targetFull = Path.GetFullPath(Uri.UnescapeDataString(target.LocalPath));

            // Adding a separator to the root stops a sibling folder with the same prefix from
            // passing, such as root C:\help with target C:\help2\x. The root itself is allowed by
            // the equality test, and both comparisons ignore case.
            var rootWithSep = rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                              + Path.DirectorySeparatorChar;

            return targetFull.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(targetFull, rootFull, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception while resolving the paths, such as from invalid path characters,
            // counts as a refused navigation.
            return false;
        }
    }

    /// <summary>Bygger file-URI med valfritt fragment (#anchor).</summary>
    public static Uri BuildDocumentUri(string htmlPath, string? anchor)
    {
        // GetFullPath makes a relative path absolute against the current directory, so the Uri
        // constructor receives an absolute path.
        var baseUri = new Uri(Path.GetFullPath(htmlPath));
        if (string.IsNullOrWhiteSpace(anchor))
            return baseUri;

        // The fragment is stored without its '#', so "#start" and "start" give the same URI.
        var builder = new UriBuilder(baseUri)
        {
            Fragment = anchor.TrimStart('#')
        };

        return builder.Uri;
    }

    /// <summary>
    /// Skapar en <c>https://valravan.help/...</c>-URL med filnamn, t.ex.
    /// <c>https://valravan.help/lathund.html#anchor</c> för <paramref name="htmlFileName"/>.
    /// </summary>
    /// <param name="htmlFileName">Filnamn, t.ex. <c>lathund.html</c>.</param>
    public static Uri BuildHelpHostDocumentUri(string htmlFileName, string? anchor)
    {
        // Path.GetFileName drops any directory part the platform recognises; a backslash that
        // remains becomes '/' in the URI path.
        var name = Path.GetFileName(htmlFileName);
        // A blank file name, such as from a path ending in a separator, throws ArgumentException.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("HTML file name required.", nameof(htmlFileName));

        var builder = new UriBuilder
        {
            Scheme = "https",
            Host = HelpAssetsHost,
            Path = "/" + name.Replace('\\', '/')
        };

        if (!string.IsNullOrWhiteSpace(anchor))
            builder.Fragment = anchor.TrimStart('#');

        return builder.Uri;
    }
}
