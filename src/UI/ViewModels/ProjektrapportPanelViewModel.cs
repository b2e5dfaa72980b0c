/*
 * Mirrors a ProjektrapportConfig as a tree of editable view models: the panel holds one section
 * view model per config section, each section holds label choices and row items, and every row
 * item wraps one ProjektrapportRadSpec. Each edit changes those config objects in place and then
 * goes through the panel's NotifyConfigChanged, which tells the plan view model and asks WPF to
 * re-check command availability. Child view models keep a reference to the panel so they can read
 * CanEdit, reach the dialog service and report changes. The panel listens to the plan view model's
 * PropertyChanged so CanEdit bindings follow IsReadOnly. ProjektrapportVagnRowViewModel is
 * separate: a read-only grid row that formats per-year values as percent or amount.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Formatting;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>
/// Editor in the side panel for a project report sheet: name, filters, and the sections with their
/// labels and vagn rows. Edits go straight into the config and are saved through
/// <see cref="PlanViewModel.NotifyProjektrapportConfigChanged"/>.
/// </summary>
public sealed class ProjektrapportPanelViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Provides IsReadOnly, Plan, Model and the dialog service, and receives every config-changed
    /// and row-focus request from this panel.
    /// </summary>
    private readonly PlanViewModel _planVm;
    private readonly SheetViewModel _sheet;
    /// <summary>
    /// Its Sektioner list must stay index-aligned with the Sektioner collection, because moves and
    /// removals use one index for both lists.
    /// </summary>
    private readonly ProjektrapportConfig _config;
    /// <summary>
    /// The name is held here and sent out through SyncProjektrapportSheetLabel; the setter does not
    /// write it into the config.
    /// </summary>
    private string _reportName;
    private ProjektrapportSektionViewModel? _selectedSektion;
    private ProjektrapportRadItemViewModel? _selectedRad;

    public ProjektrapportPanelViewModel(PlanViewModel planVm, SheetViewModel sheet, ProjektrapportConfig config)
    {
        _planVm = planVm;
        _sheet = sheet;
        _config = config;
        _reportName = config.Name;
        // Built in the config's order, so index i in both lists refers to the same section.
        Sektioner = new ObservableCollection<ProjektrapportSektionViewModel>(
            config.Sektioner.Select(s => new ProjektrapportSektionViewModel(this, s)));
        // CanExecute is re-read when NotifyConfigChanged or a selection change calls
        // InvalidateRequerySuggested.
        AddSektionCommand = new RelayCommand(AddSektion, () => CanEdit);
        // The plan view model outlives the panel, so Dispose must drop this handler.
        _planVm.PropertyChanged += OnPlanPropertyChanged;
    }

    public ObservableCollection<ProjektrapportSektionViewModel> Sektioner { get; }

    public ICommand AddSektionCommand { get; }

    /// <summary>
    /// Every mutating member in these classes checks this first and quietly does nothing when the
    /// plan is read-only.
    /// </summary>
    public bool CanEdit => !_planVm.IsReadOnly;

    public string ReportName
    {
        get => _reportName;
        set
        {
            // Null becomes empty and surrounding spaces are removed, so "  Norr " is stored as
            // "Norr".
            var v = (value ?? "").Trim();
            // The displayed name changes even when it is empty or the plan is read-only; only the
            // sync to the sheet label is skipped, and an unchanged value syncs nothing.
            if (!SetProperty(ref _reportName, v) || string.IsNullOrEmpty(v) || !CanEdit)
                return;
            _planVm.SyncProjektrapportSheetLabel(_sheet.Sheet.Id, v);
        }
    }

    public bool InkluderaBaraValdaVagnar
    {
        get => _config.InkluderaBaraValdaVagnar;
        set
        {
            // The three filter flags follow one pattern: same value or read-only is a no-op;
            // otherwise write the config, raise the change, then notify.
            if (_config.InkluderaBaraValdaVagnar == value || !CanEdit)
                return;
            _config.InkluderaBaraValdaVagnar = value;
            OnPropertyChanged();
            NotifyConfigChanged();
        }
    }

    public bool DoljTommaRaderOchSektioner
    {
        get => _config.DoljTommaRaderOchSektioner;
        set
        {
            if (_config.DoljTommaRaderOchSektioner == value || !CanEdit)
                return;
            _config.DoljTommaRaderOchSektioner = value;
            OnPropertyChanged();
            NotifyConfigChanged();
        }
    }

    public bool InkluderaResultatForsaljningAo
    {
        get => _config.InkluderaResultatForsaljningAo;
        set
        {
            if (_config.InkluderaResultatForsaljningAo == value || !CanEdit)
                return;
            _config.InkluderaResultatForsaljningAo = value;
            OnPropertyChanged();
            NotifyConfigChanged();
        }
    }

    public ProjektrapportSektionViewModel? SelectedSektion
    {
        get => _selectedSektion;
        set
        {
            // Keeps IsSelected true on at most one section.
            if (ReferenceEquals(_selectedSektion, value))
                return;
            if (_selectedSektion != null)
                _selectedSektion.IsSelected = false;
            _selectedSektion = value;
            OnPropertyChanged();
            if (_selectedSektion != null)
                _selectedSektion.IsSelected = true;
            // A different selection can change which commands are enabled.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// One field for the whole panel, so at most one row across all sections shows as selected.
    /// </summary>
    private void SelectRad(ProjektrapportRadItemViewModel? rad)
    {
        if (_selectedRad != null)
            _selectedRad.IsSelected = false;
        _selectedRad = rad;
        if (_selectedRad != null)
            _selectedRad.IsSelected = true;
    }

    internal void SelectSektionFromBrickaClick(ProjektrapportSektionViewModel sektion)
    {
        SelectedSektion = sektion;
        SelectRad(null);
        // The focus key for a section with id "s1" is "__pr_sektion_s1__".
        _planVm.RequestProjektrapportRowFocus("__pr_sektion_" + sektion.Id + "__");
    }

    internal void SelectRadFromBrickaClick(ProjektrapportRadItemViewModel rad)
    {
        // Selecting the owning section first keeps the section and row highlights consistent.
        SelectedSektion = rad.Owner;
        SelectRad(rad);
        // A row "r7" in section "s1" gives the key "__pr_rad_s1_r7__".
        _planVm.RequestProjektrapportRowFocus($"__pr_rad_{rad.Owner.Id}_{rad.VagnRowId}__");
    }

    internal void SetAllSektionerExpanded(bool expanded)
    {
        foreach (var sektion in Sektioner)
            sektion.IsExpanded = expanded;
    }

    public void MoveSektion(int fromIndex, int toIndex)
    {
        // _config.Sektioner and Sektioner are kept index-aligned, so both move the same way.
        if (!CanEdit || fromIndex == toIndex)
            return;
        // Out-of-range indices are ignored rather than thrown on.
        if (fromIndex < 0 || fromIndex >= _config.Sektioner.Count || toIndex < 0 || toIndex >= _config.Sektioner.Count)
            return;
        // Remove-then-insert matches ObservableCollection.Move: with [A,B,C] and 0→2, removing A
        // gives [B,C] and inserting at 2 gives [B,C,A].
        var spec = _config.Sektioner[fromIndex];
        _config.Sektioner.RemoveAt(fromIndex);
        _config.Sektioner.Insert(toIndex, spec);
        Sektioner.Move(fromIndex, toIndex);
        // The moved section becomes the selection so it stays highlighted at its new place.
        SelectedSektion = Sektioner[toIndex];
        NotifyConfigChanged();
    }

    internal void RemoveSektion(ProjektrapportSektionViewModel sektion)
    {
        if (!CanEdit)
            return;
        // The index in the view-model list is also used for the config list, relying on their
        // alignment.
        var idx = Sektioner.IndexOf(sektion);
        if (idx < 0)
            return;
        _config.Sektioner.RemoveAt(idx);
        Sektioner.RemoveAt(idx);
        if (ReferenceEquals(_selectedSektion, sektion))
            SelectedSektion = Sektioner.Count > 0 ? Sektioner[Math.Min(idx, Sektioner.Count - 1)] : null;
        NotifyConfigChanged();
    }

    /// <summary>
    /// Rows kept in the picker keep their place and column choice; newly picked rows are appended
    /// in the picker's order. A cancelled picker (null) leaves the section unchanged.
    /// </summary>
    internal void OpenRadValjare(ProjektrapportSektionViewModel sektion)
    {
        // Without a plan and model the picker cannot be built, so nothing happens.
        if (!CanEdit || _planVm.Plan == null || _planVm.Model == null)
            return;
        var spec = sektion.Sektion;
        var picked = _planVm.DialogService.ShowProjektrapportRadValjare(
            _planVm.Model,
            _planVm.Plan,
            spec.Rader.Select(r => r.VagnRowId).ToList());
        if (picked == null)
            return;
        // Ids are compared ordinally here and in the append loop.
        var keep = new HashSet<string>(picked, StringComparer.Ordinal);
        // With existing rows [a, b, c] and picked [c, d, a], the kept rows are [a, c] in their old
        // order and d is appended, giving [a, c, d]; an id picked twice is added only once.
        var rader = spec.Rader.Where(r => keep.Contains(r.VagnRowId)).ToList();
        foreach (var id in picked)
        {
            if (!rader.Any(r => string.Equals(r.VagnRowId, id, StringComparison.Ordinal)))
                rader.Add(new ProjektrapportRadSpec { VagnRowId = id });
        }

        // RefreshRader rebuilds every row view model, so their selection and drag state start
        // fresh.
        spec.Rader = rader;
        sektion.RefreshRader();
        NotifyConfigChanged();
    }

    internal void NotifyConfigChanged()
    {
        // Every edit in the panel, sections and rows reaches the plan view model through this one
        // method.
        _planVm.NotifyProjektrapportConfigChanged();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>The plan's labels in their sort order, checked where the section uses them.</summary>
    internal IEnumerable<(string Id, string Name, bool IsSelected)> EtikettChoices(ProjektrapportSektion sektion) =>
        (_planVm.Plan?.Etiketter ?? new List<EtikettDefinition>())
        .OrderBy(e => e.SortOrder)
        .Select(e => (e.Id, e.Name, sektion.EtikettIds.Contains(e.Id)));

    /// <summary>Row label as the report grid shows it: the vagn row's own label, else its registry name.</summary>
    internal string ResolveRadLabel(string vagnRowId)
    {
        var model = _planVm.Model;
        var plan = _planVm.Plan;
        if (model == null || plan == null)
            return vagnRowId;
        var def = OverblickValdaVagnarViewModel.FindVagnRowDefinition(model, vagnRowId);
        // A blank or whitespace label on the definition falls back to the name registry; without a
        // model or plan the raw id is returned.
        return !string.IsNullOrWhiteSpace(def?.Label) ? def.Label : NameRegistry.Build(model, plan).GetRowLabel(vagnRowId);
    }

    private void AddSektion()
    {
        if (!CanEdit)
            return;
        var spec = new ProjektrapportSektion();
        // The config gets the new section before the view model is created, keeping both lists
        // aligned at the end.
        _config.Sektioner.Add(spec);
        var vm = new ProjektrapportSektionViewModel(this, spec);
        Sektioner.Add(vm);
        SelectedSektion = vm;
        NotifyConfigChanged();
    }

    private void OnPlanPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsReadOnly matters here, re-raised as CanEdit so bound controls update.
        if (e.PropertyName == nameof(PlanViewModel.IsReadOnly))
            OnPropertyChanged(nameof(CanEdit));
    }

    public void Dispose()
    {
        // Removes the handler added in the constructor.
        _planVm.PropertyChanged -= OnPlanPropertyChanged;
    }
}

/// <summary>
/// One section: the labels that pick its vagnar and the vagn rows it shows. With
/// <see cref="FleraEtiketter"/> off only one label can be checked, since the filter then uses the
/// first id only.
/// </summary>
public sealed class ProjektrapportSektionViewModel : ViewModelBase
{
    private readonly ProjektrapportPanelViewModel _owner;
    private bool _isDragOver;
    private bool _isExpanded = true;
    private bool _isSelected;
    /// <summary>
    /// Set while KeepOnlyEtikett unchecks labels, so each uncheck does not run SyncEtikettIds and
    /// notify on its own.
    /// </summary>
    private bool _suppressEtikettNotify;

    public ProjektrapportSektionViewModel(ProjektrapportPanelViewModel owner, ProjektrapportSektion sektion)
    {
        _owner = owner;
        Sektion = sektion;
        // Built once here, so it holds the plan's labels as they were when this view model was
        // made.
        Etiketter = owner.EtikettChoices(sektion).Select(CreateEtikettRow).ToList();
        Rader = new ObservableCollection<ProjektrapportRadItemViewModel>();
        RefreshRader();
        // Remove and pick delegate to the panel, which owns both the config list and the dialog.
        RemoveCommand = new RelayCommand(() => _owner.RemoveSektion(this), () => _owner.CanEdit);
        ValjRaderCommand = new RelayCommand(() => _owner.OpenRadValjare(this), () => _owner.CanEdit);
    }

    internal ProjektrapportSektion Sektion { get; }

    public string Id => Sektion.Id;

    public IReadOnlyList<ProjektrapportEtikettRowViewModel> Etiketter { get; }

    public ObservableCollection<ProjektrapportRadItemViewModel> Rader { get; }

    public ICommand RemoveCommand { get; }

    public ICommand ValjRaderCommand { get; }

    /// <summary>Rubriken som rapporten visar, t.ex. «NORR, SÖDER».</summary>
    public string Rubrik => ProjektrapportFilter.FormateraSektionsRubrik(
        Etiketter.Where(e => e.IsSelected).Select(e => e.Name).ToList());

    public bool FleraEtiketter
    {
        get => Sektion.FleraEtiketter;
        set
        {
            if (Sektion.FleraEtiketter == value || !_owner.CanEdit)
                return;
            Sektion.FleraEtiketter = value;
            OnPropertyChanged();
            // Back to one label: only the first checked one stays, as the filter would use.
            if (!value)
                KeepOnlyEtikett(Etiketter.FirstOrDefault(e => e.IsSelected));
            // Also runs when switching on, rewriting the ids in sort order and saving.
            SyncEtikettIds();
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (!SetProperty(ref _isExpanded, value))
                return;
            OnPropertyChanged(nameof(CollapseGlyph));
            OnPropertyChanged(nameof(CollapseToolTip));
        }
    }

    public string CollapseGlyph => IsExpanded ? "\uE70E" : "\uE70D";

    public string CollapseToolTip =>
        IsExpanded ? "Dölj sektion (Ctrl+klick: dölj alla sektioner)" : "Visa sektion (Ctrl+klick: visa alla sektioner)";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsDragOver
    {
        get => _isDragOver;
        set => SetProperty(ref _isDragOver, value);
    }

    public void MoveRad(int fromIndex, int toIndex)
    {
        // Sektion.Rader and Rader are kept index-aligned.
        if (!_owner.CanEdit || fromIndex == toIndex)
            return;
        // Same bounds check and remove-then-insert as the panel's MoveSektion, applied to the row
        // lists.
        if (fromIndex < 0 || fromIndex >= Sektion.Rader.Count || toIndex < 0 || toIndex >= Sektion.Rader.Count)
            return;
        var spec = Sektion.Rader[fromIndex];
        Sektion.Rader.RemoveAt(fromIndex);
        Sektion.Rader.Insert(toIndex, spec);
        Rader.Move(fromIndex, toIndex);
        _owner.NotifyConfigChanged();
    }

    internal void RemoveRad(ProjektrapportRadItemViewModel rad)
    {
        if (!_owner.CanEdit)
            return;
        // The view-model index is used for Sektion.Rader as well, relying on their alignment.
        var idx = Rader.IndexOf(rad);
        if (idx < 0)
            return;
        Sektion.Rader.RemoveAt(idx);
        Rader.RemoveAt(idx);
        _owner.NotifyConfigChanged();
    }

    internal void RefreshRader()
    {
        Rader.Clear();
        // Each label is resolved again, so renamed rows show their current name after a refresh.
        foreach (var spec in Sektion.Rader)
            Rader.Add(new ProjektrapportRadItemViewModel(this, _owner, spec, _owner.ResolveRadLabel(spec.VagnRowId)));
    }

    private ProjektrapportEtikettRowViewModel CreateEtikettRow((string Id, string Name, bool IsSelected) e)
    {
        ProjektrapportEtikettRowViewModel? row = null;
        // The lambda captures the variable, so it sees the constructed row once this assignment
        // has completed.
        row = new ProjektrapportEtikettRowViewModel(e.Id, e.Name, e.IsSelected, () => OnEtikettChanged(row!));
        return row;
    }

    private void OnEtikettChanged(ProjektrapportEtikettRowViewModel row)
    {
        if (_suppressEtikettNotify)
            return;
        // In one-label mode checking a label unchecks the rest; unchecking just syncs.
        if (!FleraEtiketter && row.IsSelected)
            KeepOnlyEtikett(row);
        SyncEtikettIds();
    }

    private void KeepOnlyEtikett(ProjektrapportEtikettRowViewModel? keep)
    {
        // The flag brackets the loop so the callbacks fired by unchecking are ignored; passing
        // null unchecks every label.
        _suppressEtikettNotify = true;
        foreach (var e in Etiketter)
        {
            if (!ReferenceEquals(e, keep))
                e.IsSelected = false;
        }

        _suppressEtikettNotify = false;
    }

    private void SyncEtikettIds()
    {
        // The ids follow the labels' sort order, so in one-label mode the checked label is first.
        Sektion.EtikettIds.Clear();
        // Iterating Etiketter, which is in sort order, puts the first checked label first in
        // EtikettIds.
        foreach (var e in Etiketter.Where(e => e.IsSelected))
            Sektion.EtikettIds.Add(e.Id);
        // Rubrik is derived from the checked labels, so it changes with them.
        OnPropertyChanged(nameof(Rubrik));
        _owner.NotifyConfigChanged();
    }
}

/// <summary>One vagn row of a section and its column choice.</summary>
public sealed class ProjektrapportRadItemViewModel : ViewModelBase
{
    private readonly ProjektrapportPanelViewModel _panel;
    private readonly ProjektrapportRadSpec _spec;
    private bool _isDragOver;
    private bool _isSelected;

    public ProjektrapportRadItemViewModel(
        ProjektrapportSektionViewModel owner,
        ProjektrapportPanelViewModel panel,
        ProjektrapportRadSpec spec,
        string label)
    {
        Owner = owner;
        _panel = panel;
        _spec = spec;
        Label = label;
        // The row removes itself through its section, which keeps both row lists aligned.
        RemoveCommand = new RelayCommand(() => Owner.RemoveRad(this), () => _panel.CanEdit);
    }

    public ProjektrapportSektionViewModel Owner { get; }

    public string VagnRowId => _spec.VagnRowId;

    public string Label { get; }

    public ICommand RemoveCommand { get; }

    /// <summary>Only true is acted on, so the radio pair's unchecking does nothing.</summary>
    public bool IsAllaArMedVarden
    {
        get => _spec.KolumnLage == ProjektrapportKolumnLage.AllaArMedVarden;
        set => SetKolumnLage(value, ProjektrapportKolumnLage.AllaArMedVarden);
    }

    public bool IsForstaAretMedVarde
    {
        get => _spec.KolumnLage == ProjektrapportKolumnLage.ForstaAretMedVarde;
        set => SetKolumnLage(value, ProjektrapportKolumnLage.ForstaAretMedVarde);
    }

    /// <summary>Unique per row, so the column choices of different rows form separate groups.</summary>
    public string KolumnGroupName => Owner.Id + "_" + VagnRowId;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsDragOver
    {
        get => _isDragOver;
        set => SetProperty(ref _isDragOver, value);
    }

    private void SetKolumnLage(bool value, ProjektrapportKolumnLage lage)
    {
        // Unchecking (false), read-only or the same choice changes nothing.
        if (!value || !_panel.CanEdit || _spec.KolumnLage == lage)
            return;
        _spec.KolumnLage = lage;
        // Both flags are raised, since setting one position turns the other off.
        OnPropertyChanged(nameof(IsAllaArMedVarden));
        OnPropertyChanged(nameof(IsForstaAretMedVarde));
        _panel.NotifyConfigChanged();
    }
}

/// <summary>
/// Read-only report row for one vagn: the vagn's name and the column-filtered values of one vagn
/// row (null = empty cell).
/// </summary>
public sealed class ProjektrapportVagnRowViewModel : RowViewModel
{
    private readonly string _vagnLabel;
    private readonly IReadOnlyDictionary<int, decimal?> _values;
    private readonly bool _isPercent;

    public ProjektrapportVagnRowViewModel(
        string vagnSheetId,
        string vagnLabel,
        RowDefinition definition,
        PlanState plan,
        NameRegistry names,
        int[] years,
        IReadOnlyDictionary<int, decimal?> values)
        : base(vagnSheetId, definition, plan, names, years, false, null, true, "projektrapport")
    {
        _vagnLabel = vagnLabel;
        _values = values;
        // A Display of "percent" in any letter case selects percent formatting for every year.
        _isPercent = string.Equals(definition.Display, "percent", StringComparison.OrdinalIgnoreCase);
        IsProjektrapportVagnRow = true;
        // Indents the vagn name two levels under its section and row headings.
        LabelIndentLevel = 2;
    }

    public override string Label => _vagnLabel;

    public override string GetYearDisplay(int year)
    {
        // A missing year and a null value both give an empty cell.
        if (!_values.TryGetValue(year, out var value) || !value.HasValue)
            return "";
        return _isPercent
            ? SwedishCellNumberFormat.Percent((double)value.Value)
            : SwedishCellNumberFormat.Amount((double)value.Value);
    }

    /// <summary>
    /// Printing uses the same text as the screen.
    /// </summary>
    public override string GetYearPrintValue(int year) => GetYearDisplay(year);
}
