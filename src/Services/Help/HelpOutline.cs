/*
 * Scans help HTML for h1–h3 headings with regexes and returns them in document order, each with an
 * id and the flattened text that follows it. The id comes from the heading's id attribute or from
 * a slug of its title, and a numeric suffix makes it unique. BuildTree nests that flat list into
 * HelpOutlineNodeModel nodes by heading level and sets each node's Parent. ApplySearchFilter then
 * sets IsVisible and IsExpanded across that tree for a query. Extract has to run before BuildTree,
 * and filtering, ancestor walks and breadcrumbs all rely on the links BuildTree creates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Valravan.Welvoria.Services.Help;

/// <summary>Single heading extracted from trusted help HTML (order preserved).</summary>
public sealed record HelpOutlineHeading(int Level, string Id, string Title, string BodyText = "");

/// <summary>Deterministic h1–h3 scan: document order, no XML/HTML parser.</summary>
public static class HtmlHeadingOutlineExtractor
{
    /// <summary>
    /// The lazy inner group together with the \k&lt;level&gt; backreference means an &lt;h2&gt;
    /// closes only at a matching &lt;/h2&gt;. Singleline lets a heading span line breaks.
    /// </summary>
    private static readonly Regex HeadingRegex = new(
        "<h(?<level>[123])\\b(?<attrs>[^>]*)>(?<inner>.*?)</h\\k<level>\\s*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// The quotes around the id value must match, through the \1 backreference. An unquoted id does
    /// not match, so the title slug is used instead.
    /// </summary>
    private static readonly Regex IdAttrRegex = new(
        "\\bid\\s*=\\s*(['\"])(?<id>[^'\"]+)\\1",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex TagStripRegex = new(@"<[^>]+>", RegexOptions.Compiled);

    public static IReadOnlyList<HelpOutlineHeading> Extract(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return [];

        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        var matches = new List<(Match Match, int Level, string Id, string Title)>();

        foreach (Match m in HeadingRegex.Matches(html))
        {
            if (!int.TryParse(m.Groups["level"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var level))
                continue;

            var inner = m.Groups["inner"].Value;
            var title = NormalizeTitle(inner);
            // Headings that are empty once tags are removed (an icon-only heading, for example)
            // are skipped. Their text ends up in the previous kept heading's body.
            if (string.IsNullOrWhiteSpace(title))
                continue;

            var attrs = m.Groups["attrs"].Value;
            var idMatch = IdAttrRegex.Match(attrs);
            string id;
            if (idMatch.Success)
            {
                id = idMatch.Groups["id"].Value.Trim();
            }
            else if (attrs.Contains("title", StringComparison.OrdinalIgnoreCase)
                && attrs.Contains("class", StringComparison.OrdinalIgnoreCase))
            {
                // Site chrome in some help HTML uses h1.title.
                continue;
            }
            else
            {
                id = Slugify(title);
            }

            // Slugify never returns blank for a non-blank title, so this mainly catches id=" ",
            // which trims to empty.
            if (string.IsNullOrWhiteSpace(id))
                continue;

            // Repeats get numbered in order: "intro", then "intro-2", then "intro-3". A later
            // literal id "intro-2" would become "intro-2-2".
            id = DeduplicateId(id, usedIds);
            matches.Add((m, level, id, title));
        }

        var headings = new List<HelpOutlineHeading>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            var (m, level, id, title) = matches[i];
            // The body runs from the end of this heading's closing tag to the start of the next
            // kept heading, or to the end of the document. For example, a match at index 100 with
            // length 20 and the next match at 300 gives html[120..300]. Skipped chrome headings
            // inside that range become part of the body.
            var bodyStart = m.Index + m.Length;
            var bodyEnd = i + 1 < matches.Count ? matches[i + 1].Match.Index : html.Length;
            var bodyHtml = bodyEnd > bodyStart ? html[bodyStart..bodyEnd] : "";
            var bodyText = NormalizeTitle(bodyHtml);
            headings.Add(new HelpOutlineHeading(level, id, title, bodyText));
        }

        return headings;
    }

    /// <summary>Nest a flat document-order list using HTML heading levels.</summary>
    public static IReadOnlyList<HelpOutlineNodeModel> BuildTree(IReadOnlyList<HelpOutlineHeading> headings)
    {
        var roots = new List<HelpOutlineNodeModel>();
        var stack = new List<HelpOutlineNodeModel>();

        foreach (var heading in headings)
        {
            var node = new HelpOutlineNodeModel(heading.Level, heading.Id, heading.Title, heading.BodyText);

            // Nodes at the same or a deeper level are popped, so the top of the stack is the
            // nearest shallower heading. For h1 A, h3 B, h2 C: B goes under A, then B is popped
            // and C also goes under A.
            while (stack.Count > 0 && stack[^1].Level >= heading.Level)
                stack.RemoveAt(stack.Count - 1);

            // A heading with no shallower heading before it, such as an opening h2, becomes a
            // root.
            if (stack.Count == 0)
            {
                roots.Add(node);
            }
            else
            {
                var parent = stack[^1];
                node.Parent = parent;
                parent.Children.Add(node);
            }

            stack.Add(node);
        }

        return roots;
    }

    /// <summary>Case-insensitive filter; ancestors of matching nodes expand.</summary>
    public static void ApplySearchFilter(IEnumerable<HelpOutlineNodeModel> roots, string? searchText)
    {
        // A null or whitespace query sets hasQuery to false, which makes every node visible and
        // leaves expansion untouched.
        var query = searchText?.Trim() ?? "";
        var hasQuery = query.Length > 0;

        foreach (var root in roots)
            ApplyFilterRecursive(root, query, hasQuery);
    }

    private static bool ApplyFilterRecursive(HelpOutlineNodeModel node, string query, bool hasQuery)
    {
        var matchesSelf = !hasQuery
            || node.Title.Contains(query, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrEmpty(node.BodyText) && node.BodyText.Contains(query, StringComparison.OrdinalIgnoreCase));

        var anyChildVisible = false;
        // The loop never short-circuits, so every descendant's IsVisible is updated even after one
        // visible child has been found.
        foreach (var child in node.Children)
        {
            if (ApplyFilterRecursive(child, query, hasQuery))
                anyChildVisible = true;
        }

        var isVisible = matchesSelf || anyChildVisible;
        node.IsVisible = isVisible;

        // Expansion is only ever forced open here. Clearing the query later leaves these nodes
        // expanded.
        if (hasQuery && anyChildVisible)
            node.IsExpanded = true;

        return isVisible;
    }

    public static string NormalizeTitle(string innerHtml)
    {
        if (string.IsNullOrWhiteSpace(innerHtml))
            return "";

        var text = TagStripRegex.Replace(innerHtml, "");
        text = WebUtility.HtmlDecode(text);
        // A null separator splits on any whitespace, so runs of whitespace collapse to single
        // spaces and the ends are trimmed. Decoding comes after tag stripping, so "&lt;b&gt;"
        // survives as the literal text "<b>".
        return string.Join(' ', text.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
    }

    public static string Slugify(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return "";

        // FormD splits accented letters into a base letter plus non-spacing marks, which the loop
        // then drops. For example, "Café Ünits" becomes "cafe-units".
        var normalized = title.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;

            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                continue;
            }

            // Space, hyphen, dot and underscore become one hyphen, never a leading or doubled one.
            // Other punctuation is dropped without a hyphen, so "What's new?" becomes "whats-new".
            if (c is ' ' or '-' or '.' or '_' && sb.Length > 0 && sb[^1] != '-')
                sb.Append('-');
        }

        var slug = sb.ToString().Trim('-');
        // A title with no letters or digits, such as "???", gets the id "section".
        return string.IsNullOrWhiteSpace(slug) ? "section" : slug;
    }

    private static string DeduplicateId(string id, HashSet<string> usedIds)
    {
        if (usedIds.Add(id))
            return id;

        // The loop ends because the set is finite and each n yields a new candidate.
        for (var n = 2; ; n++)
        {
            var candidate = $"{id}-{n.ToString(CultureInfo.InvariantCulture)}";
            if (usedIds.Add(candidate))
                return candidate;
        }
    }
}

/// <summary>Observable tree node for <c>TreeView</c> with ItemsSource binding.</summary>
public sealed class HelpOutlineNodeModel : INotifyPropertyChanged
{
    private bool _isSelected;
    /// <summary>
    /// New nodes start expanded and visible, so an unfiltered tree shows everything.
    /// </summary>
    private bool _isExpanded = true;
    private bool _isVisible = true;

    public List<HelpOutlineNodeModel> Children { get; } = [];

    public HelpOutlineNodeModel(int level, string id, string title, string bodyText = "")
    {
        Level = level;
        Id = id;
        Title = title;
        BodyText = bodyText ?? "";
    }

    public int Level { get; }
    public string Id { get; }
    public string Title { get; }

    /// <summary>Flattened page text under this heading.</summary>
    public string BodyText { get; }
    /// <summary>
    /// Null for roots. BuildTree sets it, and AncestorsAndSelf and BreadcrumbPath depend on it.
    /// </summary>
    public HelpOutlineNodeModel? Parent { get; set; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // This guard means PropertyChanged fires only when the value really changes, and the
            // same holds for IsSelected and IsVisible.
            if (_isExpanded == value)
                return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
                return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value)
                return;
            _isVisible = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
        }
    }

    /// <summary>Root-to-self chain for expanding/selecting a deep-linked node.</summary>
    public IEnumerable<HelpOutlineNodeModel> AncestorsAndSelf()
    {
        // Nodes are pushed while walking up from this node, and the stack enumerates the last
        // pushed node first, so the result runs root to self. For A > B > C, calling it on C
        // yields A, B, C.
        var stack = new Stack<HelpOutlineNodeModel>();
        for (var n = this; n is not null; n = n.Parent)
            stack.Push(n);
        return stack;
    }

    public void SetIsExpandedRecursive(bool expanded)
    {
        // This covers the whole subtree. Each node raises PropertyChanged only if its flag
        // actually flips.
        IsExpanded = expanded;
        foreach (var child in Children)
            child.SetIsExpandedRecursive(expanded);
    }

    /// <summary>
    /// For example, Setup &gt; Install &gt; Windows gives "Setup › Install › Windows".
    /// </summary>
    public string BreadcrumbPath(string separator = " › ") =>
        string.Join(separator, AncestorsAndSelf().Select(n => n.Title));

    public event PropertyChangedEventHandler? PropertyChanged;
}
