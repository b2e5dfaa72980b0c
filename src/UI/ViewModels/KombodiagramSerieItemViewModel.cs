/*
 * Holds the editable state of one series in a combo chart panel and reports user edits back to the
 * owning panel. The setters for heading, chart type and axis store the new value and call the
 * owner's OnSeriesEdited, but only when the value actually changed. ApplyPicker instead overwrites
 * every field at once and raises change notifications without telling the owner. The remove and
 * row-picker commands hand this item to the owner and are enabled by the owner's CanEdit flag.
 */
using System.Windows.Input;

namespace Valravan.Welvoria.UI.ViewModels;

public sealed class KombodiagramSerieItemViewModel : ViewModelBase
{
    private readonly KombodiagramPanelViewModel _owner;
    private string _seriesRubrik;
    private string _selectedChartType;
    private string _selectedAxis;
    private bool _isExpanded = true;

    public string[] ChartTypeOptions { get; } = new[] { "Stapel", "Linje" };

    public string[] AxisOptions { get; } = new[] { "Vänster Y", "Höger Y" };

    public KombodiagramSerieItemViewModel(
        KombodiagramPanelViewModel owner,
        string sheetId,
        string rowId,
        string rowLabel,
        string displayLabel,
        string seriesRubrik,
        bool isPercent,
        string selectedChartType,
        string selectedAxis,
        bool isExpanded = true)
    {
        _owner = owner;
        SheetId = sheetId;
        RowId = rowId;
        RowLabel = rowLabel;
        DisplayLabel = displayLabel;
        IsPercent = isPercent;
        _seriesRubrik = seriesRubrik;
        _selectedChartType = selectedChartType;
        _selectedAxis = selectedAxis;
        _isExpanded = isExpanded;
        // CanExecute reads _owner.CanEdit each time it is queried, so both commands follow the
        // owner's edit state without this item tracking it.
        RemoveCommand = new RelayCommand(Remove, () => _owner.CanEdit);
        OpenRadValjareCommand = new RelayCommand(OpenRadValjare, () => _owner.CanEdit);
    }

    /// <summary>Om seriens data-rad är expanderad. Egenskapen gäller per serie.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // The glyph and tooltip are derived from IsExpanded, so they are re-announced only
            // when SetProperty reports a real change.
            if (!SetProperty(ref _isExpanded, value))
                return;
            OnPropertyChanged(nameof(CollapseGlyph));
            OnPropertyChanged(nameof(CollapseToolTip));
        }
    }

    public string CollapseGlyph => IsExpanded ? "\uE70E" : "\uE70D";

    public string CollapseToolTip =>
        IsExpanded ? "Dölj rad (Ctrl+klick: dölj alla rader)" : "Visa rad (Ctrl+klick: visa alla rader)";

    public string SheetId { get; private set; }
    public string RowId { get; private set; }
    public string RowLabel { get; private set; }
    public string DisplayLabel { get; private set; }
    public bool IsPercent { get; private set; }

    public ICommand RemoveCommand { get; }
    public ICommand OpenRadValjareCommand { get; }

    public string SeriesRubrik
    {
        get => _seriesRubrik;
        set
        {
            // Null is stored as an empty string, so the heading is never null after a set, and an
            // unchanged value does not notify the owner.
            if (!SetProperty(ref _seriesRubrik, value ?? ""))
                return;
            _owner.OnSeriesEdited();
        }
    }

    public string SelectedChartType
    {
        get => _selectedChartType;
        set
        {
            // Blank or whitespace values are ignored and the previous choice is kept. An unchanged
            // value also returns before the owner is told.
            if (string.IsNullOrWhiteSpace(value) || !SetProperty(ref _selectedChartType, value))
                return;
            _owner.OnSeriesEdited();
        }
    }

    public string SelectedAxis
    {
        get => _selectedAxis;
        set
        {
            // Follows the same rule as SelectedChartType: blank or unchanged values neither update
            // the field nor notify the owner.
            if (string.IsNullOrWhiteSpace(value) || !SetProperty(ref _selectedAxis, value))
                return;
            _owner.OnSeriesEdited();
        }
    }

    /// <summary>
    /// Writes the backing fields directly instead of going through the setters, so OnSeriesEdited
    /// is not called and blank chart type or axis values are taken as given. Each property then
    /// gets its own change notification.
    /// </summary>
    internal void ApplyPicker(string sheetId, string rowId, string rowLabel, string displayLabel, bool isPercent, string seriesRubrik, string chartType, string axis)
    {
        SheetId = sheetId;
        RowId = rowId;
        RowLabel = rowLabel;
        DisplayLabel = displayLabel;
        IsPercent = isPercent;
        _seriesRubrik = seriesRubrik;
        _selectedChartType = chartType;
        _selectedAxis = axis;
        OnPropertyChanged(nameof(SheetId));
        OnPropertyChanged(nameof(RowId));
        OnPropertyChanged(nameof(RowLabel));
        OnPropertyChanged(nameof(DisplayLabel));
        OnPropertyChanged(nameof(IsPercent));
        OnPropertyChanged(nameof(SeriesRubrik));
        OnPropertyChanged(nameof(SelectedChartType));
        OnPropertyChanged(nameof(SelectedAxis));
    }

    private void Remove() => _owner.RemoveSerie(this);

    private void OpenRadValjare() => _owner.OpenRadValjare(this);
}
