using Valravan.Welvoria.UI.Formatting;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>En rad i förhandsvisningen: årsvärden per kalenderår.</summary>
public sealed class PreviewRowViewModel : ViewModelBase
{
    private readonly IReadOnlyDictionary<int, double> _values;

    public PreviewRowViewModel(string label, IReadOnlyDictionary<int, double> values, PreviewValueUnit unit)
    {
        Label = label;
        _values = values;
        Unit = unit;
    }

    public string Label { get; }
    public PreviewValueUnit Unit { get; }

    /// <summary>Beloppsrader visas i tkr (kalkylatorns kr / 1000), ytrader i m².</summary>
    public string this[int year]
    {
        get
        {
            if (!_values.TryGetValue(year, out var v)) return "";
            return SwedishCellNumberFormat.Amount(Unit == PreviewValueUnit.Tkr ? v / 1000.0 : v);
        }
    }
}
