/*
 * Builds a map from UI click keys to help anchors. FromHtml walks the heading outline of the help
 * HTML and turns each heading into an entry with a short highlight and a list of aliases. It then
 * appends one entry per table row whose id starts with "tabell-", and applies any overrides last.
 * ToJson and TryLoadGeneratedJson write and read that map using the same camelCase options.
 * NormalizeKey, Fold, Tokens and TokenOverlap are public matching helpers, and AddKey uses
 * NormalizeKey so aliases that differ only in case, underscores, ellipses or spacing are stored
 * once.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Valravan.Welvoria.Services.Help;

/// <summary>Bygger JSON-kartan ur hjälpens rubriker + valfria overrides.</summary>
public static class HelpClickMapBuilder
{
    public const string OverridesFileName = "help-click-map.overrides.yaml";
    public const string GeneratedMapFileName = "help-click-map.v1.json";
    public const string FallbackAnchor = "appens-struktur";

    public static HelpClickMap FromHtml(string html, IReadOnlyList<HelpClickMapOverride>? overrides = null)
    {
        var outline = HtmlHeadingOutlineExtractor.Extract(html ?? "");
        var entries = new List<HelpClickMapEntry>();

        foreach (var h in outline)
        {
            // A heading is left out of the map when its id, either raw or with å/ä/ö folded, is in
            // SkipAnchors (compared ignoring case).
            if (SkipAnchors.Contains(h.Id)
                || SkipAnchors.Contains(Fold(h.Id)))
                continue;

            var (cleanBody, bodyUi) = StripUiMarkers(h.BodyText);
            // keys is the body's marker list itself; title markers are appended after it, and only
            // if no key already matches them ignoring case.
            var keys = bodyUi;
            var (cleanTitle, titleUi) = StripUiMarkers(h.Title);
            foreach (var k in titleUi)
            {
                if (!keys.Contains(k, StringComparer.OrdinalIgnoreCase))
                    keys.Add(k);
            }

            // When the body has no text, the highlight falls back to h.Title as given.
            var highlight = FirstSentence(cleanBody);
            if (highlight.Length == 0)
                highlight = h.Title;

            // Alias order is id, folded id, title, folded title, then UI keys. AddKey drops any
            // alias that normalises equal to an earlier one, so an id without å/ä/ö gains nothing
            // from its folded form.
            var aliases = new List<string>();
            AddKey(aliases, h.Id);
            AddKey(aliases, Fold(h.Id));
            AddKey(aliases, h.Title);
            AddKey(aliases, Fold(h.Title));
            foreach (var k in keys)
                AddKey(aliases, k);

            // Heading entries carry a null outline anchor, while table-row entries carry
            // DescriptionTableOutlineAnchor.
            entries.Add(new HelpClickMapEntry(h.Id, cleanTitle, highlight, aliases, null));
        }

        // Table rows are appended before overrides run, so an override whose anchor equals a
        // "tabell-" row id updates that row instead of adding a new entry.
        foreach (var tableEntry in ExtractDescriptionTableRows(html ?? ""))
            entries.Add(tableEntry);

        if (overrides is { Count: > 0 })
            ApplyOverrides(entries, overrides);

        return new HelpClickMap(entries);
    }

    /// <summary>
    /// Returns an empty list for a blank path, a missing file, or any read or YAML error, and also
    /// when the file has no entries. Unknown YAML properties are ignored.
    /// </summary>
    public static IReadOnlyList<HelpClickMapOverride> LoadOverrides(string? overridesPath)
    {
        if (string.IsNullOrWhiteSpace(overridesPath) || !File.Exists(overridesPath))
            return Array.Empty<HelpClickMapOverride>();

        try
        {
            var yaml = File.ReadAllText(overridesPath, Encoding.UTF8);
            var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();
            var file = deserializer.Deserialize<HelpClickMapOverridesFile>(yaml);
            return file?.Entries ?? new List<HelpClickMapOverride>();
        }
        catch
        {
            return Array.Empty<HelpClickMapOverride>();
        }
    }

    /// <summary>
    /// Returns null for a blank path, a missing file, a JSON error, or a missing entries array.
    /// Entries with a blank anchor are dropped, null title and highlight become "", and the outline
    /// anchor is trimmed, or null if blank.
    /// </summary>
    public static HelpClickMap? TryLoadGeneratedJson(string? jsonPath)
    {
        if (string.IsNullOrWhiteSpace(jsonPath) || !File.Exists(jsonPath))
            return null;

        try
        {
            var json = File.ReadAllText(jsonPath, Encoding.UTF8);
            var file = JsonSerializer.Deserialize<HelpClickMapJsonFile>(json, JsonOptions());
            if (file?.Entries == null)
                return null;

            var entries = file.Entries
                .Where(e => !string.IsNullOrWhiteSpace(e.Anchor))
                .Select(e => new HelpClickMapEntry(
                    e.Anchor,
                    e.Title ?? "",
                    e.Highlight ?? "",
                    e.UiKeys ?? new List<string>(),
                    string.IsNullOrWhiteSpace(e.OutlineAnchor) ? null : e.OutlineAnchor.Trim()))
                .ToList();

            return new HelpClickMap(entries);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Writes version 1 and copies each entry field for field, so TryLoadGeneratedJson can read the
    /// result back.
    /// </summary>
    public static string ToJson(HelpClickMap map)
    {
        var file = new HelpClickMapJsonFile
        {
            Version = 1,
            Entries = map.Entries.Select(e => new HelpClickMapJsonEntry
            {
                Anchor = e.Anchor,
                Title = e.Title,
                Highlight = e.Highlight,
                UiKeys = e.UiKeys.ToList(),
                OutlineAnchor = e.OutlineAnchor,
            }).ToList()
        };

        return JsonSerializer.Serialize(file, JsonOptions());
    }

    /// <summary>
    /// Example: "  Summa_AO… " trims and lowercases to "summa_ao…", loses "_" and "…" to give
    /// "summaao", and runs of whitespace collapse to one space. Blank input gives "".
    /// </summary>
    public static string NormalizeKey(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        var s = raw.Trim().ToLowerInvariant().Replace("_", "", StringComparison.Ordinal)
            .Replace("…", "", StringComparison.Ordinal).Replace("...", "", StringComparison.Ordinal);
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Only å, ä, ö, é and their capitals are mapped, always to lowercase a, o or e; every other
    /// character keeps its case, so "Överblick" becomes "overblick". Null and "" are returned
    /// unchanged.
    /// </summary>
    public static string? Fold(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return s;
        return s.Replace('å', 'a').Replace('ä', 'a').Replace('ö', 'o')
            .Replace('Å', 'a').Replace('Ä', 'a').Replace('Ö', 'o')
            .Replace('é', 'e').Replace('É', 'e');
    }

    /// <summary>
    /// Expects NormalizeKey output. It splits on single spaces, trims punctuation from both ends of
    /// each token and keeps tokens of at least 4 characters, so "visa summa ao." gives ["visa",
    /// "summa"].
    /// </summary>
    public static IReadOnlyList<string> Tokens(string normalized)
    {
        if (string.IsNullOrWhiteSpace(normalized))
            return Array.Empty<string>();

        return normalized
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim(' ', '.', ',', ';', ':', '?', '!', '(', ')', '"', '\''))
            .Where(t => t.Length >= 4)
            .ToList();
    }

    /// <summary>
    /// Returns the share of tokens found as case-insensitive substrings of the haystack, from 0 to
    /// 1; for example 2 of 3 tokens gives about 0.667. Because this is a substring test, "summa"
    /// also counts inside "summan".
    /// </summary>
    public static double TokenOverlap(IReadOnlyList<string> tokens, string haystack)
    {
        if (tokens.Count == 0 || string.IsNullOrWhiteSpace(haystack))
            return 0;

        var matched = 0;
        foreach (var t in tokens)
        {
            if (haystack.Contains(t, StringComparison.OrdinalIgnoreCase))
                matched++;
        }

        return (double)matched / tokens.Count;
    }

    /// <summary>
    /// The lookahead lets the id="tabell-…" attribute stand anywhere among the &lt;tr&gt;
    /// attributes. The cell group lazily takes the first &lt;td&gt; up to its first &lt;/td&gt;,
    /// and Singleline lets that cell span lines.
    /// </summary>
    private static readonly Regex TableRowWithIdRegex = new(
        @"<tr\b(?=[^>]*\bid\s*=\s*[""'](?<id>tabell-[^""']+)[""'])[^>]*>\s*<td\b[^>]*>(?<cell>.*?)</td>",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    private static readonly Regex HtmlTagRegex = new(@"<[^>]+>", RegexOptions.Compiled);

    /// <summary>
    /// Each row yields an entry whose title and highlight are both the cell's plain text, or the id
    /// when the cell is empty. Its aliases are the id, the cell text, the folded cell text, and
    /// then the fixed extra keys.
    /// </summary>
    private static IEnumerable<HelpClickMapEntry> ExtractDescriptionTableRows(string html)
    {
        foreach (Match m in TableRowWithIdRegex.Matches(html))
        {
            var id = m.Groups["id"].Value.Trim();
            if (id.Length == 0)
                continue;

            var cell = StripTags(m.Groups["cell"].Value);
            if (cell.Length == 0)
                cell = id;

            var aliases = new List<string>();
            AddKey(aliases, id);
            AddKey(aliases, cell);
            AddKey(aliases, Fold(cell));

            // Symboliska namn kompletterar tabellradens klick-nycklar.
            foreach (var alt in ExtraUiKeysForTableRow(id))
                AddKey(aliases, alt);

            yield return new HelpClickMapEntry(id, cell, cell, aliases, DescriptionTableOutlineAnchor);
        }
    }

    /// <summary>
    /// Adds sheet-type ids and labels to a row's aliases; these ids are the inputs that
    /// TableRowAnchorForSheetType maps to the same anchors. Any other anchor gets no extra keys.
    /// </summary>
    private static IEnumerable<string> ExtraUiKeysForTableRow(string anchor) => anchor switch
    {
        "tabell-ao" => new[] { "ao", "AO" },
        "tabell-summa-ao" => new[] { "summa_ao", "Summa AO" },
        "tabell-vagn" => new[] { "vagn", "Vagnar" },
        "tabell-summa-vagnar" => new[] { "summa_vagnar", "Summa vagnar" },
        "tabell-resultatrakning" => new[] { "resultatrakning" },
        "tabell-balansrakning" => new[] { "balansrakning" },
        "tabell-kassaflodesanalys" => new[] { "kassaflodesanalys" },
        "tabell-nyckeltal" => new[] { "nyckeltal" },
        "tabell-overblick-vd" => new[] { "overblick", "Överblick VD och ledning", "Översikt VD och ledning" },
        "tabell-overblick-valda-vagnar" => new[] { "overblick_valda_vagnar" },
        _ => Array.Empty<string>()
    };

    /// <summary>
    /// Example: "&lt;b&gt;Summa&lt;/b&gt;&amp;amp;&lt;i&gt;AO&lt;/i&gt;" becomes " Summa &amp; AO
    /// ", which is then collapsed to "Summa &amp; AO".
    /// </summary>
    private static string StripTags(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return "";

        // Tags become spaces so words in adjacent elements stay apart. Decoding comes after
        // stripping, so an encoded "&lt;b&gt;" survives as text.
        var t = HtmlTagRegex.Replace(html, " ");
        t = WebUtility.HtmlDecode(t);
        return Regex.Replace(t, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Overrides run in order, and an override with a blank UiKey or Anchor is skipped. Each one
    /// targets the first entry whose anchor matches ignoring case. With no match, it adds an entry
    /// whose title is the UiKey, so a later override with the same anchor updates that new entry.
    /// With a match, the UiKey becomes one more alias, and the highlight is replaced only when the
    /// override gives one; the title and anchor are kept.
    /// </summary>
    private static void ApplyOverrides(List<HelpClickMapEntry> entries, IReadOnlyList<HelpClickMapOverride> overrides)
    {
        foreach (var ov in overrides)
        {
            if (string.IsNullOrWhiteSpace(ov.UiKey) || string.IsNullOrWhiteSpace(ov.Anchor))
                continue;

            var index = entries.FindIndex(e =>
                string.Equals(e.Anchor, ov.Anchor, StringComparison.OrdinalIgnoreCase));

            if (index < 0)
            {
                var keys = new List<string>();
                AddKey(keys, ov.UiKey);
                AddKey(keys, ov.Anchor);
                var highlight = string.IsNullOrWhiteSpace(ov.Highlight) ? ov.UiKey.Trim() : ov.Highlight.Trim();
                entries.Add(new HelpClickMapEntry(
                    ov.Anchor.Trim(),
                    ov.UiKey.Trim(),
                    highlight,
                    keys,
                    ov.Anchor.StartsWith("tabell-", StringComparison.OrdinalIgnoreCase) ? DescriptionTableOutlineAnchor : null));
                continue;
            }

            var current = entries[index];
            var uiKeys = current.UiKeys.ToList();
            AddKey(uiKeys, ov.UiKey);
            var nextHighlight = string.IsNullOrWhiteSpace(ov.Highlight)
                ? current.Highlight
                : ov.Highlight.Trim();

            entries[index] = current with { UiKeys = uiKeys, Highlight = nextHighlight };
        }
    }

    /// <summary>
    /// Accepts both {ui:key} and [ui:key], with the "ui:" prefix in any case; the braced form fills
    /// group key and the bracketed form fills key2.
    /// </summary>
    private static readonly Regex UiMarkerRegex = new(
        @"\{ui:(?<key>[^}]+)\}|\[ui:(?<key2>[^\]]+)\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Each marker is replaced by a space before whitespace is collapsed, so "Klicka {ui:Spara}
    /// här" gives "Klicka här" with keys ["Spara"]. Null or empty text gives "" and no keys.
    /// </summary>
    private static (string CleanText, List<string> UiKeys) StripUiMarkers(string? text)
    {
        var keys = new List<string>();
        if (string.IsNullOrEmpty(text))
            return ("", keys);

        var clean = UiMarkerRegex.Replace(text, m =>
        {
            var key = m.Groups["key"].Success ? m.Groups["key"].Value : m.Groups["key2"].Value;
            key = key.Trim();
            if (key.Length > 0)
                keys.Add(key);
            return " ";
        });

        return (Regex.Replace(clean, @"\s+", " ").Trim(), keys);
    }

    private static string FirstSentence(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";

        var normalized = Regex.Replace(text, @"\s+", " ").Trim();
        // The lazy match takes the earliest ., ! or ? that follows at least 8 characters and is
        // itself followed by whitespace or the end. Without such a match, text up to 140
        // characters is kept whole, and longer text becomes its first 137 characters plus "…".
        var sentenceMatch = Regex.Match(normalized, @"^.{8,160}?[.!?](?=\s|$)");
        string candidate = sentenceMatch.Success
            ? sentenceMatch.Value.Trim()
            : normalized.Length <= 140
                ? normalized
                : normalized[..137].TrimEnd() + "…";

        if (candidate.Length <= 56)
            return candidate;

        // Anything over 56 characters is cut at the last space at or before index 56, provided
        // that space is at index 16 or later; otherwise it is cut hard at 56. An 80-character
        // sentence whose last such space is at 50 gives its first 50 characters.
        var cut = candidate.LastIndexOf(' ', 56);
        var shortened = cut >= 16 ? candidate[..cut] : candidate[..56];
        return shortened.TrimEnd(',', ';', ':');
    }

    /// <summary>
    /// Duplicates are judged on the normalised form, but the stored alias is the trimmed raw text,
    /// so its case and underscores are kept.
    /// </summary>
    private static void AddKey(List<string> keys, string raw)
    {
        var norm = NormalizeKey(raw);
        if (norm.Length == 0)
            return;

        if (keys.Any(k => string.Equals(NormalizeKey(k), norm, StringComparison.OrdinalIgnoreCase)))
            return;

        keys.Add(raw.Trim());
    }

    private static readonly HashSet<string> SkipAnchors = new(StringComparer.OrdinalIgnoreCase)
    {
        "innehåll",
        "innehall"
    };

    /// <summary>Översiktsrubriken för tabellen som beskriver de olika rapporterna.</summary>
    public const string DescriptionTableOutlineAnchor = "beskrivning-av-de-olika-rapporterna";

    /// <summary>Tabellrad-anchor för en sheetType i hjälpen.</summary>
    public static string? TableRowAnchorForSheetType(string? sheetTypeId) => sheetTypeId?.Trim().ToLowerInvariant() switch
    {
        "ao" => "tabell-ao",
        "summa_ao" => "tabell-summa-ao",
        "vagn" => "tabell-vagn",
        "summa_vagnar" => "tabell-summa-vagnar",
        "resultatrakning" => "tabell-resultatrakning",
        "balansrakning" => "tabell-balansrakning",
        "kassaflodesanalys" => "tabell-kassaflodesanalys",
        "nyckeltal" => "tabell-nyckeltal",
        "overblick" => "tabell-overblick-vd",
        "overblick_valda_vagnar" => "tabell-overblick-valda-vagnar",
        _ => null
    };

    private static JsonSerializerOptions JsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
