/*
 * Edits one sheet's InvestmentParameters in place and shows a yearly preview of the result.
 * Investment and occupancy stages are held as collections of child view models, and depreciation
 * values as percent text. Edits made here go through OnParametersChanged, which writes the
 * collections back into the model, reruns InvestmentParametersCalculator for the preview and
 * validation, and marks pending changes. A clone of the model, taken at construction and after
 * each Save, is the applied snapshot that DiscardPendingChanges copies back. Base-year changes
 * arrive from PlanViewModel through OnVagnBaseYearChanged, which refreshes year choices and the
 * preview without marking pending changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;
using Valravan.Welvoria.UI.Formatting;

namespace Valravan.Welvoria.UI.ViewModels;

public sealed class InvestmentParametersWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Owning plan view model, used for the read-only state, the year columns, dialogs, applying
    /// the edited model and close handling.
    /// </summary>
    private readonly PlanViewModel _planVm;
    private readonly string _sheetId;
    /// <summary>
    /// The model is mutated directly as the user edits, so unsaved edits live in this shared
    /// object; Save only asks the plan to apply it, and Discard copies the snapshot back into it.
    /// </summary>
    private readonly InvestmentParameters _ip;
    private InvestmentStageViewModel? _selectedInvestmentStage;
    private OccupancyStageViewModel? _selectedOccupancyStage;
    /// <summary>
    /// These three fields keep the text exactly as typed, even when it does not parse; the model
    /// keeps the last valid value.
    /// </summary>
    private string _buildingDeprecText = "";
    private string _landImprovementDeprecText = "";
    private string _landImprovementShareText = "";
    private string _validationErrors = "";
    private bool _hasValidationErrors;
    /// <summary>
    /// Assigned in the constructor before LoadFromModel runs, so it is never read as null.
    /// </summary>
    private InvestmentParameters _appliedSnapshot = null!;
    private bool _hasPendingChanges;
    /// <summary>
    /// While set, OnParametersChanged still syncs and recalculates but does not raise
    /// HasPendingChanges; used while reloading from the snapshot and during close.
    /// </summary>
    private bool _suppressPendingFlag;
    /// <summary>
    /// Once set by PrepareForClose it is never cleared, so OnParametersChanged does nothing for the
    /// rest of the instance's life.
    /// </summary>
    private bool _tearingDown;
    /// <summary>
    /// Collapses repeated resort requests into a single queued dispatcher callback.
    /// </summary>
    private bool _occupancyResortScheduled;

    public string WindowTitle { get; }

    // First plan year in the LOI results grid (`vagn_first_year`).
    public int FirstYear { get; }

    // Base fiscal year (`base_year`): the plan starts at base_year + 1.
    public int BaseYear { get; private set; }
    /// <summary>
    /// Exposes the plan's own year-column collection, so the picker follows changes made there.
    /// </summary>
    public ObservableCollection<int> BaseYearChoices => _planVm.YearColumns;

    // Two-way binding for the "Plan start (base year)" picker in the Parameters window.
    // Routes through PlanViewModel.ApplyVagnBaseYearChangeForSheet so the shift propagates
    // to the main view's column picker too. The picker is disabled for read-only plans.
    public int SelectedBaseYear
    {
        // The setter never assigns BaseYear itself; within this class BaseYear only changes in the
        // constructor and OnVagnBaseYearChanged.
        get => BaseYear;
        set
        {
            if (value == BaseYear) return;
            // A year that is not one of the plan's columns is ignored without a notification.
            if (!BaseYearChoices.Contains(value)) return;
            _planVm.ApplyVagnBaseYearChangeForSheet(_sheetId, value);
        }
    }

    public bool BaseYearPickerEnabled => !_planVm.IsReadOnly;

    // Last plan year shown in the LOI results grid (`vagn_last_year`).
    public int LastYear { get; }

    /// <summary>
    /// Fixed at construction: firstYear 2024 with nrOfYears 5 gives 2024–2028.
    /// </summary>
    public IReadOnlyList<int> PlanYears { get; }

    // Calendar years shown in the calendar-month comboboxes. Limited to those that exist in
    // the plan (i.e. ``>= BaseYear``) so the picker doesn't offer month years before the
    // plan starts. Recomputes when ``BaseYear`` changes.
    public IReadOnlyList<int> CalendarYearChoices =>
        PlanYears.Where(y => y >= BaseYear).ToList();

    public IReadOnlyList<MonthNameOption> MonthNameChoices => SwedishMonthNames.AllOptions;
    public IReadOnlyList<OccupancyAreaKindOption> AreaKindChoices { get; } = OccupancyAreaKindOption.All;

    public ObservableCollection<InvestmentStageViewModel> InvestmentStages { get; } = new();
    public ObservableCollection<OccupancyStageViewModel> OccupancyStages { get; } = new();
    public ObservableCollection<PreviewRowViewModel> PreviewRows { get; } = new();

    /// <summary>
    /// Writes straight into the model; an unchanged value returns early, so it sets no pending flag
    /// and causes no recalculation.
    /// </summary>
    public OccupancyAreaKind AreaKind
    {
        get => _ip.AreaKind;
        set
        {
            if (_ip.AreaKind == value) return;
            _ip.AreaKind = value;
            OnPropertyChanged();
            OnParametersChanged();
        }
    }

    public InvestmentStageViewModel? SelectedInvestmentStage
    {
        get => _selectedInvestmentStage;
        set
        {
            SetProperty(ref _selectedInvestmentStage, value);
            // Makes WPF re-query CanExecute, because the Remove, MoveUp and MoveDown commands
            // depend on the selection.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public OccupancyStageViewModel? SelectedOccupancyStage
    {
        get => _selectedOccupancyStage;
        set
        {
            SetProperty(ref _selectedOccupancyStage, value);
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public string BuildingDeprecText
    {
        get => _buildingDeprecText;
        set
        {
            // SetProperty returns false when the text is unchanged. Text that does not parse, or
            // is negative, stays in the field but leaves the model, preview and pending flag
            // untouched.
            if (!SetProperty(ref _buildingDeprecText, value)) return;
            if (TryParsePercent(value, out var v) && v >= 0)
            {
                _ip.Depreciation.BuildingDepreciationRate = v;
                OnParametersChanged();
            }
        }
    }

    public string LandImprovementDeprecText
    {
        get => _landImprovementDeprecText;
        set
        {
            if (!SetProperty(ref _landImprovementDeprecText, value)) return;
            if (TryParsePercent(value, out var v) && v >= 0)
            {
                _ip.Depreciation.LandImprovementDepreciationRate = v;
                OnParametersChanged();
            }
        }
    }

    public string LandImprovementShareText
    {
        get => _landImprovementShareText;
        set
        {
            if (!SetProperty(ref _landImprovementShareText, value)) return;
            // The share must lie between 0 and 100 percent: "120" parses to 1.2 and is rejected.
            if (TryParsePercent(value, out var v) && v >= 0 && v <= 1)
            {
                _ip.Depreciation.LandImprovementShare = v;
                OnParametersChanged();
            }
        }
    }

    public string ValidationErrors
    {
        get => _validationErrors;
        private set => SetProperty(ref _validationErrors, value);
    }

    public bool HasValidationErrors
    {
        get => _hasValidationErrors;
        private set => SetProperty(ref _hasValidationErrors, value);
    }

    /// <summary>
    /// The generic text is used when the error summary is blank, so the message never ends with an
    /// empty list.
    /// </summary>
    public string SaveBlockedMessage =>
        string.IsNullOrWhiteSpace(ValidationErrors)
            ? "Parametrarna kan inte sparas — åtgärda valideringsfelen först."
            : "Parametrarna kan inte sparas:\n\n" + ValidationErrors;

    public bool HasPendingChanges
    {
        get => _hasPendingChanges;
        private set
        {
            // Dependent properties and command states are refreshed only when the flag actually
            // flips.
            if (!SetProperty(ref _hasPendingChanges, value)) return;
            OnPropertyChanged(nameof(SaveButtonText));
            OnPropertyChanged(nameof(SaveStaleHighlight));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool SaveStaleHighlight => HasPendingChanges;

    public string SaveButtonText => HasPendingChanges ? "Spara..." : "Spara";

    public System.Windows.Input.ICommand SaveCommand { get; }
    public System.Windows.Input.ICommand AddInvestmentStageCommand { get; }
    public System.Windows.Input.ICommand RemoveInvestmentStageCommand { get; }
    public System.Windows.Input.ICommand MoveUpInvestmentStageCommand { get; }
    public System.Windows.Input.ICommand MoveDownInvestmentStageCommand { get; }
    public System.Windows.Input.ICommand AddOccupancyStageCommand { get; }
    public System.Windows.Input.ICommand RemoveOccupancyStageCommand { get; }

    public InvestmentParametersWindowViewModel(
        PlanViewModel planVm,
        string sheetId,
        InvestmentParameters ip,
        int firstYear,
        int nrOfYears,
        int vagnBaseYear)
    {
        _planVm = planVm;
        _sheetId = sheetId;
        _ip = ip;
        FirstYear = firstYear;
        BaseYear = vagnBaseYear;
        // nrOfYears 5 from 2024 gives LastYear 2028.
        LastYear = firstYear + nrOfYears - 1;
        PlanYears = Enumerable.Range(firstYear, nrOfYears).ToList();
        WindowTitle = BuildWindowTitle(sheetId);

        // Commands are built before LoadFromModel, whose RefreshPreview sets HasValidationErrors
        // and so decides whether Save is enabled.
        SaveCommand = new RelayCommand(Save, () => !HasValidationErrors);
        AddInvestmentStageCommand = new RelayCommand(AddInvestmentStage);
        RemoveInvestmentStageCommand = new RelayCommand(RemoveInvestmentStage, () => SelectedInvestmentStage != null);
        MoveUpInvestmentStageCommand = new RelayCommand(MoveUpInvestmentStage, CanMoveUp);
        MoveDownInvestmentStageCommand = new RelayCommand(MoveDownInvestmentStage, CanMoveDown);
        AddOccupancyStageCommand = new RelayCommand(AddOccupancyStage);
        // Removal needs at least two occupancy stages, so this command always leaves one in place.
        RemoveOccupancyStageCommand = new RelayCommand(RemoveOccupancyStage, () => SelectedOccupancyStage != null && OccupancyStages.Count > 1);

        // The snapshot is taken from the model as passed in, before any view models are built over
        // it.
        _appliedSnapshot = InvestmentParametersCopy.Clone(_ip);

        LoadFromModel();
        // Registration happens last, after the collections, texts and preview are loaded.
        _planVm.RegisterInvestmentParametersWindow(this);
    }

    private string BuildWindowTitle(string sheetId)
    {
        // Plan may be null, and the sheet id is matched ignoring case; a missing or blank label
        // gives the bare title.
        var label = _planVm.Plan?.Sheets
            .FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.OrdinalIgnoreCase))
            ?.Label;
        return !string.IsNullOrWhiteSpace(label)
            ? $"Investeringsparametrar — {label.Trim()}"
            : "Investeringsparametrar";
    }

    public bool TryClose() => _planVm.TryCloseInvestmentParametersWindow(this);

    /// <summary>Called right before the Window closes; stops further parameter change handling
    /// and pending-change tracking.</summary>
    internal void PrepareForClose()
    {
        // Neither flag is cleared again, so edits raised while the window is torn down neither
        // recalculate nor mark pending changes.
        _tearingDown = true;
        _suppressPendingFlag = true;
    }

    public void Save()
    {
        // Repeats the command's CanExecute guard for callers that invoke Save directly.
        if (HasValidationErrors)
            return;

        // Syncing first makes the model's stage lists and Order values match the grids before the
        // plan applies it.
        SyncStagesToModel();
        _planVm.ApplyInvestmentParametersToModel(_sheetId);
        // A fresh clone becomes the baseline that a later Discard returns to.
        _appliedSnapshot = InvestmentParametersCopy.Clone(_ip);
        HasPendingChanges = false;
    }

    public void DiscardPendingChanges()
    {
        _suppressPendingFlag = true;
        try
        {
            // Copies into the existing object rather than replacing it, so the reference shared
            // with the plan stays valid; LoadFromModel then rebuilds every child view model.
            InvestmentParametersCopy.CopyInto(_appliedSnapshot, _ip);
            LoadFromModel();
            HasPendingChanges = false;
        }
        finally
        {
            // The finally block clears the flag even if reloading throws.
            _suppressPendingFlag = false;
        }
    }

    public void OnVagnBaseYearChanged(int newBaseYear)
    {
        // Skip the rebuild entirely if the value didn't actually change.
        if (BaseYear == newBaseYear)
        {
            // Even when unchanged, the notification makes the bound picker re-read the current
            // value.
            OnPropertyChanged(nameof(SelectedBaseYear));
            return;
        }
        BaseYear = newBaseYear;
        OnPropertyChanged(nameof(BaseYear));
        OnPropertyChanged(nameof(SelectedBaseYear));
        OnPropertyChanged(nameof(CalendarYearChoices));
        // Occupancy rows are told to refresh, because the calendar-year choices now start at the
        // new base year.
        NotifyOccupancyCalendarYearsChanged();
        // The preview is recomputed with the new base year; the pending flag is not touched.
        RefreshPreview();
    }

    private void LoadFromModel()
    {
        InvestmentStages.Clear();
        // Investment stages are shown by their Order value; occupancy stages by plan year, then
        // month.
        foreach (var s in _ip.InvestmentStages.OrderBy(s => s.Order))
            InvestmentStages.Add(new InvestmentStageViewModel(s, this));

        OccupancyStages.Clear();
        foreach (var o in _ip.OccupancyStages.OrderBy(o => o.PlanYear).ThenBy(o => o.Month))
            OccupancyStages.Add(new OccupancyStageViewModel(o, this));

        var d = _ip.Depreciation;
        // Backing fields are set directly so the setters do not run and no OnParametersChanged
        // fires; the notifications are raised by hand.
        _buildingDeprecText = FormatPercent(d.BuildingDepreciationRate);
        _landImprovementDeprecText = FormatPercent(d.LandImprovementDepreciationRate);
        _landImprovementShareText = FormatPercent(d.LandImprovementShare);
        OnPropertyChanged(nameof(BuildingDeprecText));
        OnPropertyChanged(nameof(LandImprovementDeprecText));
        OnPropertyChanged(nameof(LandImprovementShareText));

        // Link choices are rebuilt only after both collections are filled, since investment rows
        // link to occupancy stages.
        NotifyOccupancyStagesChanged();
        RefreshPreview();
    }

    internal void OnParametersChanged()
    {
        if (_tearingDown) return;
        // Syncing before the calculation makes the preview reflect the current grid order and
        // contents.
        SyncStagesToModel();
        RefreshPreview();
        if (!_suppressPendingFlag)
            HasPendingChanges = true;
    }

    internal void NotifyOccupancyLinkChoicesChanged()
    {
        foreach (var vm in InvestmentStages)
            vm.UpdateOccupancyLinkAvailability();
    }

    internal void NotifyOccupancyStagesChanged()
    {
        // Every stage's choice membership is rebuilt before any availability update runs, which is
        // why there are two separate loops.
        foreach (var vm in InvestmentStages)
            vm.RebuildOccupancyLinkChoiceMembership();
        foreach (var vm in InvestmentStages)
            vm.UpdateOccupancyLinkAvailability();
    }

    internal void NotifyOccupancyCalendarYearsChanged()
    {
        foreach (var vm in OccupancyStages)
            vm.NotifyCalendarYearChanged();
    }

    private void SyncStagesToModel()
    {
        // Order is rewritten to each stage's grid position (0, 1, 2…), and the model receives new
        // lists on every sync.
        _ip.InvestmentStages = InvestmentStages
            .Select((vm, i) => { vm.Stage.Order = i; return vm.Stage; })
            .ToList();
        _ip.OccupancyStages = OccupancyStages.Select(vm => vm.Stage).ToList();
    }

    private void RefreshPreview()
    {
        // The year count is rebuilt from the range: 2024–2028 gives 5.
        var result = InvestmentParametersCalculator.Calculate(_ip, BaseYear, FirstYear, LastYear - FirstYear + 1);

        // Validation summary
        var errors = result.Validation.Errors;
        ValidationErrors = string.Join("\n", errors);
        HasValidationErrors = errors.Count > 0;
        OnPropertyChanged(nameof(SaveBlockedMessage));

        // The area row's id and label follow the chosen area kind.
        var areaRowId = _ip.AreaKind == OccupancyAreaKind.Loa
            ? "loa_forandrad"
            : "boa_forandrad";
        var areaLabel = _ip.AreaKind == OccupancyAreaKind.Loa
            ? "LOA förändrad yta"
            : "BOA förändrad yta";

        // Four preview rows: changed area in square metres, then three amounts in tkr.
        var rows = new[]
        {
            (areaRowId, areaLabel, PreviewValueUnit.SquareMeters),
            ("investering_nybyggnation", "Investering nybyggnation", PreviewValueUnit.Tkr),
            ("avskrivning_byggnader", "Avskrivning byggnader", PreviewValueUnit.Tkr),
            ("avskrivning_markanl", "Avskrivning markanl.", PreviewValueUnit.Tkr),
        };

        PreviewRows.Clear();
        foreach (var (id, label, previewUnit) in rows)
        {
            // One dictionary per row, keyed by every plan year.
            var dict = new Dictionary<int, double>(LastYear - FirstYear + 1);
            foreach (var y in PlanYears)
                dict[y] = GetPreviewAnnualValue(result, id, y);
            PreviewRows.Add(new PreviewRowViewModel(label, dict, previewUnit));
        }
    }

    /// <summary>
    /// Annual preview for the new-construction investment row also includes monthly values from
    /// years before <see cref="FirstYear"/>, added into the first plan year.
    /// </summary>
    private double GetPreviewAnnualValue(InvestmentParametersCalculationResult result, string rowId, int calendarYear)
    {
        // Only the new-construction row in FirstYear, and only when monthly values exist, gets
        // earlier amounts added. For example, 100 tkr in the first year plus 40 tkr from earlier
        // months shows 140.
        var annual = result.GetAnnualValue(rowId, calendarYear);
        if (rowId != "investering_nybyggnation"
            || calendarYear != FirstYear
            || result.MonthlyValues.Count == 0)
        {
            return annual;
        }

        return annual + result.GetInvesteringNybyggnationBefore(FirstYear);
    }

    // -------------------------------------------------------
    // Stage commands

    private void AddInvestmentStage()
    {
        // Read-only plans skip the suggestion dialog and go straight to the default stage.
        if (!_planVm.IsReadOnly && TryAddInvestmentStageForUnlinkedOccupancy())
            return;

        AddInvestmentStageWithDefaults();
    }

    private bool TryAddInvestmentStageForUnlinkedOccupancy()
    {
        var moments = OccupancyStages.Select(o => o.Stage).ToList();
        var linked = InvestmentStages.Select(s => s.Stage).ToList();
        var suggestion = InvestmentParametersDefaults.SuggestInvestmentStageForFirstUnlinkedOccupancy(
            moments,
            linked,
            BaseYear);
        // No suggestion means the helper found no occupancy stage to propose a link for, so the
        // caller falls back to defaults.
        if (suggestion == null)
            return false;

        // The suggested occupancy id is looked up among the current stages to get the name shown
        // in the dialog.
        var moment = moments.First(o => o.Id == suggestion.LinkedOccupancyStageId);
        var proposal = new InvestmentStageProposal
        {
            LinkedOccupancyDisplayName = moment.Name,
            Name = suggestion.Name,
            LengthMonths = suggestion.LengthMonths,
            CostPerSquareMeter = suggestion.CostPerSquareMeter,
        };

        var confirmed = _planVm.DialogService.ShowCreateInvestmentStageForOccupancyDialog(proposal);
        // Cancelling still returns true, so a cancel does not fall through to adding a default
        // stage.
        if (confirmed == null)
            return true;

        AppendInvestmentStage(
            confirmed.Name,
            confirmed.LengthMonths,
            confirmed.CostPerSquareMeter,
            suggestion.LinkedOccupancyStageId);
        return true;
    }

    private void AddInvestmentStageWithDefaults()
    {
        var moments = OccupancyStages.Select(o => o.Stage).ToList();
        var linked = InvestmentStages.Select(s => s.Stage).ToList();
        var suggestedOccupancyStageId = InvestmentParametersDefaults.SuggestLinkedOccupancyStageId(moments, linked);
        var suggestedName = InvestmentParametersDefaults.SuggestDefaultInvestmentStageName(linked);
        // Default stage: the suggested link and name, 12 months, and a cost of 0 per square metre.
        AppendInvestmentStage(suggestedName, 12, 0, suggestedOccupancyStageId);
    }

    private void AppendInvestmentStage(
        string name,
        int lengthMonths,
        double costPerSquareMeter,
        string? linkedOccupancyStageId)
    {
        var vm = new InvestmentStageViewModel(
            new InvestmentStage
            {
                Name = name,
                LengthMonths = lengthMonths,
                CostPerSquareMeter = costPerSquareMeter,
                LinkedOccupancyStageId = linkedOccupancyStageId,
            },
            this);
        // Order is not set here; normalization and the sync in OnParametersChanged assign it from
        // the grid position.
        InvestmentStages.Add(vm);
        SelectedInvestmentStage = vm;
        ApplyStageOrderNormalization();
        NotifyOccupancyLinkChoicesChanged();
        OnParametersChanged();
    }

    private void RemoveInvestmentStage()
    {
        if (SelectedInvestmentStage == null) return;
        InvestmentStages.Remove(SelectedInvestmentStage);
        // Selection is cleared so the selection-dependent commands disable until a row is picked
        // again.
        SelectedInvestmentStage = null;
        NotifyOccupancyLinkChoicesChanged();
        OnParametersChanged();
    }

    private bool CanMoveUp()
    {
        if (SelectedInvestmentStage == null) return false;
        return InvestmentStages.IndexOf(SelectedInvestmentStage) > 0;
    }

    private bool CanMoveDown()
    {
        if (SelectedInvestmentStage == null) return false;
        return InvestmentStages.IndexOf(SelectedInvestmentStage) < InvestmentStages.Count - 1;
    }

    private void MoveUpInvestmentStage()
    {
        if (SelectedInvestmentStage == null) return;
        var i = InvestmentStages.IndexOf(SelectedInvestmentStage);
        if (i <= 0) return;
        // Move keeps the same view model instances; normalization and the sync then rewrite each
        // stage's Order.
        InvestmentStages.Move(i, i - 1);
        ApplyStageOrderNormalization();
        NotifyOccupancyLinkChoicesChanged();
        OnParametersChanged();
    }

    private void MoveDownInvestmentStage()
    {
        if (SelectedInvestmentStage == null) return;
        var i = InvestmentStages.IndexOf(SelectedInvestmentStage);
        if (i >= InvestmentStages.Count - 1) return;
        InvestmentStages.Move(i, i + 1);
        ApplyStageOrderNormalization();
        NotifyOccupancyLinkChoicesChanged();
        OnParametersChanged();
    }

    private void ApplyStageOrderNormalization()
    {
        var investments = InvestmentStages.Select(vm => vm.Stage).ToList();
        var occupancy = OccupancyStages.Select(o => o.Stage).ToList();
        // The lists hold the same Stage objects as the view models, so whatever normalization
        // changes is visible through them; each row then refreshes its bindings.
        InvestmentParametersStageRules.NormalizeStagesForDisplayOrder(investments, occupancy);
        foreach (var vm in InvestmentStages)
            vm.RefreshStageBindingState();
    }

    // -------------------------------------------------------
    // Occupancy commands

    private void AddOccupancyStage()
    {
        // New stages start at plan year 1, month 1, and are appended without a resort. The name
        // numbers from the current count, so after removing one of three stages the next new name
        // is "Inflyttning 3" again.
        var newMoment = new OccupancyStage
        {
            Name = $"Inflyttning {OccupancyStages.Count + 1}",
            PlanYear = 1,
            Month = 1,
        };
        var vm = new OccupancyStageViewModel(newMoment, this);
        OccupancyStages.Add(vm);
        SelectedOccupancyStage = vm;
        NotifyOccupancyStagesChanged();
        OnParametersChanged();
    }

    private void RemoveOccupancyStage()
    {
        if (SelectedOccupancyStage == null || OccupancyStages.Count <= 1) return;
        OccupancyStages.Remove(SelectedOccupancyStage);
        SelectedOccupancyStage = null;
        NotifyOccupancyStagesChanged();
        OnParametersChanged();
    }

    // -------------------------------------------------------
    // Re-sorts the InflyttningstidOchOkning grid in plan order after a Plantid edit. Items are
    // moved in place rather than replaced.
    internal void ResortOccupancyStages()
    {
        // OrderBy is stable, so stages with the same year and month keep their current relative
        // order.
        var sorted = OccupancyStages
            .OrderBy(o => o.Stage.PlanYear)
            .ThenBy(o => o.Stage.Month)
            .ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            // Slots before i are already final, so the item is found at i or later and moved up.
            // For example, [C, A, B] sorted to [A, B, C] moves A from index 1 to 0, then B from 2
            // to 1.
            var currentIndex = OccupancyStages.IndexOf(sorted[i]);
            if (currentIndex != i) OccupancyStages.Move(currentIndex, i);
        }
    }

    internal void ScheduleResortOccupancyStages()
    {
        if (_occupancyResortScheduled) return;
        _occupancyResortScheduled = true;
        // Background priority runs the resort after pending input and binding work, so a cell edit
        // is not reordered mid-commit.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background,
            new System.Action(() =>
            {
                _occupancyResortScheduled = false;
                ResortOccupancyStages();
            }));
    }

    // -------------------------------------------------------
    // Helpers

    private static string FormatPercent(double value) =>
        (value * 100).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("sv-SE"));

    /// <summary>
    /// Accepts either a comma or a point as the decimal mark and divides by 100: " 2,5 " becomes
    /// 0.025. On failure the value is 0 and the result is false.
    /// </summary>
    private static bool TryParsePercent(string text, out double value)
    {
        if (double.TryParse(text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed))
        {
            value = parsed / 100.0;
            return true;
        }
        value = 0;
        return false;
    }
}
