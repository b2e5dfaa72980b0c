namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Läsning av tal från CSV (InvariantCulture). Tvättar decimaler: tar bort mellanslag och
/// tusentalspunkter och gör komma till punkt.
/// </summary>
public static class LegacyCsvNumber
{
    public static bool TryParse(
        string? s,
        out double value)
    {
        // The output is 0 on every false return, including blank input.
        value = 0;
        if (string.IsNullOrWhiteSpace(s))
        {
            return false;
        }

        var t = s.Trim().Replace(" ", "").Replace("\u00A0", "", StringComparison.Ordinal);
        // With a comma present, every dot counts as a thousands separator and the comma as the
        // decimal point: "1.234,5" becomes "1234.5".
        if (t.Contains(','))
        {
            t = t.Replace(".", "").Replace(",", ".", StringComparison.Ordinal);
        }

        return double.TryParse(
            t,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>Returnerar noll om okänt eller tomt tal.</summary>
    public static double Parse(
        string? s) =>
        TryParse(s, out var v) ? v : 0d;
}
