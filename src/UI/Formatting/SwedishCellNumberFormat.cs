using System;
using System.Globalization;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Formatting;

/// <summary>
/// Visning av tal i celler enligt sv-SE: mellanslag som talseparator, heltalsbelopp utan decimaler.
/// </summary>
public static class SwedishCellNumberFormat
{
    private static readonly CultureInfo SvCulture = CultureInfo.GetCultureInfo("sv-SE");

    private static readonly NumberFormatInfo AmountFormat;

    static SwedishCellNumberFormat()
    {
        // The culture's NumberFormat is read-only, so it is cloned before the group separator and
        // decimal digits are changed.
        AmountFormat = (NumberFormatInfo)SvCulture.NumberFormat.Clone();
        AmountFormat.NumberGroupSeparator = " ";
        AmountFormat.NumberDecimalDigits = 0;
    }

    /// <summary>Belopp: inga decimaler, mellanslag som tusentalsavskiljare.</summary>
    public static string Amount(double value)
    {
        // NaN and infinity show as an empty cell instead of a symbol.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return "";
        // The value is rounded to a whole number and grouped, e.g. 1234567.6 becomes "1 234 568".
        return value.ToString("#,##0", AmountFormat);
    }

    /// <summary>Procent, till exempel 26,5 %.</summary>
    public static string Percent(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return "";
        // The value is not multiplied by 100: 26.5 gives "26,5 %".
        return value.ToString("0.0", SvCulture) + " %";
    }

    public static bool TryParseDoubleLoose(string text, out double value)
    {
        value = 0;
        // A trailing %, space or non-breaking space is removed so that "26,5 %" parses.
        var s = text.Trim().TrimEnd('%', ' ', '\u00a0').Trim();
        if (s.Length == 0)
            return false;
        // sv-SE goes first. Otherwise invariant thousands grouping would read "5,75" as 575.
        if (double.TryParse(s, NumberStyles.Any, SvCulture, out value))
            return true;
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            return true;
        // Last attempt: every comma becomes a decimal point.
        return double.TryParse(s.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Normaliserar inmatning till en eget-blockcell vid commit: text som kan tolkas som tal
    /// (sv-SE eller invariant, med eller utan %-suffix) returneras i invariant format,
    /// exempelvis blir både "5,75" och "5.75" till "5.75".
    /// Formler och övrig text returneras oförändrade.
    /// </summary>
    public static string NormalizePercentDecimalInputForCommit(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return text ?? "";
        var trimmed = text.Trim();
        // Formulas are checked before number parsing, so an expression is never rewritten as a
        // number.
        if (UserCellFormula.TryGetExpression(trimmed, out _))
            return text;
        if (TryParseDoubleLoose(trimmed, out var parsed))
            return parsed.ToString(CultureInfo.InvariantCulture);
        return text;
    }
}
