/*
 * Holds the state of one pane in the main area: the sheet or chart it shows, its rows, header text
 * and colour, and flags that switch columns and chrome on or off. A chart takes precedence over
 * the sheet for the header, and the pane counts as empty only when neither is set. Header text and
 * background come from optional provider delegates given at construction, falling back to the
 * chart name or sheet label and a fixed grey brush. Most flags are computed from the selected
 * sheet's type or id, so the sheet setter raises each of them itself.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>
/// ViewModel som representerar en pane i huvudytan.
/// </summary>
public class GridPaneViewModel : ViewModelBase
{
    /// <summary>
    /// Set once by the constructor.
    /// </summary>
    int paneIndex;
    SheetViewModel? selectedSheet;
    ChartDefinition? selectedChart;
    bool isActive;
    bool showPreYearColumn;

    public int PaneIndex => paneIndex;

    /// <summary>Arket som visas i panen.</summary>
    public SheetViewModel? SelectedSheet
    {
        get => selectedSheet;
        set
        {
            // Uses Equals, while the chart setter compares references.
            if (Equals(selectedSheet, value))
                return;
            selectedSheet = value;
            // Every property derived from the sheet is raised here; a new derived property must be
            // added to this list or its binding will not update.
            OnPropertyChanged(nameof(SelectedSheet));
            OnPropertyChanged(nameof(PaneHeaderLabel));
            OnPropertyChanged(nameof(PaneHeaderChromeBrush));
            OnPropertyChanged(nameof(ShowDualFaceToggleColumn));
            OnPropertyChanged(nameof(ShowProcentkurvorCurveActionColumn));
            OnPropertyChanged(nameof(ShowAoRateCurveActionsColumn));
            OnPropertyChanged(nameof(ShowKvmTemplateColumns));
            OnPropertyChanged(nameof(ShowSummaColumn));
            OnPropertyChanged(nameof(ShowsEmptyContentPlaceholder));
            OnPropertyChanged(nameof(ShowPaneExportChrome));
            OnPropertyChanged(nameof(IsShowingDupont));
            OnPropertyChanged(nameof(IsShowingEgnaAnteckning));
        }
    }

    /// <summary>Visas i panen istället för <see cref="SelectedSheet"/>.</summary>
    public ChartDefinition? SelectedChart
    {
        get => selectedChart;
        set
        {
            // Assigning the same chart instance does nothing, so an in-place change to the chart
            // needs RaiseChartChanged.
            if (ReferenceEquals(selectedChart, value))
                return;
            selectedChart = value;
            OnPropertyChanged(nameof(SelectedChart));
            OnPropertyChanged(nameof(IsShowingChart));
            OnPropertyChanged(nameof(PaneHeaderLabel));
            OnPropertyChanged(nameof(PaneHeaderChromeBrush));
            OnPropertyChanged(nameof(ShowsEmptyContentPlaceholder));
            OnPropertyChanged(nameof(ShowPaneExportChrome));
        }
    }

    /// <summary>True i startläget innan användaren valt något från nav-trädet.</summary>
    public bool ShowsEmptyContentPlaceholder =>
        selectedChart == null && selectedSheet == null;

    /// <summary>Utskrift och export — inte i «tom» pane.</summary>
    public bool ShowPaneExportChrome => !ShowsEmptyContentPlaceholder;

    public bool IsShowingChart => selectedChart != null;

    /// <summary>
    /// Raises the chart-dependent properties without changing the selection, e.g. after the current
    /// chart was edited in place.
    /// </summary>
    public void RaiseChartChanged()
    {
        OnPropertyChanged(nameof(SelectedChart));
        OnPropertyChanged(nameof(IsShowingChart));
        OnPropertyChanged(nameof(PaneHeaderLabel));
        OnPropertyChanged(nameof(ShowsEmptyContentPlaceholder));
        OnPropertyChanged(nameof(ShowPaneExportChrome));
    }

    /// <summary>Rubrik i panen — diagramnamn eller arkets etikett.</summary>
    public string PaneHeaderLabel
    {
        get
        {
            // Order: chart name, then the provider's text for the sheet, then the sheet label,
            // then empty text.
            if (selectedChart != null)
                return selectedChart.Name;
            if (paneHeaderLabelProvider != null)
                return paneHeaderLabelProvider(selectedSheet);
            return selectedSheet?.Label ?? "";
        }
    }

    /// <summary>
    /// For a header provider whose result changed while the selection stayed the same.
    /// </summary>
    public void RaisePaneHeaderLabelChanged() => OnPropertyChanged(nameof(PaneHeaderLabel));

    /// <summary>
    /// Shared default background, a grey of RGB 200, 204, 208.
    /// </summary>
    private static readonly SolidColorBrush DefaultPaneHeaderChromeBrush = CreateFrozenBrush(200, 204, 208);

    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen so the single static brush is immutable and can be shared across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Bakgrund i pane-namnlisten.
    /// </summary>
    public Brush PaneHeaderChromeBrush =>
        paneHeaderChromeBrushProvider?.Invoke(selectedSheet) ?? DefaultPaneHeaderChromeBrush;

    public void RaisePaneHeaderChromeChanged() =>
        OnPropertyChanged(nameof(PaneHeaderChromeBrush));

    /// <summary>
    /// Visar en extra kolumn med föregående års belopp, per pane.
    /// </summary>
    public bool ShowPreYearColumn
    {
        get => showPreYearColumn;
        set => SetProperty(ref showPreYearColumn, value);
    }

    public bool IsActive
    {
        get => isActive;
        set => SetProperty(ref isActive, value);
    }

    /// <summary>
    /// Visa dubbla-ytor-togglen ⇄ i kolumnen helt till höger.
    /// Visas inte i samlingsvy, på balansräkningen, i procentkurvor-editorn eller i KVM-mallredigeraren.
    /// </summary>
    public bool ShowDualFaceToggleColumn =>
        SelectedSheet != null
        && !IsAggregatePresentation
        && SelectedSheet.SheetTypeId != "balansrakning"
        && !string.Equals(SelectedSheet.SheetTypeId, "procentkurvor_editor", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(SelectedSheet.SheetTypeId, "kvm_template_editor", StringComparison.OrdinalIgnoreCase);

    /// <summary>Aktiv när panen visar procentkurvor-editorn.</summary>
    public bool ShowProcentkurvorCurveActionColumn =>
        SelectedSheet != null
        && string.Equals(SelectedSheet.Sheet.Id, "__nav_procentkurvor__", StringComparison.Ordinal);

    /// <summary>Aktiv när panen visar KVM-mallarna.</summary>
    public bool ShowKvmTemplateColumns =>
        SelectedSheet != null
        && string.Equals(SelectedSheet.Sheet.Id, "__nav_kvm_mallar__", StringComparison.Ordinal);

    /// <summary>Aktiv när panen visar «Överblick»-fliken.</summary>
    public bool ShowSummaColumn =>
        SelectedSheet != null
        && string.Equals(SelectedSheet.SheetTypeId, "overblick", StringComparison.OrdinalIgnoreCase);

    /// <summary>Aktiv när panen visar «Dupont-modellen».</summary>
    public bool IsShowingDupont =>
        SelectedSheet != null
        && string.Equals(SelectedSheet.SheetTypeId, "dupont_modellen", StringComparison.OrdinalIgnoreCase);

    /// <summary>Pane visar «Egen anteckning» (<c>user_tab</c>).</summary>
    public bool IsShowingEgnaAnteckning =>
        SelectedSheet != null
        && string.Equals(SelectedSheet.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Set from outside and raises no notification of its own; the sheet setter re-raises it on
    /// each sheet change.
    /// </summary>
    public bool ShowAoRateCurveActionsColumn { get; set; }

    /// <summary>
    /// Samlingsvy — dubbla-ytor-togglen visas inte.
    /// </summary>
    public bool IsAggregatePresentation { get; set; }

    /// <summary>
    /// Rows currently shown in the pane.
    /// </summary>
    public ObservableCollection<RowViewModel> Rows { get; } = [];

    public GridPaneViewModel(
        int paneIndex,
        Func<SheetViewModel?, string>? paneHeaderLabelProvider = null,
        Func<SheetViewModel?, Brush>? paneHeaderChromeBrushProvider = null)
    {
        // Both providers may be null; the header then falls back to the built-in defaults.
        this.paneIndex = paneIndex;
        this.paneHeaderLabelProvider = paneHeaderLabelProvider;
        this.paneHeaderChromeBrushProvider = paneHeaderChromeBrushProvider;
    }

    /// <summary>
    /// Each receives the selected sheet, which may be null, and returns the header text or
    /// background.
    /// </summary>
    readonly Func<SheetViewModel?, string>? paneHeaderLabelProvider;
    readonly Func<SheetViewModel?, Brush>? paneHeaderChromeBrushProvider;
}
