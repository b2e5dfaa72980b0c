/*
 * Holds a cell's numeric result together with an error code, so a failed parse or computation is
 * carried as a value rather than thrown. Error results keep 0.0 as their number.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel
{
    /// <summary>
    /// A value computed from a cell or row, carrying both the numeric result and any errors.
    /// </summary>
    public readonly record struct CellValue(double Value, CellError Error = CellError.None)
    {
        public static CellValue FromNumber(double value) => new(value);
        public static CellValue Zero => new(0);
        public static CellValue WithError(CellError error) => new(0.0, error);
        /// <summary>
        /// Blank input counts as zero, not as an error. Otherwise the parsers are tried in a fixed
        /// order, and the first one that succeeds wins.
        /// </summary>
        public static CellValue FromInput(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Zero;
            // Non-breaking and narrow no-break spaces become plain spaces, so the space-stripping
            // fallback below can remove them.
            var t = text.Trim().Replace('\u00A0', ' ').Replace('\u202F', ' ');
            // Comma-only text goes to sv-SE first because the invariant parser with
            // NumberStyles.Any treats the comma as a thousands separator: "1,5" becomes 1.5 here,
            // but would be 15 invariantly.
            if ((t.Contains(',') && !t.Contains('.')) && double.TryParse(t,
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("sv-SE"), out var parsedComma)) return FromNumber(parsedComma);
            if (double.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedInv)) return FromNumber(parsedInv);
            if (double.TryParse(t, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("sv-SE"), out var parsedSv)) return FromNumber(parsedSv);
            // The last attempt drops grouping spaces, so "1 234.5" parses as 1234.5.
            if (t.Contains(' ') && double.TryParse(t.Replace(" ", ""), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedSpaced)) return FromNumber(parsedSpaced);
            return WithError(CellError.InvalidNumber);
        }
        public bool HasError => Error != CellError.None;
    }
}
