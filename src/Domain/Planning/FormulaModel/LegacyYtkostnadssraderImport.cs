/*
 * Copies the legacy Visas switch onto the plain-input setting of Vagn rows that take a formula and
 * accept later manual input. Visas values are collected per legacy identifier, first from
 * Ytkostnadssrader and then from Upprakningsrader. Each identifier is resolved to a Vagn model
 * row, and only rows of type input_formula with SubsequentInput set are kept. When such a row
 * declares its own LegacyId, only that identifier may set it. The resulting value is applied to
 * every Vagn tab in the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Vagn plain-input rows that have <c>Spårvidd</c> but are not a normal formula.
/// Legacy saldolist: <c>Ytkostnadssrader</c> and <c>Upprakningsrader</c> entries with <c>Visas</c> = Ja / Nej carry the manual switch.
/// </summary>
public static class LegacyYtkostnadssraderImport
{
    public static void Apply(
        PlanState plan,
        CoreModel model,
        XElement root,
        Func<string, string, string?> resolveRowId)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(resolveRowId);

        var visasByLegacyId = ReadVisasByLegacyId(root);
        if (visasByLegacyId.Count == 0)
            return;

        // Without a Vagn sheet type that has sections there are no eligible rows, so nothing is
        // applied.
        if (!model.SheetTypes.TryGetValue("vagn", out var vagnType) || vagnType.Sections == null)
            return;

        var dualFaceRowIds = BuildVagnDualFaceCapableRowIds(vagnType);
        var ownLegacyIdByModelRowId = BuildVagnOwnLegacyIdByRowId(vagnType);
        var vagnTabs = plan.Sheets.Where(s =>
            string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)).ToList();
        if (vagnTabs.Count == 0)
            return;

        foreach (var (legacyId, visas) in visasByLegacyId)
        {
            var rowId = resolveRowId(legacyId, "vagn");
            if (rowId == null)
                continue;
            if (!dualFaceRowIds.Contains(rowId))
                continue;
            // A row with its own LegacyId ignores other legacy identifiers that resolve to it;
            // rows without a LegacyId accept any identifier that resolves to them.
            if (ownLegacyIdByModelRowId.TryGetValue(rowId, out var olid) && !string.Equals(olid, legacyId, StringComparison.Ordinal))
                continue;

            // The same value is set on every Vagn tab of the plan.
            foreach (var tab in vagnTabs)
                plan.SetVagnRowPlainInput(tab.Id, rowId, visas);
        }
    }

    internal static Dictionary<string, bool> ReadVisasByLegacyId(XElement root)
    {
        // Ytkostnadssrader are read first; Upprakningsrader only fill identifiers not already present.
        var result = new Dictionary<string, bool>(StringComparer.Ordinal);
        void ReadContainer(XElement? container, bool onlyIfMissing)
        {
            if (container == null)
                return;

            // The container's element name picks the child element name to read; any other
            // container is ignored.
            var itemName = container.Name.LocalName switch
            {
                "Ytkostnadssrader" => "Ytkostnadssrad",
                "Upprakningsrader" => "Upprakningsrad",
                _ => null
            };
            if (itemName == null)
                return;

            foreach (var rowEl in container.Elements(itemName))
            {
                var id = rowEl.Element("Identifier")?.Value?.Trim();
                if (string.IsNullOrEmpty(id))
                    continue;
                // Because of this check the first Upprakningsrad for an identifier wins, while a
                // later Ytkostnadssrad entry overwrites an earlier one.
                if (onlyIfMissing && result.ContainsKey(id))
                    continue;
                var visas = rowEl.Element("Visas")?.Value?.Trim();
                // Entries without Visas text are skipped rather than read as off, so they leave
                // any earlier value in place.
                if (string.IsNullOrEmpty(visas))
                    continue;
                result[id] = IsPlainKrVisas(visas);
            }
        }

        ReadContainer(root.Element("Ytkostnadssrader"), false);
        ReadContainer(root.Element("Upprakningsrader"), true);
        return result;
    }

    /// <summary>On only for "Ja" (case-insensitive); any other value is off.</summary>
    internal static bool IsPlainKrVisas(string visas) =>
        string.Equals(visas, "Ja", StringComparison.OrdinalIgnoreCase);

    private static HashSet<string> BuildVagnDualFaceCapableRowIds(SheetTypeDefinition vagnType)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Sections is non-null here because Apply returns earlier when it is null.
        foreach (var section in vagnType.Sections!)
        {
            foreach (var row in section.Rows)
            {
                if (IsVagnDualFaceCapableRow(row))
                    set.Add(row.Id);
            }
        }

        return set;
    }

    private static Dictionary<string, string> BuildVagnOwnLegacyIdByRowId(SheetTypeDefinition vagnType)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var section in vagnType.Sections!)
        {
            foreach (var row in section.Rows)
            {
                if (!IsVagnDualFaceCapableRow(row))
                    continue;
                if (string.IsNullOrEmpty(row.LegacyId))
                    continue;
                // If a row id appears in several sections, the last LegacyId seen is kept.
                d[row.Id] = row.LegacyId;
            }
        }

        return d;
    }

    /// <summary>
    /// The type is compared case-sensitively, and both conditions must hold.
    /// </summary>
    private static bool IsVagnDualFaceCapableRow(RowDefinition row) =>
        string.Equals(row.Type, "input_formula", StringComparison.Ordinal)
        && row.SubsequentInput;
}
