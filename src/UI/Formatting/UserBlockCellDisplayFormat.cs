using System;
using System.Globalization;
using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Formatting;

/// <summary>
/// Hur Eget-blockrutor renderas i cellerna: tal visas sv-SE-grupperade med valfritt
/// decimalantal och valfritt %-suffix (suffixet ingår inte i själva värdet).
///
/// Alignment-policy: cellens egen vänster-/högerjustering har företräde;
/// annars högerställs tal och text vänsterställs.
/// </summary>
public static class UserBlockCellDisplayFormat
{
    private static readonly CultureInfo SvCulture = CultureInfo.GetCultureInfo("sv-SE");

    /// <summary>Om cellen visas som tal: vald värdetyp gäller först, formler räknas som tal,
    /// annars avgör om det lagrade värdet kan tolkas som tal.</summary>
    public static bool IsNumberDisplay(UserBlockCell? cell)
    {
        // A null cell counts as text, so it is left-aligned.
        if (cell is null)
            return false;
        // An explicit value kind overrides the content. Formula and parse checks apply only when
        // neither Text nor Number is set.
        if (cell.ValueKind == UserBlockCellValueKind.Text)
            return false;
        if (cell.ValueKind == UserBlockCellValueKind.Number)
            return true;
        if (cell.IsFormula)
            return true;

        // With no kind set and no formula, only the stored text decides.
        return TryParseStoredNumber(cell.Value, out _);
    }

    /// <summary>Rutans horisontella justering: cellens val av vänster/höger gäller,
    /// annars högerställs tal och text vänsterställs.</summary>
    public static TextAlignment ResolveTextAlignment(UserBlockCell? cell)
    {
        // An explicit left or right alignment wins over number detection.
        if (cell?.HorizontalAlign == UserBlockCellHorizontalAlign.Left)
            return TextAlignment.Left;
        if (cell?.HorizontalAlign == UserBlockCellHorizontalAlign.Right)
            return TextAlignment.Right;

        return IsNumberDisplay(cell)
            ? TextAlignment.Right
            : TextAlignment.Left;
    }

    /// <summary>Textformat är valt om cellen är satt till text, eller om ingen typ
    /// är satt och cellen inte visas som tal.</summary>
    public static bool IsTextFormatSelected(UserBlockCell? cell)
        => cell?.ValueKind == UserBlockCellValueKind.Text
           || (cell?.ValueKind != UserBlockCellValueKind.Number && !IsNumberDisplay(cell));

    /// <summary>
    /// This mirrors IsTextFormatSelected. For any cell, null included, exactly one of the two is
    /// true.
    /// </summary>
    public static bool IsNumberFormatSelected(UserBlockCell? cell)
        => cell?.ValueKind == UserBlockCellValueKind.Number
           || (cell?.ValueKind != UserBlockCellValueKind.Text && IsNumberDisplay(cell));

    /// <summary>Literala rutor: t.ex. "4 000" / sv-SE-gruppering + suffix; text visas som den är.</summary>
    public static string FormatLiteral(UserBlockCell cell)
    {
        if (cell.ValueKind == UserBlockCellValueKind.Text)
            return cell.Value;
        // A Number cell whose text cannot be parsed falls through FormatNumber and is shown
        // unchanged.
        if (cell.ValueKind == UserBlockCellValueKind.Number || TryParseStoredNumber(cell.Value, out _))
            return FormatNumber(cell, cell.Value);
        return cell.Value;
    }

    /// <summary>Formelresultat: formateras enligt rutans presentationsval.</summary>
    public static string FormatComputedNumber(UserBlockCell cell, double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            return "";
        // The result passes through an invariant string so that formulas and literals share one
        // formatting path.
        return FormatNumber(cell,
            value.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Formaterar ett tal enligt cellens decimalantal (utan angivelse: heltal),
    /// sv-SE-grupperat eller med %-suffix. Text som inte kan tolkas som tal returneras oförändrad.
    /// </summary>
    private static string FormatNumber(UserBlockCell cell, string rawOrInvariant)
    {
        if (!TryParseStoredNumber(rawOrInvariant, out var number))
            return rawOrInvariant;
        // A missing decimal count means an integer. Zero or negative counts are treated the same
        // way.
        var dec = cell.DecimalPlaces ?? 0;
        if (cell.ShowPercentSuffix)
        {
            // The percent suffix is shown without grouping or scaling. With 2 decimals, 26.5
            // becomes "26,50 %".
            var pctFormat = dec <= 0 ? "0" : "0." + new string('0', dec);
            return number.ToString(pctFormat, SvCulture) + " %";
        }
        // With no decimals the amount format is reused, e.g. "4 000".
        if (dec <= 0)
            return SwedishCellNumberFormat.Amount(number);
        // "N" takes its decimal count from NumberDecimalDigits, so 2 decimals turn 4000 into "4
        // 000,00".
        var decFormat = (NumberFormatInfo)SvCulture.NumberFormat.Clone();
        decFormat.NumberGroupSeparator = " ";
        decFormat.NumberDecimalDigits = dec;
        return number.ToString("N", decFormat);
    }

    /// <summary>Tolkar Eget-blockcells lagrade text som tal, möjligen med % -suffix.</summary>
    public static bool TryParseStoredNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var s = text.Trim();
        // A suffix is removed here as well as in TryParseDoubleLoose, so "12 %" and "12" both give
        // 12.
        s = s.TrimEnd('%', ' ', '\u00a0').Trim();
        return SwedishCellNumberFormat.TryParseDoubleLoose(s, out value);
    }
}
