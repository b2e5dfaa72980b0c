/*
 * Loads a chart's row references into series item view models, resolving display labels for each.
 * Every series edit calls back into OnSeriesEdited, whether it is a removal, a picker result or an
 * added series. OnSeriesEdited rebuilds the whole RowReferences list in Series order and saves the
 * chart through the PlanViewModel. Chart type and axis are held as display strings and mapped to
 * enums only when saving. Edits are ignored while the plan is read-only.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>
/// Panel for a combined chart: its name and its series. Every series edit rewrites the chart's row
/// references from <see cref="Series"/> and saves through <see cref="PlanViewModel.UpdateChart"/>.
/// </summary>
public sealed class KombodiagramPanelViewModel : ViewModelBase
{
    /// <summary>
    /// These strings are also the values of SelectedChartType and SelectedAxis; both mappings in
    /// this class compare against them exactly.
    /// </summary>
    private const string Linje = "Linje";
    private const string Stapel = "Stapel";
    private const string HogerY = "Höger Y";
    private const string VansterY = "Vänster Y";

    private readonly PlanViewModel _planVm;
    private readonly ChartDefinition _chart;
    private string _chartName;

    public KombodiagramPanelViewModel(PlanViewModel planVm, ChartDefinition chart)
    {
        _planVm = planVm;
        _chart = chart;
        _chartName = chart.Name ?? "";
        // Series starts in RowReferences order, and saving writes them back in Series order, so
        // reordering Series reorders the chart.
        Series = new ObservableCollection<KombodiagramSerieItemViewModel>(chart.RowReferences.Select(CreateSerieItem));
        // CanExecute reads CanEdit on each query, so the command follows the plan's read-only
        // state.
        AddSerieCommand = new RelayCommand(AddSerie, () => CanEdit);
    }

    public ObservableCollection<KombodiagramSerieItemViewModel> Series { get; }

    public ICommand AddSerieCommand { get; }

    public bool CanEdit => !_planVm.IsReadOnly;

    public string ChartName
    {
        get => _chartName;
        set
        {
            // Same rule as the quick chart panel: a blank name stays in the box but is not stored.
            var next = (value ?? "").Trim();
            if (!SetProperty(ref _chartName, next) || string.IsNullOrWhiteSpace(next) || !CanEdit)
                return;
            _chart.Name = next;
            _planVm.UpdateChart(_chart);
            _planVm.NotifyKombodiagramPanelTitleChanged();
        }
    }

    internal void OnSeriesEdited()
    {
        if (!CanEdit)
            return;
        // The whole list is replaced each time. Any type other than Linje becomes Bar, any axis
        // other than Höger Y becomes Left, and a blank heading is stored as null.
        _chart.RowReferences = Series.Select(s => new ChartRowReference
        {
            SheetId = s.SheetId,
            RowId = s.RowId,
            SeriesChartType = s.SelectedChartType == Linje ? ChartType.Line : ChartType.Bar,
            Axis = s.SelectedAxis == HogerY ? ChartAxis.Right : ChartAxis.Left,
            SeriesRubrik = string.IsNullOrWhiteSpace(s.SeriesRubrik) ? null : s.SeriesRubrik.Trim(),
        }).ToList();
        _planVm.UpdateChart(_chart);
    }

    internal void RemoveSerie(KombodiagramSerieItemViewModel serie)
    {
        // Remove returns false for a series not in the collection, in which case nothing is saved.
        if (!CanEdit || !Series.Remove(serie))
            return;
        OnSeriesEdited();
    }

    /// <summary>
    /// A new row replaces the series' source and its own heading; percent rows go to the right
    /// (percent) axis, amount rows to the left.
    /// </summary>
    internal void OpenRadValjare(KombodiagramSerieItemViewModel serie)
    {
        if (!CanEdit || _planVm.Plan == null || _planVm.Model == null)
            return;
        // The series' current sheet and row are passed in, while AddSerie passes null for both.
        var result = _planVm.DialogService.ShowKombodiagramRadValjare(_planVm.Model, _planVm.Plan, serie.SheetId, serie.RowId);
        if (result == null)
            return;
        // The chart type is kept, but the heading is cleared and the axis is reset from the new
        // row's percent flag.
        serie.ApplyPicker(result.SheetId, result.RowId, result.Label, $"{result.SheetLabel} · {result.Label}",
            result.IsPercent, "", serie.SelectedChartType, result.IsPercent ? HogerY : VansterY);
        OnSeriesEdited();
    }

    internal void SetAllSeriesExpanded(bool expanded)
    {
        foreach (var serie in Series)
            serie.IsExpanded = expanded;
    }

    private void AddSerie()
    {
        if (!CanEdit || _planVm.Plan == null || _planVm.Model == null)
            return;
        var result = _planVm.DialogService.ShowKombodiagramRadValjare(_planVm.Model, _planVm.Plan, null, null);
        if (result == null)
            return;
        // A new series defaults to Stapel; for example, a percent row becomes a bar on Höger Y.
        Series.Add(new KombodiagramSerieItemViewModel(this, result.SheetId, result.RowId, result.Label,
            $"{result.SheetLabel} · {result.Label}", "", result.IsPercent, Stapel, result.IsPercent ? HogerY : VansterY));
        OnSeriesEdited();
    }

    private KombodiagramSerieItemViewModel CreateSerieItem(ChartRowReference rowRef)
    {
        // The labels are looked up the way the row picker builds them: sheet type label and the
        // row's own label, else its registry name, else the raw id.
        var sheet = _planVm.Plan?.Sheets.FirstOrDefault(s => s.Id == rowRef.SheetId);
        var model = _planVm.Model;
        // If the sheet is not found, the raw SheetId and RowId serve as labels and the series
        // counts as non-percent.
        var sheetLabel = sheet?.Label ?? rowRef.SheetId;
        var rowLabel = rowRef.RowId;
        var isPercent = false;
        if (sheet != null && model != null)
        {
            if (model.SheetTypes.TryGetValue(sheet.SheetTypeId, out var typeDef) && !string.IsNullOrWhiteSpace(typeDef.Label))
                sheetLabel = typeDef.Label;
            // The lookup takes the first row with this id from all effective sections; it yields
            // null when there are no sections or no such row.
            var rowDef = TableStructureLayoutCatalog.GetEffectiveSectionsForSheetType(model, sheet.SheetTypeId)?
                .SelectMany(sec => sec.Rows)
                .FirstOrDefault(r => r.Id == rowRef.RowId);
            // Plan is non-null here because the sheet was found in it.
            rowLabel = !string.IsNullOrWhiteSpace(rowDef?.Label)
                ? rowDef.Label.Trim()
                : NameRegistry.Build(model, _planVm.Plan!).GetRowLabel(rowRef.RowId);
            // A missing row or Display value gives false.
            isPercent = string.Equals(rowDef?.Display, "percent", StringComparison.OrdinalIgnoreCase);
        }

        // The reverse mapping: Line gives Linje and anything else Stapel; Right gives Höger Y and
        // anything else Vänster Y.
        return new KombodiagramSerieItemViewModel(this, rowRef.SheetId, rowRef.RowId, rowLabel, $"{sheetLabel} · {rowLabel}",
            rowRef.SeriesRubrik ?? "", isPercent,
            rowRef.SeriesChartType == ChartType.Line ? Linje : Stapel,
            rowRef.Axis == ChartAxis.Right ? HogerY : VansterY);
    }
}
