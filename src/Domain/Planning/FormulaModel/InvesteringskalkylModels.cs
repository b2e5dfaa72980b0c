/*
 * Holds the investment calculation's parameters, row ids and result shapes, and converts
 * kalkylranta between three forms. The raw stored text can be a plain fraction, "=" followed by a
 * fraction, or "=D8" with an optional signed offset meaning Direktavkastningskrav plus that
 * offset. UI text uses percent points: a leading sign gives an offset that is stored in D8 form,
 * and an unsigned number gives a percentage that is stored as a fraction. Parsing accepts a comma
 * or a dot as the decimal mark, and ResolveKalkylranta turns every raw form into the fraction the
 * calculator uses.
 */
using System.Text.RegularExpressions;

using System.Globalization;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Bakåtkompatibelt lager för kalkylranta: tal (andel) eller D8-format
/// <c>=D8</c> / <c>=D8+0,005</c> / <c>=D8-0,003</c> relativt
/// direktavkastningskravet.
/// </summary>
public sealed class InvesteringskalkylParams {
    /// <summary>
    /// Matches the whole string, ignoring case and spaces. For example, "=d8 - 0,003" gives op "-"
    /// and num "0,003", and "=D8" alone matches with no op.
    /// </summary>
    private static readonly Regex D8OffsetFormula = new(
        @"^=\s*D8\s*(?:(?<op>[+-])\s*(?<num>[0-9]+(?:[.,][0-9]+)?))?\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public double Direktavkastningskrav { get; set; }
    public string KalkylrantaRaw { get; set; } = "";

    /// <summary>Lagrad som 0/1 för bakåtkompatibilitet med planens parameterlista.</summary>
    public int Flagga { get; set; } = 1;
    public bool InkluderaAktieagartillskott {
        get => Flagga != 0;
        set => Flagga = value ? 1 : 0;
    }

    public double UpprakningIntakter { get; set; }
    public double UpprakningUnderhall { get; set; }
    public double UpprakningDrift { get; set; }
    public double UpprakningSkatt { get; set; }
    public double ManuellGrundinvestering { get; set; }
    public int ArIndex { get; set; }
    public GrundinvesteringLage GrundinvesteringLage { get; set; }

    /// <summary>
    /// Copies all ten settable properties; InkluderaAktieagartillskott follows from the copied
    /// Flagga.
    /// </summary>
    public InvesteringskalkylParams Clone() {
        return new InvesteringskalkylParams {
            Direktavkastningskrav = Direktavkastningskrav,
            KalkylrantaRaw = KalkylrantaRaw,
            UpprakningIntakter = UpprakningIntakter,
            UpprakningUnderhall = UpprakningUnderhall,
            UpprakningDrift = UpprakningDrift,
            UpprakningSkatt = UpprakningSkatt,
            ManuellGrundinvestering = ManuellGrundinvestering,
            ArIndex = ArIndex,
            GrundinvesteringLage = GrundinvesteringLage,
            Flagga = Flagga,
        };
    }

    /// <summary>Andel för kalkylmotorn (aldrig procent).</summary>
    public double ResolveKalkylranta() {
        // A plain number is tried before the D8 form, and text that fits no form resolves to 0.
        var raw = (KalkylrantaRaw ?? "").Trim();
        if (raw.Length == 0) return 0;

        if (TryParseInvariantDouble(raw, out var plainAbs)) return plainAbs;

        // Example: Direktavkastningskrav 0.04 with "=D8-0,003" gives 0.037.
        if (TryParseD8Offset(raw, out var offset)) return Direktavkastningskrav + offset;

        if (raw.StartsWith('=')) {
            var body = raw[1..].Trim();
            if (TryParseInvariantDouble(body, out var asFraction)) return asFraction;
        }

        return 0;
    }

    /// <summary>Formaterar kalkylräntan för visning i procentenheter (offset med tecken).</summary>
    public string FormatKalkylrantaUi(IFormatProvider? culture = null) {
        culture ??= CultureInfo.CurrentCulture;
        var raw = (KalkylrantaRaw ?? "").Trim();
        if (raw.Length == 0) return "";

        if (TryParseD8Offset(raw, out var offsetFraction)) {
            var sign = offsetFraction < 0 ? "-" : "+";
            var mag = FormatPercentPoints(Math.Abs(offsetFraction), culture);
            return sign + mag;
        }

        if (TryParseInvariantDouble(raw, out var abs))
            return FormatPercentPoints(abs, culture);

        if (raw.StartsWith('=')) {
            var body = raw[1..].Trim();
            if (TryParseInvariantDouble(body, out var asFraction))
                return FormatPercentPoints(asFraction, culture);
        }

        return raw;
    }

    /// <summary>Tolkar procent Direktkrav±tal givet i procentenheter som decimal fraction för lagring.</summary>
    public static bool TryParseKalkylrantaUi(string? text, out string raw) {
        raw = "";
        if (text == null) return false;
        var t = text.Trim();
        if (t.Length == 0) {
            raw = "";
            return true;
        }

        if (t[0] is '+' or '-') {
            var signMag = t[1..].Trim();
            if (signMag.Length == 0) return false;

            if (!TryParseInvariantDouble(signMag, out var magFraction)) return false;

            var offsetFraction = magFraction / 100.0;
            if (t[0] == '-') offsetFraction = -offsetFraction;

            raw = FormatD8OffsetRaw(offsetFraction);
            return true;
        }

        if (!TryParseInvariantDouble(t, out var absVal)) return false;
        raw = FormatInvariantFraction(absVal / 100.0);
        return true;
    }

    /// <summary>
    /// Example: Direktavkastningskrav 0.04 with "=D8+0.005" gives "4 + 0.5 = 4.5 %". A zero offset
    /// or a non-D8 raw shows only the resolved value, and empty raw shows a dash.
    /// </summary>
    public string FormatKalkylrantaResolvedLine(IFormatProvider? culture = null) {
        culture ??= CultureInfo.CurrentCulture;
        var raw = (KalkylrantaRaw ?? "").Trim();
        if (raw.Length == 0) return "—";

        var resolved = ResolveKalkylranta();
        var resolvedLabel = FormatPercentPoints(resolved, culture);

        if (TryParseD8Offset(raw, out var offset)) {
            if (Math.Abs(offset) < 1e-15) return resolvedLabel + " %";
            var dir = FormatPercentPoints(Direktavkastningskrav, culture);
            var mag = FormatPercentPoints(Math.Abs(offset), culture);
            var opWord = offset < 0 ? " − " : " + ";
            return dir + opWord + mag + " = " + resolvedLabel + " %";
        }

        return resolvedLabel + " %";
    }

    /// <summary>
    /// Every comma is replaced by a dot before parsing with no thousands separators, so "1,5" reads
    /// as 1.5 and "1,000" reads as 1.0.
    /// </summary>
    public static bool TryParseInvariantDouble(string? text, out double value) {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseD8Offset(string raw, out double offsetFraction) {
        offsetFraction = 0;
        var m = D8OffsetFormula.Match(raw);
        if (!m.Success) return false;

        // "=D8" without an operator is a valid form with offset 0.
        if (!m.Groups["op"].Success) return true;

        var numStr = m.Groups["num"].Value.Replace(',', '.');
        if (!double.TryParse(numStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var mag))
            return true;

        offsetFraction = m.Groups["op"].Value == "-" ? -mag : mag;
        return true;
    }

    private static string FormatD8OffsetRaw(double offsetFraction) {
        // Offsets smaller than 1e-15 in magnitude are stored as plain "=D8".
        if (Math.Abs(offsetFraction) < 1e-15) return "=D8";
        var op = offsetFraction < 0 ? "-" : "+";
        return "=D8" + op + FormatInvariantFraction(Math.Abs(offsetFraction));
    }

    /// <summary>
    /// Up to ten decimals with a dot and no trailing zeros, which TryParseInvariantDouble reads
    /// back unchanged.
    /// </summary>
    private static string FormatInvariantFraction(double fraction) =>
        fraction.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Example: 0.0375 gives "3.75" and 0.04567 gives "4.57", rounded to at most two decimals in
    /// the given culture.
    /// </summary>
    private static string FormatPercentPoints(double fraction, IFormatProvider culture) =>
        (fraction * 100.0).ToString("0.##", culture);
}

/// <summary>Underlag för direktavkastningsvärdering från prognosdata.</summary>
public static class InvesteringskalkylRowIds {
    public const string SummaIntakter = "summa_intakter";
    public const string SummaUnderhallskostnader = "summa_underhallskostnader";
    public const string SummaDriftskostnader = "summa_driftskostnader";
    public const string FastighetsskattBostader = "fastighetsskatt_bostader";
    public const string FastighetsskattLokaler = "fastighetsskatt_lokaler";
    /// <summary>
    /// The calculator reads this row at the start year and uses it as the area divisor for
    /// production cost.
    /// </summary>
    public const string SummaForandradYta = "summa_forandrad_yta";
    public const string AktieagartillskottVagn = "aktieagartillskott_vagn";

    /// <summary>Antal rader som visas och beräknas (projektion 0–10).</summary>
    public const int HorizonYears = 11;

    /// <summary>
    /// Each of these rows is summed per year by the ValtAr and AllaAr grundinvestering modes.
    /// </summary>
    public static readonly string[] GrundinvesteringSourceRows =
    [
        "investering_nybyggnation",
        "investering_ombyggnation_standard",
        "investering_ombyggnation_ej_standard",
        "investering_fornybar_el",
        "investering_energieffektivisering",
        "ovriga_investeringar_byggnader",
    ];
}

/// <summary>Utdata per kalkylår (projektion steg y, kalenderår = kalkylens startår + y).</summary>
public sealed class InvesteringskalkylYearRow {
    public int YearIndex { get; init; }
    public int CalendarYear { get; init; }
    public double Intakter { get; init; }
    public double Underhall { get; init; }
    public double Drift { get; init; }
    public double Fastighetsskatt { get; init; }
    public double Driftnetto { get; init; }

    /// <summary>Nuvärde av DriftnettoY / (1 + kalkylränta)^(y+1).</summary>
    public double NuvardeDriftnetto { get; init; }

    /// <summary>Endast i år 10 = DriftnettoAr10 / direktkrav.</summary>
    public double Restvarde { get; init; }
}

public sealed class InvesteringskalkylRequest {
    public required string SheetId { get; init; }
    public required int StartYear { get; init; }
}

/// <summary>
/// Calculate fills Years with HorizonYears rows, and Kalkylranta holds the resolved fraction rather
/// than the raw text.
/// </summary>
public sealed class InvesteringskalkylResult {
    public IReadOnlyList<InvesteringskalkylYearRow> Years { get; init; } = Array.Empty<InvesteringskalkylYearRow>();
    public double SummaNuvardeDriftnetto { get; init; }
    public double Restvarde { get; init; }
    public double NuvardeRestvarde { get; init; }
    public double Avkastningsvarde { get; init; }
    public double Grundinvestering { get; init; }
    public double NuvardeNetto { get; init; }
    public double YtaBoaLoa { get; init; }
    public double Produktionskostnad { get; init; }
    public double Kalkylranta { get; init; }
}
