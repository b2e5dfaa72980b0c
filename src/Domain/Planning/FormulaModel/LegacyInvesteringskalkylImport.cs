/*
 * Reads the optional Investeringskalkyl element under the archive root and stores it on the plan
 * as an InvesteringskalkylParams. Apply finds the element and hands it to Parse, which reads the
 * numbered children InvKalkyl1 to InvKalkyl10 through small helpers. Every helper falls back to a
 * default instead of failing, so a partial or malformed element still yields a complete parameter
 * set. Only an unrecognised InvKalkyl9 code adds a warning.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Läser gammal <c>&lt;Investeringskalkyl&gt;</c> från .md-arkivets root-element.</summary>
public static class LegacyInvesteringskalkylImport
{
    /// <summary>Applicerar gammal <c>&lt;Investeringskalkyl&gt;</c> på planen — hoppas över om elementet saknas.</summary>
    public static void Apply(PlanState plan, XElement root, IList<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(root);
        var parameters = root.Element("Investeringskalkyl");
        if (parameters is null)
        {
            // A missing element leaves any existing plan.Investeringskalkyl untouched rather than
            // resetting it.
            return;
        }

        plan.Investeringskalkyl = Parse(parameters, warnings);
    }

    internal static InvesteringskalkylParams Parse(XElement container, IList<string>? warnings = null) =>
        new()
        {
            Direktavkastningskrav = ReadDouble(container, "InvKalkyl1"),
            KalkylrantaRaw = ReadRaw(container, "InvKalkyl2"),
            UpprakningIntakter = ReadDouble(container, "InvKalkyl3"),
            UpprakningUnderhall = ReadDouble(container, "InvKalkyl4"),
            UpprakningDrift = ReadDouble(container, "InvKalkyl5"),
            UpprakningSkatt = ReadDouble(container, "InvKalkyl6"),
            ManuellGrundinvestering = ReadDouble(container, "InvKalkyl7"),
            ArIndex = ReadInt(container, "InvKalkyl8"),
            GrundinvesteringLage = ReadLage(container, "InvKalkyl9", warnings),
            Flagga = ReadInt(container, "InvKalkyl10", defaultValue: 1),
        };

    private static string ReadRaw(XElement container, string name) =>
        container.Element(name)?.Value?.Trim() ?? "";

    private static double ReadDouble(XElement container, string name) =>
        InvesteringskalkylParams.TryParseInvariantDouble(ReadRaw(container, name), out var v) ? v : 0;

    private static int ReadInt(XElement container, string name, int defaultValue = 0)
    {
        var raw = ReadRaw(container, name);
        if (string.IsNullOrEmpty(raw))
        {
            return defaultValue;
        }

        // For example "12" gives 12, while an empty value or "abc" gives defaultValue, which is 1
        // for InvKalkyl10 and 0 for the others.
        return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
    }

    private static GrundinvesteringLage ReadLage(XElement container, string name, IList<string>? warnings)
    {
        var raw = ReadRaw(container, name);
        if (string.IsNullOrEmpty(raw))
        {
            return GrundinvesteringLage.Manuell;
        }

        // Only integers that match a defined GrundinvesteringLage member are accepted; any other
        // number or text falls through to the warning and Manuell.
        if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) &&
            Enum.IsDefined(typeof(GrundinvesteringLage), code))
        {
            return (GrundinvesteringLage)code;
        }

        warnings?.Add($"Investeringskalkyl: okänt InvKalkyl9-värde '{raw}' — använder Manuell.");
        return GrundinvesteringLage.Manuell;
    }
}
