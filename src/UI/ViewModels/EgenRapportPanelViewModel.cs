/*
 * Edits the configuration of a custom report sheet. It keeps two parallel lists in step, matched
 * by index: the config's Rader specs and the Rader item view models. Each edit checks that the
 * plan is not read-only, changes the config object directly, then calls NotifyConfigChanged so the
 * plan view model can react and commands are requeried. The report type sets the mode. In scenario
 * mode only reference rows are allowed and new rows come from the row picker dialog; otherwise new
 * rows start as empty references. Scenario checkboxes mirror the config's ScenarioIds, which are
 * pruned when scenarios are no longer among the plan's user scenarios.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>Editor i ark-panelen för ett Egen rapport-blad (rapporttypslåst i denna version).</summary>
public sealed class EgenRapportPanelViewModel : ViewModelBase
{
    private readonly PlanViewModel _planVm;
    private readonly SheetViewModel _sheet;
    private readonly EgenRapportConfig _config;
    private string _reportName;
    private EgenRapportRadItemViewModel? _selectedRad;

    public EgenRapportPanelViewModel(PlanViewModel planVm, SheetViewModel sheet, EgenRapportConfig config)
    {
        _planVm = planVm;
        _sheet = sheet;
        _config = config;
        _reportName = config.Name;

        Rader = new ObservableCollection<EgenRapportRadItemViewModel>();
        ScenarioOptions = new ObservableCollection<EgenRapportScenarioOptionViewModel>();

        // Rows are built once here and then edited in place; scenario options are rebuilt later by
        // RefreshScenarioOptionsFromPlan.
        RefreshRadRows();
        RefreshScenarioOptions();

        // The command is enabled only while CanEdit holds; the InvalidateRequerySuggested calls in
        // this class keep that state current.
        AddRadCommand = new RelayCommand(AddRad, () => CanEdit);
    }

    public ObservableCollection<EgenRapportRadItemViewModel> Rader { get; }
    public ObservableCollection<EgenRapportScenarioOptionViewModel> ScenarioOptions { get; }

    public bool CanEdit => !_planVm.IsReadOnly;

    /// <summary>
    /// EjVald counts as current-scenario mode, so a report with no type set behaves like "Aktuellt
    /// scenario".
    /// </summary>
    public bool IsAktuelltScenarioMode =>
        _config.Rapporttyp is EgenRapportRapporttyp.EjVald or EgenRapportRapporttyp.AktuelltScenario;

    public bool IsScenarioMode => !IsAktuelltScenarioMode;

    public string RapporttypLabel => _config.Rapporttyp switch
    {
        EgenRapportRapporttyp.AktuelltScenario => "Aktuellt scenario",
        EgenRapportRapporttyp.RadPerScenario or EgenRapportRapporttyp.ScenarioPerRad => "Sparade scenarier",
        _ => "Ej vald"
    };

    public string RapporttypLockTooltip =>
        "Aktuellt scenario respektive sparade scenarier väljs när rapporten skapas och kan inte ändras.";

    /// <summary>
    /// Together with IsGrupperingPerScenario this acts as a radio pair. Only setting true does
    /// anything, so a button that unchecks itself cannot clear the type. Switching also notifies
    /// the other property, and it works only in scenario mode.
    /// </summary>
    public bool IsGrupperingPerRad
    {
        get => _config.Rapporttyp == EgenRapportRapporttyp.RadPerScenario;
        set
        {
            if (!value || !CanEdit || !IsScenarioMode)
                return;
            if (_config.Rapporttyp == EgenRapportRapporttyp.RadPerScenario)
                return;
            _config.Rapporttyp = EgenRapportRapporttyp.RadPerScenario;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsGrupperingPerScenario));
            NotifyConfigChanged();
        }
    }

    public bool IsGrupperingPerScenario
    {
        get => _config.Rapporttyp == EgenRapportRapporttyp.ScenarioPerRad;
        set
        {
            if (!value || !CanEdit || !IsScenarioMode)
                return;
            if (_config.Rapporttyp == EgenRapportRapporttyp.ScenarioPerRad)
                return;
            _config.Rapporttyp = EgenRapportRapporttyp.ScenarioPerRad;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsGrupperingPerRad));
            NotifyConfigChanged();
        }
    }

    public string ReportName
    {
        get => _reportName;
        set
        {
            // Null becomes empty and whitespace is trimmed before comparing, so padding alone
            // never counts as a change. The sheet label is synced without rebuilding the tree.
            var v = (value ?? "").Trim();
            // SetProperty returns false when the trimmed name equals the current one, so nothing
            // is written or synced.
            if (!SetProperty(ref _reportName, v))
                return;
            _config.Name = v;
            _planVm.SyncEgenRapportSheetLabel(_sheet.Sheet.Id, v, rebuildTree: false);
        }
    }

    public EgenRapportRadItemViewModel? SelectedRad
    {
        get => _selectedRad;
        set
        {
            // Compared by reference. The old item is unflagged before the new one is flagged, so
            // the IsSelected flag follows the selection.
            if (ReferenceEquals(_selectedRad, value))
                return;
            if (_selectedRad != null)
                _selectedRad.IsSelected = false;
            _selectedRad = value;
            OnPropertyChanged();
            if (_selectedRad != null)
                _selectedRad.IsSelected = true;
            // A change of selection can change which commands are enabled, so WPF is asked to
            // requery them.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    internal void SelectRadFromBrickaClick(EgenRapportRadItemViewModel rad)
    {
        SelectedRad = rad;
        // Unlike setting SelectedRad, this also asks the plan view model to focus the matching
        // row.
        _planVm.RequestEgenRapportRowFocus(rad.Id);
    }

    public ICommand AddRadCommand { get; }

    internal void NotifyConfigChanged()
    {
        _planVm.NotifyEgenRapportConfigChanged();
        CommandManager.InvalidateRequerySuggested();
    }

    internal void NotifyRowLabelChanged(EgenRapportRadItemViewModel rad)
    {
        _planVm.NotifyEgenRapportRowLabelChanged(rad.Id, ResolveDisplayLabel(rad.Spec));
        CommandManager.InvalidateRequerySuggested();
    }

    internal void NotifyRowFormattingChanged(EgenRapportRadItemViewModel rad)
    {
        _planVm.NotifyEgenRapportRowFormattingChanged(rad.Id);
        CommandManager.InvalidateRequerySuggested();
    }

    internal void SetAllRaderExpanded(bool expanded)
    {
        foreach (var rad in Rader)
            rad.IsExpanded = expanded;
    }

    /// <summary>
    /// Both indices must be valid for the current list. The same move is applied to the config and
    /// the item list so their index pairing holds; for example, moving 0 to 2 in [A,B,C] gives
    /// [B,C,A] in both.
    /// </summary>
    public void MoveRad(int fromIndex, int toIndex)
    {
        if (!CanEdit)
            return;
        if (fromIndex < 0 || fromIndex >= _config.Rader.Count)
            return;
        if (toIndex < 0 || toIndex >= _config.Rader.Count)
            return;
        if (fromIndex == toIndex)
            return;

        var spec = _config.Rader[fromIndex];
        _config.Rader.RemoveAt(fromIndex);
        _config.Rader.Insert(toIndex, spec);

        var vm = Rader[fromIndex];
        Rader.RemoveAt(fromIndex);
        Rader.Insert(toIndex, vm);

        // The moved row becomes selected and focused.
        SelectedRad = vm;
        NotifyConfigChanged();
        _planVm.RequestEgenRapportRowFocus(vm.Id);
    }

    /// <summary>
    /// Only reference rows have a source to pick. The dialog opens on the row's current source, and
    /// a null result leaves the row unchanged.
    /// </summary>
    internal void OpenRadValjare(EgenRapportRadItemViewModel rad)
    {
        if (!CanEdit)
            return;
        if (_planVm.Plan == null)
            return;
        if (rad.Kind != EgenRapportRadKind.Referens)
            return;

        var result = _planVm.DialogService.ShowEgenRapportRadValjare(
            _planVm.Model,
            _planVm.Plan,
            rad.Spec.SourceSheetId,
            rad.Spec.SourceRowId);

        if (result == null)
            return;

        ApplyRadValjareResult(rad, result);
    }

    private void ApplyRadValjareResult(EgenRapportRadItemViewModel rad, EgenRapportRadValjareResult result)
    {
        rad.Spec.SourceSheetId = result.SheetId;
        rad.Spec.SourceRowId = result.RowId;
        rad.Spec.SourceDisplay = ResolveSourceDisplay(result.SheetId, result.RowId);
        // The row label is replaced by the picked row's label, overwriting any custom label. An
        // unchanged label reports nothing, so the new source is reported here.
        var labelUnchanged = rad.Label == result.Label;
        rad.Label = result.Label;
        rad.UpdateReferensHint(BuildReferensHint(rad.Spec));
        if (labelUnchanged)
            NotifyConfigChanged();
    }

    internal void ChangeRadKind(EgenRapportRadItemViewModel rad, EgenRapportRadKind newKind)
    {
        if (!CanEdit)
            return;
        if (rad.Kind == newKind)
            return;
        // In scenario mode a row can only become a reference; a change to any other kind is
        // refused.
        if (IsScenarioMode && newKind != EgenRapportRadKind.Referens)
            return;

        var spec = rad.Spec;
        spec.Kind = newKind;
        // Leaving reference clears the source ids and the hint. SourceDisplay is cleared for every
        // kind change.
        if (newKind != EgenRapportRadKind.Referens)
        {
            spec.SourceSheetId = null;
            spec.SourceRowId = null;
            rad.UpdateReferensHint("");
        }

        spec.SourceDisplay = null;
        // The label is recomputed from the spec, so a blank label takes the placeholder for the
        // new kind.
        rad.SetLabelFromKindChange(ResolveDisplayLabel(spec));
        rad.NotifyKindChanged();
        NotifyConfigChanged();
    }

    /// <summary>
    /// Rebuilds ScenarioIds from the checked options in display order, which also drops any stored
    /// id that has no option.
    /// </summary>
    internal void OnScenarioSelectionChanged()
    {
        if (!CanEdit)
            return;
        if (!IsScenarioMode)
            return;
        _config.ScenarioIds.Clear();
        foreach (var opt in ScenarioOptions.Where(o => o.IsSelected))
            _config.ScenarioIds.Add(opt.Id);
        NotifyConfigChanged();
    }

    private void AddRad()
    {
        if (!CanEdit)
            return;
        // Scenario mode goes through the picker, because a row there must be a reference with a
        // source.
        if (IsScenarioMode)
        {
            AddReferensRadViaValjare();
            return;
        }

        // In current-scenario mode an empty reference row is added and expanded so its fields can
        // be filled in.
        var spec = new EgenRapportRadSpec { Kind = EgenRapportRadKind.Referens };
        _config.Rader.Add(spec);
        var vm = CreateRadItem(spec);
        vm.IsExpanded = true;
        Rader.Add(vm);
        SelectedRad = vm;
        NotifyConfigChanged();
        _planVm.RequestEgenRapportRowFocus(vm.Id);
    }

    private void AddReferensRadViaValjare()
    {
        if (_planVm.Plan == null)
            return;

        var result = _planVm.DialogService.ShowEgenRapportRadValjare(
            _planVm.Model,
            _planVm.Plan,
            currentSheetId: null,
            currentRowId: null);

        // A null picker result adds nothing.
        if (result == null)
            return;

        var spec = new EgenRapportRadSpec
        {
            Kind = EgenRapportRadKind.Referens,
            Label = result.Label,
            SourceSheetId = result.SheetId,
            SourceRowId = result.RowId,
            SourceDisplay = ResolveSourceDisplay(result.SheetId, result.RowId)
        };
        _config.Rader.Add(spec);
        var vm = CreateRadItem(spec);
        Rader.Add(vm);
        SelectedRad = vm;
        NotifyConfigChanged();
        _planVm.RequestEgenRapportRowFocus(vm.Id);
    }

    internal void RemoveRad(EgenRapportRadItemViewModel rad)
    {
        if (!CanEdit)
            return;
        // The index in the item list is also used to remove the config spec, which relies on the
        // two lists staying paired.
        var idx = Rader.IndexOf(rad);
        if (idx < 0)
            return;
        var wasSelected = ReferenceEquals(_selectedRad, rad);
        _config.Rader.RemoveAt(idx);
        Rader.RemoveAt(idx);
        if (wasSelected)
            SelectedRad = Rader.Count > 0 ? Rader[Math.Min(idx, Rader.Count - 1)] : null;
        NotifyConfigChanged();
    }

    private void RefreshRadRows()
    {
        Rader.Clear();
        foreach (var spec in _config.Rader)
            Rader.Add(CreateRadItem(spec));
    }

    private void RefreshScenarioOptions()
    {
        ScenarioOptions.Clear();
        // Options exist only in scenario mode and only when there is a plan.
        if (!IsScenarioMode || _planVm.Plan == null)
            return;
        // An ordinal set of the stored ids, so each user scenario's checkbox starts checked only
        // if its id is listed.
        var selected = new HashSet<string>(_config.ScenarioIds, StringComparer.Ordinal);
        foreach (var scen in ScenarioManager.GetUserScenarios(_planVm.Plan))
            ScenarioOptions.Add(new EgenRapportScenarioOptionViewModel(this, scen.Id, scen.Name, selected.Contains(scen.Id)));
    }

    internal void RefreshScenarioOptionsFromPlan()
    {
        if (!IsScenarioMode)
            return;
        if (_planVm.Plan != null)
        {
            var alive = new HashSet<string>(
                ScenarioManager.GetUserScenarios(_planVm.Plan).Select(s => s.Id),
                StringComparer.Ordinal);
            // Drops stored ids for scenarios that are no longer among the plan's user scenarios,
            // before the options are rebuilt.
            _config.ScenarioIds.RemoveAll(id => !alive.Contains(id));
        }

        RefreshScenarioOptions();
        OnPropertyChanged(nameof(ScenarioOptions));
    }

    private EgenRapportRadItemViewModel CreateRadItem(EgenRapportRadSpec spec)
    {
        var label = ResolveDisplayLabel(spec);
        var hint = spec.Kind == EgenRapportRadKind.Referens ? BuildReferensHint(spec) : "";
        return new EgenRapportRadItemViewModel(this, spec, label, hint);
    }

    private string ResolveDisplayLabel(EgenRapportRadSpec spec)
    {
        // A non-blank label is used, except for blank rows, which always take the resolver's
        // placeholder.
        if (spec.Kind != EgenRapportRadKind.Blankrad && !string.IsNullOrWhiteSpace(spec.Label))
            return spec.Label;
        return EgenRapportResolver.ResolvePlaceholderLabel(spec);
    }

    private string? ResolveSourceDisplay(string sheetId, string rowId)
    {
        var plan = _planVm.Plan;
        // Returns null when no sheet has the id; otherwise it returns the source row's Display,
        // which may itself be null.
        var sheet = plan?.Sheets.FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.Ordinal));
        if (sheet == null)
            return null;
        var row = EgenRapportResolver.FindSourceRowDefinition(_planVm.Model, sheet, rowId);
        return row?.Display;
    }

    private string BuildReferensHint(EgenRapportRadSpec spec)
    {
        if (_planVm.Plan == null || string.IsNullOrEmpty(spec.SourceSheetId))
            return "";
        // Falls back to the raw sheet id when no sheet in the plan has that id.
        var sourceLabel = _planVm.Plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, spec.SourceSheetId, StringComparison.Ordinal))?.Label
                         ?? spec.SourceSheetId
                         ?? "";
        var label = spec.Label;
        // A blank label falls back to the row id. For example, a spec with no label and row id r1
        // on a sheet labelled Budget gives "← Budget · r1".
        if (string.IsNullOrWhiteSpace(label) && !string.IsNullOrEmpty(spec.SourceRowId))
            label = spec.SourceRowId;
        return $"← {sourceLabel} · {label}";
    }
}
