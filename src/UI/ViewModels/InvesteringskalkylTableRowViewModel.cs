/*
 * Holds one labelled table row whose cells are looked up by calendar year. Any year missing from
 * the supplied dictionary shows a dash.
 */
namespace Valravan.Welvoria.UI.ViewModels;

public sealed class InvesteringskalkylTableRowViewModel
{
    public InvesteringskalkylTableRowViewModel(
        string label,
        IReadOnlyDictionary<int, string> values,
        bool isBold = false)
    {
        Label = label;
        _values = values;
        IsBold = isBold;
    }

    public string Label { get; }
    public bool IsBold { get; }
    public string this[int year] => _values.TryGetValue(year, out var value) ? value : "—";

    private readonly IReadOnlyDictionary<int, string> _values;
}
