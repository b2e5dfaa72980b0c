/*
 * Builds a mismatch tooltip where the difference is app minus excel, so excel 100 and app 120 show
 * Diff: 20.
 */
namespace Valravan.Welvoria.UI.Formatting;

/// <summary>Tooltip vid avvikelse mellan Excel och app.</summary>
public static class GoldenMismatchTooltipFormat
{
    public static string Format(double excel, double app)
    {
        var d = app - excel;
        return $"Excel: {SwedishCellNumberFormat.Amount(excel)} | App: {SwedishCellNumberFormat.Amount(app)} | Diff: {SwedishCellNumberFormat.Amount(d)}";
    }
}
