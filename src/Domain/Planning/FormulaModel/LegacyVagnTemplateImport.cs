/*
 * Assigns each Vagn tab a template that lists the model rows it shows, based on the Hidden flags
 * in the legacy Rows list. Legacy rows are grouped by tab name and identifier, and non-hidden
 * identifiers are turned into model row ids through the supplied resolver. The resulting set is
 * matched first against sets already assigned in this run, then against existing templates. If
 * neither matches, a new custom "Mall [n]" template is created. Because of the in-run cache, tabs
 * with equal sets share one template, including newly created ones.
 * BuildVagnVisibleRowIdsFromLegacyRows runs the same mapping for a single tab label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Legacy saldolista <c>Rows/Row</c> uses <c>Sheet</c> = vagn tabblåge (~Vagn …~) and <c>Hidden</c>.
/// Builds custom <see cref="VagnTemplateInstance"/> entries when coverage differs from anchor templates.
/// </summary>
public static class LegacyVagnTemplateImport
{
    /// <summary>Swedish label prefix; next index = max parsed <c>[n]</c> + 1.</summary>
    private const string MallLabelPrefix = "Mall";

    public static void Apply(
        PlanState plan,
        CoreModel model,
        XElement root,
        Func<string, string, string?> resolveRowId,
        ICollection<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(resolveRowId);

        // Nothing changes, not even default templates, when the legacy list is empty or names no
        // plan Vagn tab.
        var rowHiddenBySheetTag = ReadVagnRowHiddenBySheetAndLegacyId(root);
        if (rowHiddenBySheetTag.Count == 0)
            return;

        var vagnSheetLabels = plan.Sheets
            .Where(s => string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            .Select(s => s.Label.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!rowHiddenBySheetTag.Keys.Any(k => vagnSheetLabels.Contains(k)))
            return;

        // Defaults are built only for an empty template list, so matching has the standard
        // templates to compare against.
        if (plan.VagnTemplates.Count == 0)
            plan.VagnTemplates = VagnDefaultTemplatesBuilder.BuildFromEmbeddedResources(model);

        // List/Set representation do not provide value equality; using them directly as dictionary keys would turn this cache into reference-based and miss reusable VAgn templates.
        var signatureToTemplateId = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var sheet in plan.Sheets.Where(s =>
                     string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)))
        {
            var key = sheet.Label.Trim();
            // Tab labels are trimmed to match keys that were stripped of tildes and spaces,
            // ignoring case; a tab absent from the legacy list keeps its template.
            if (!rowHiddenBySheetTag.TryGetValue(key, out var legacyHiddenMap) || legacyHiddenMap.Count == 0)
                continue;

            var visible = VisibleRowIdsFromLegacyMap(legacyHiddenMap, key, resolveRowId, warnings);
            // An empty set leaves the tab on its current template, with a warning.
            if (visible.Count == 0)
            {
                warnings?.Add(
                    $"Vagn «{key}»: inga synliga rader kunde härledas från <Rows>; behåller befintlig vagnmall.");
                continue;
            }

            var sig = SignatureKey(visible);
            if (signatureToTemplateId.TryGetValue(sig, out var reuseId))
            {
                sheet.VagnTemplateId = reuseId;
                continue;
            }

            // System templates are tried before custom ones, each group in SortOrder order.
            // Equality uses the visible set's case-insensitive comparer.
            var match = plan.VagnTemplates
                .OrderBy(t => !t.IsSystem ? 1 : 0)
                .ThenBy(t => t.SortOrder)
                .FirstOrDefault(t => visible.SetEquals(t.VisibleRowIds));
            if (match != null)
            {
                sheet.VagnTemplateId = match.Id;
                signatureToTemplateId[sig] = match.Id;
                continue;
            }

            var newId = VagnTemplateBootstrap.NextCustomTemplateId();
            // The new template sorts after every existing one: a highest SortOrder of 4 gives 5,
            // and an empty list gives 0.
            var maxOrder = plan.VagnTemplates.Count > 0 ? plan.VagnTemplates.Max(t => t.SortOrder) : -1;
            // The label is chosen before the template is added, so it is compared only against
            // names that already exist.
            var label = NextLegacyImportMallLabel(plan);
            var tmpl = new VagnTemplateInstance
            {
                Id = newId,
                Name = label,
                SortOrder = maxOrder + 1,
                IsSystem = false,
                VisibleRowIds = new HashSet<string>(visible, StringComparer.OrdinalIgnoreCase),
            };
            plan.VagnTemplates.Add(tmpl);
            sheet.VagnTemplateId = newId;
            // Recording the new id lets later tabs with the same rows reuse it instead of creating
            // another template.
            signatureToTemplateId[sig] = newId;
        }
    }

    /// <summary>Same visible-row mapping as an importing vagn tab (for tests and diagnostics).</summary>
    public static HashSet<string> BuildVagnVisibleRowIdsFromLegacyRows(
        XElement root,
        string sheetLabel,
        Func<string, string, string?> resolveRowId,
        ICollection<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(resolveRowId);

        var map = ReadVagnRowHiddenBySheetAndLegacyId(root);
        var key = sheetLabel.Trim();
        if (!map.TryGetValue(key, out var legacy) || legacy.Count == 0)
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        return VisibleRowIdsFromLegacyMap(legacy, key, resolveRowId, warnings);
    }

    private static HashSet<string> VisibleRowIdsFromLegacyMap(
        Dictionary<string, bool> legacyHiddenMap,
        string sheetLabelForWarnings,
        Func<string, string, string?> resolveRowId,
        ICollection<string>? warnings)
    {
        var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (legacyId, hidden) in legacyHiddenMap)
        {
            // Hidden rows and blank identifiers are skipped; two legacy identifiers that resolve
            // to one model row count once.
            if (hidden || string.IsNullOrWhiteSpace(legacyId))
                continue;
            // The resolver receives the trimmed identifier and the sheet type "vagn"; a null or
            // empty result drops the row with a warning.
            var resolved = resolveRowId(legacyId.Trim(), "vagn");
            if (string.IsNullOrEmpty(resolved))
            {
                warnings?.Add(
                    $"Vagn «{sheetLabelForWarnings}»: legacy-rad «{legacyId}» saknar mappning till modellrad — hoppar i mall-signatur.");
                continue;
            }

            visible.Add(resolved);
        }

        return visible;
    }

    /// <summary>Legacy map per tab name (legacy <c>~</c> and spaces stripped) → Identifier → Hidden.</summary>
    private static Dictionary<string, Dictionary<string, bool>> ReadVagnRowHiddenBySheetAndLegacyId(XElement root)
    {
        var rowsEl = root.Element("Rows");
        var result = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
        if (rowsEl == null)
            return result;

        foreach (var rowEl in rowsEl.Elements("Row"))
        {
            // Tab names are matched ignoring case after stripping tildes and spaces, while
            // identifiers stay case-sensitive.
            var sheetTag = StripLegacyTabName(rowEl.Element("Sheet")?.Value ?? "");
            var ident = rowEl.Element("Identifier")?.Value?.Trim() ?? "";
            if (string.IsNullOrEmpty(sheetTag) || string.IsNullOrEmpty(ident))
                continue;

            // Only "Ja", in any case, hides a row; "Nej", any other text or a missing Hidden
            // element leaves it visible.
            var hidden = string.Equals(rowEl.Element("Hidden")?.Value?.Trim() ?? "", "Ja", StringComparison.OrdinalIgnoreCase);
            if (!result.TryGetValue(sheetTag, out var dict))
            {
                dict = new Dictionary<string, bool>(StringComparer.Ordinal);
                result[sheetTag] = dict;
            }

            // A repeated identifier on the same tab keeps the last Hidden value.
            dict[ident] = hidden;
        }

        return result;
    }

    /// <summary>
    /// Trims tildes and spaces together from both ends, so "~ Vagn 2 ~" becomes "Vagn 2".
    /// </summary>
    private static string StripLegacyTabName(string name) => name.Trim('~', ' ');

    /// <summary>
    /// Sorts the ids ignoring case and joins them with the control character U+001F, so {"b", "A"}
    /// gives "A", U+001F, "b".
    /// </summary>
    private static string SignatureKey(HashSet<string> visible)
    {
        var arr = visible.ToArray();
        Array.Sort(arr, StringComparer.OrdinalIgnoreCase);
        return string.Join('\u001f', arr);
    }

    /// <summary>Unique label in project language: <c>Mall [n]</c> with <c>n</c> = max parsed number in existing labels of that form + 1.</summary>
    private static string NextLegacyImportMallLabel(PlanState plan)
    {
        // After trimming, a name must be exactly "Mall [digits]", case-sensitive. With "Mall [2]"
        // and "Mall [7]" present the next label is "Mall [8]"; with none it is "Mall [1]".
        var mallNextIndexPattern = new Regex(
            "^" + Regex.Escape(MallLabelPrefix) + " \\[(\\d+)\\]$",
            RegexOptions.CultureInvariant);
        var maxNum = 0;
        foreach (var t in plan.VagnTemplates)
        {
            var m = mallNextIndexPattern.Match(t.Name.Trim());
            if (!m.Success)
                continue;
            // A digit run too large for int fails to parse and is ignored.
            if (int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                maxNum = Math.Max(maxNum, n);
        }

        return $"{MallLabelPrefix} [{maxNum + 1}]";
    }
}
