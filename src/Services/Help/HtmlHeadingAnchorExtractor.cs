/*
 * Collects the id values of h1 tags in the help HTML, used to validate topic anchors. It keeps
 * document order and drops exact duplicates. The id must be quoted with matching quotes and
 * written as id= with no space around '='. Blank ids are skipped, and blank input gives an empty
 * list.
 */
using System.Text.RegularExpressions;

namespace Valravan.Welvoria.Services.Help;

internal static class HtmlHeadingAnchorExtractor
{
    private static readonly Regex H1IdRegex = new(
        pattern: "<h1[^>]*\\bid=(['\"])(?<id>[^'\"]+)\\1[^>]*>",
        options: RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    public static IReadOnlyList<string> ExtractH1Ids(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return Array.Empty<string>();
        }

        var matches = H1IdRegex.Matches(html);

        if (matches.Count == 0)
        {
            return Array.Empty<string>();
        }

        var found = new List<string>(matches.Count);

        for (var i = 0; i < matches.Count; i++)
        {
            var id = matches[i].Groups["id"].Value;
            if (!string.IsNullOrWhiteSpace(id))
            {
                found.Add(id);
            }
        }

        return found.Distinct(StringComparer.Ordinal).ToList();
    }
}
