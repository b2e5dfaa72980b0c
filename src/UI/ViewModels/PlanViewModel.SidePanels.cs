/*
 * Exposes the plan editor's side-panel, header and status state to WPF bindings as properties of
 * the partial PlanViewModel, many of them reading or writing settings of the plan held in _plan.
 * Setters that change the plan mostly follow one sequence: return early when no plan is loaded or
 * the value is unchanged, ask EnsureCanEditPlan, write the setting, then recalculate, auto-save
 * and raise change notifications so that dependent properties and command states refresh. Many
 * properties act on whichever sheet is selected in ActivePane, which indexes _panes by
 * _activePaneIndex, so their values follow the active pane and its selection. Recalculation errors
 * raised inside these setters are caught and shown in StatusText instead of propagating to the
 * binding.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    #region Panel section titles (binding helpers)

    /// <summary>
    /// Empty unless the Dupont panel is visible and a sheet is selected; otherwise the header is
    /// built from the selected sheet's label plus a year.
    /// </summary>
    public string DupontToolsPanelTitle =>
        IsDupontPanelVisible && SelectedSheet != null
            ? BuildDupontHeaderLabel(SelectedSheet.Label)
            : "";

    /// <summary>
    /// Bygger etikettens titel av huvudflik + år — eller enbart huvudflik om inget år känt.
    /// </summary>
    private string BuildDupontHeaderLabel(string baseLabel)
    {
        // The Dupont panel's chosen year wins, then the plan's first year. With label L and year Y
        // the result is "L (Y)"; with no active panel and no plan, only L is returned.
        int? year = ActiveDupontPanel?.SelectedYear ?? _plan?.Settings.FirstYear;
        return year is { } y
            ? $"{baseLabel} ({y})"
            : baseLabel;
    }

    /// <summary>
    /// Each of these panel titles returns an empty string unless its panel is visible and the
    /// relevant chart or sheet is selected, so a hidden panel never shows a stale name.
    /// </summary>
    public string SnabbdiagramToolsPanelTitle
    {
        get
        {
            if (!IsSnabbdiagramPanelVisible || SelectedChart == null)
                return "";
            return SelectedChart.Name;
        }
    }

    public string KombodiagramToolsPanelTitle
    {
        get
        {
            if (!IsKombodiagramPanelVisible || SelectedChart == null)
                return "";
            return SelectedChart.Name;
        }
    }

    public string ProjektrapportToolsPanelTitle
    {
        get
        {
            if (!IsProjektrapportPanelVisible || SelectedSheet == null)
                return "";
            return SelectedSheet.Label;
        }
    }

    public string EgenRapportToolsPanelTitle
    {
        get
        {
            if (!IsEgenRapportPanelVisible || SelectedSheet == null)
                return "";
            return SelectedSheet.Label;
        }
    }
    #endregion

    #region Vagn side panel

    /// <summary>
    /// The year picker is enabled only while the Vagn side panel is shown and the plan is not
    /// read-only.
    /// </summary>
    public bool VagnBaseYearPickerEnabled => ShowVagnSidePanel && !IsReadOnly;

    /// <summary>
    /// The value is always read from the selected sheet of the active pane, not from a backing
    /// field, so it follows pane and sheet switches without extra notifications.
    /// </summary>
    public int SelectedVagnBaseYear
    {
        get
        {
            // Without a plan there is no year range, so 0 is returned.
            if (_plan == null)
                return 0;
            SheetInstance? sh = ActivePane.SelectedSheet?.Sheet;
            // Sheets that are not of type "vagn" (case-insensitive) fall back to the plan's first
            // year; vagn sheets use their own StartYear when set.
            if (sh == null || !string.Equals(sh.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
                return _plan.Settings.FirstYear;
            return sh.StartYear ?? _plan.Settings.FirstYear;
        }
        set
        {
            if (_plan == null)
                return;
            // Values outside YearColumns are ignored, so the picker can only choose a year that
            // exists as a column.
            if (!YearColumns.Contains(value))
                return;
            SheetInstance? sh = ActivePane.SelectedSheet?.Sheet;
            if (sh == null || !string.Equals(sh.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
                return;
            int current = sh.StartYear ?? _plan.Settings.FirstYear;
            // Selecting the year already in effect does nothing; an unset StartYear counts as the
            // plan's first year here, so choosing that year on such a sheet is a no-op.
            if (value == current)
                return;
            // The year and sheet are captured in locals so the queued action applies the change to
            // the sheet selected at the moment of the set, even if the selection moves before it
            // runs.
            int newYear = value;
            // The change is queued on the current thread's dispatcher at Input priority, so this
            // setter and its binding update return before ApplyVagnBaseYearChange runs.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                ApplyVagnBaseYearChange(newYear, sh);
            }), DispatcherPriority.Input);
        }
    }

    public bool ShowVagnOrdnaPanel
    {
        get => _showVagnOrdnaPanel;
        set => SetProperty(ref _showVagnOrdnaPanel, value);
    }

    public bool ShowVagnSummeringPanel
    {
        get => _showVagnSummeringPanel;
        set
        {
            // The Vagn etikett tooltips are refreshed only when the summering panel's visibility
            // actually changes.
            if (!SetProperty(ref _showVagnSummeringPanel, value))
                return;
            RefreshVagnEtikettTooltips();
        }
    }

    public bool ShowVakanskurvaBulkPanel
    {
        get => _showVakanskurvaBulkPanel;
        set => SetProperty(ref _showVakanskurvaBulkPanel, value);
    }

    public ObservableCollection<RateCurveListItem> VakanskurvaBulkCurves { get; } = new();

    public ObservableCollection<VagnSummeringEtikettRowViewModel> VakanskurvaBulkEtikettRows { get; } = new();

    public string? VakanskurvaBulkSelectedCurveId
    {
        get => _vakanskurvaBulkSelectedCurveId;
        set
        {
            if (!SetProperty(ref _vakanskurvaBulkSelectedCurveId, value))
                return;
            // The bulk apply commands depend on a curve being chosen, so command states are
            // requeried when the selection changes.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool VakanskurvaBulkMultiEtikettMode
    {
        get => _vakanskurvaBulkMultiEtikettMode;
        set
        {
            if (!SetProperty(ref _vakanskurvaBulkMultiEtikettMode, value))
                return;
            // VakanskurvaBulkCombineModeVisible mirrors the multi-etikett flag and has no setter,
            // so it must be notified here.
            OnPropertyChanged(nameof(VakanskurvaBulkCombineModeVisible));
        }
    }

    public bool VakanskurvaBulkCombineAnd
    {
        get => _vakanskurvaBulkCombineAnd;
        set => SetProperty(ref _vakanskurvaBulkCombineAnd, value);
    }

    public bool VakanskurvaBulkCombineModeVisible => _vakanskurvaBulkMultiEtikettMode;

    public bool ShowVakanskurvaAoPanel
    {
        get => _showVakanskurvaAoPanel;
        set => SetProperty(ref _showVakanskurvaAoPanel, value);
    }

    public bool ShowInvestmentParametersWindow
    {
        get => _showInvestmentParametersWindow;
        set
        {
            if (!SetProperty(ref _showInvestmentParametersWindow, value))
                return;
            // Opening the window remembers which sheet it belongs to; closing clears that id.
            // Opening with no selected sheet leaves the stored id as it was.
            if (value && ActivePane.SelectedSheet != null)
                _investmentParametersWindowSheetId = ActivePane.SelectedSheet.Sheet.Id;
            else if (!value)
                _investmentParametersWindowSheetId = null;
        }
    }

    public bool ShowInvesteringskalkylWindow
    {
        get => _showInvesteringskalkylWindow;
        set
        {
            if (!SetProperty(ref _showInvesteringskalkylWindow, value))
                return;
            // Same pairing as the investment parameters window: the sheet id is stored when opened
            // with a selected sheet and cleared on close.
            if (value && ActivePane.SelectedSheet != null)
                _investeringskalkylWindowSheetId = ActivePane.SelectedSheet.Sheet.Id;
            else if (!value)
                _investeringskalkylWindowSheetId = null;
        }
    }

    public bool ShowAnvandarformlerWindow
    {
        get => _showAnvandarformlerWindow;
        set
        {
            if (!SetProperty(ref _showAnvandarformlerWindow, value))
                return;
            // Closing the window drops the reference to its view model; opening sets nothing here.
            if (!value)
                _activeAnvandarformlerWindowVm = null;
        }
    }

    public bool AnvandarformlerIncludeUserBlocks
    {
        get => _anvandarformlerIncludeUserBlocks;
        set => SetProperty(ref _anvandarformlerIncludeUserBlocks, value);
    }

    public bool IsCurrentVagnInvestmentParametersActive
    {
        get
        {
            // The getter never creates parameters; a sheet with no entry in
            // InvestmentParametersBySheet reads as inactive.
            if (_plan == null || !ShowVagnSidePanel || ActivePane.SelectedSheet == null)
                return false;

            string sheetId = ActivePane.SelectedSheet.Sheet.Id;
            return _plan.InvestmentParametersBySheet.TryGetValue(sheetId, out var p) && p.IsActive;
        }
        set
        {
            if (_plan == null || !ShowVagnSidePanel || ActivePane.SelectedSheet == null)
                return;

            if (!EnsureCanEditPlan())
                return;

            string sheetId = ActivePane.SelectedSheet.Sheet.Id;
            // Unlike the getter, the setter creates the sheet's parameters if missing, so turning
            // the switch off still leaves an entry behind.
            var parameters = GetOrCreateInvestmentParameters(sheetId);

            if (parameters.IsActive == value)
                return;

            // Turning parameters off while their window is open first asks the window to close; if
            // TryCloseInvestmentParametersWindow returns false, nothing changes.
            bool closeForDialogReset = !value && _showInvestmentParametersWindow;
            if (closeForDialogReset && !TryCloseInvestmentParametersWindow(_activeInvestmentParametersWindowVm))
                return;

            // The parameters are cloned after the close attempt and copied back once the window
            // flag is lowered, so any change made while lowering it is undone; IsActive is then
            // forced to false again because the clone still holds the value from before this set.
            var snapshot = closeForDialogReset
                ? InvestmentParametersCopy.Clone(parameters)
                : null;
            parameters.IsActive = value;

            // Activating always opens the window; deactivating closes it only if it is still open.
            if (value)
                ShowInvestmentParametersWindow = true;
            else if (_showInvestmentParametersWindow)
                ShowInvestmentParametersWindow = false;

            if (snapshot != null)
            {
                InvestmentParametersCopy.CopyInto(snapshot, parameters);
                parameters.IsActive = false;
            }

            try
            {
                // The provider sync for this sheet must run before Recalculate so the calculation
                // sees the new active state; the save happens only if both succeed.
                InvestmentParametersProviderManager.SyncForSheet(_plan, sheetId);
                Recalculate();
                TryAutoSave();
            }
            catch (Exception ex)
            {
                StatusText = "Beräkningsfel: " + ex.Message;
            }

            // Raised after the try block so the checkbox updates even when the recalculation
            // failed.
            OnPropertyChanged(nameof(IsCurrentVagnInvestmentParametersActive));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool IsCurrentSheetVacancyCurveActive
    {
        get
        {
            // False without a plan or a selected sheet; otherwise the plan decides from the
            // sheet's stored vacancy curve id.
            if (_plan == null)
                return false;
            if (ActivePane.SelectedSheet == null)
                return false;
            return _plan.IsVacancyCurveActive(ActivePane.SelectedSheet.Sheet.Id);
        }
        set
        {
            if (_plan == null)
                return;
            if (ActivePane.SelectedSheet == null)
                return;
            if (!EnsureCanEditPlan())
                return;

            var sheetId = ActivePane.SelectedSheet.Sheet.Id;
            // Setting the state the sheet already has does nothing, which avoids a needless
            // recalculation and save.
            if (_plan.IsVacancyCurveActive(sheetId) == value)
                return;

            if (value)
            {
                // Activation assigns the first rate curve whose TypeId is exactly "vakanser"
                // (case-sensitive); if the plan has none, the setter returns without any change or
                // notification.
                var defaultCurve = _plan.RateCurves.Rows
                    .FirstOrDefault(r => r.TypeId == "vakanser");
                if (defaultCurve is null)
                    return;
                _plan.SetVacancyCurveId(sheetId, defaultCurve.Id);
            }
            else
            {
                // Deactivation clears the sheet's curve id instead of removing the curve, so the
                // curve remains available to other sheets.
                _plan.SetVacancyCurveId(sheetId, null);
            }

            // The displayed curve is refreshed before recalculating so the panel shows the new
            // curve even if Recalculate throws.
            RefreshVacancyCurveDisplay();
            try
            {
                Recalculate();
                TryAutoSave();
            }
            catch (Exception ex)
            {
                StatusText = "Beräkningsfel: " + ex.Message;
            }
            OnPropertyChanged(nameof(IsCurrentSheetVacancyCurveActive));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string CurrentSheetVacancyCurveName
    {
        get
        {
            if (_plan == null || ActivePane.SelectedSheet == null)
                return "";
            // An empty string covers no plan, no selected sheet, no curve assigned, and an id that
            // matches no rate curve row.
            var curveId = _plan.GetVacancyCurveId(ActivePane.SelectedSheet.Sheet.Id);
            if (curveId == null)
                return "";
            return _plan.RateCurves.Rows.FirstOrDefault(r => r.Id == curveId)?.Label ?? "";
        }
    }

    public string? CurrentVagnSheetId
    {
        get
        {
            // Null whenever the Vagn side panel is hidden, even if a sheet is selected.
            if (!ShowVagnSidePanel)
                return null;
            return ActivePane.SelectedSheet?.Sheet.Id;
        }
    }

    /// <summary>
    /// Returns null in exactly the cases where IsCurrentVagnInvestmentParametersActive cannot be
    /// edited; otherwise it may add a new entry for the selected sheet.
    /// </summary>
    public InvestmentParameters? GetOrCreateCurrentVagnInvestmentParameters()
    {
        if (_plan == null || !ShowVagnSidePanel || ActivePane.SelectedSheet == null)
            return null;

        return GetOrCreateInvestmentParameters(ActivePane.SelectedSheet.Sheet.Id);
    }

    #endregion

    #region Skatteberäkning

    public bool SkatteberakningActive
    {
        // Without a plan the tax calculation reads as inactive.
        get => _plan?.Settings.SkatteberakningActive ?? false;
        set
        {
            if (_plan == null)
                return;
            if (!EnsureCanEditPlan())
                return;
            if (_plan.Settings.SkatteberakningActive == value)
                return;

            // Captured before the setting changes, because disabling the tax calculation makes its
            // sheet go away and the active pane must then be moved elsewhere.
            bool wasOnSkattSheet = string.Equals(
                ActivePane.SelectedSheet?.SheetTypeId,
                "skatteberakning",
                StringComparison.OrdinalIgnoreCase);

            _plan.Settings.SkatteberakningActive = value;
            // The provider sync runs before Recalculate so the calculation sees the tax sheet
            // added or removed.
            SkatteberakningProviderManager.Sync(_plan);
            try
            {
                Recalculate();
                TryAutoSave();
            }
            catch (Exception ex) { StatusText = "Beräkningsfel: " + ex.Message; }

            // Navigation to the resultaträkning sheet happens only when the feature was turned off
            // while the tax sheet was shown.
            if (!value & wasOnSkattSheet)
                NavigateToResultatrakningSheet();

            // The tree is rebuilt after navigation so it reflects the new sheet set and the sheet
            // now selected.
            BuildTree();
            OnPropertyChanged(nameof(SkatteberakningActive));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    #endregion

    #region Vagn-summering


    public bool VagnSummeringMultiEtikettMode
    {
        get => _vagnSummeringMultiEtikettMode;
        set
        {
            // Switching mode swaps which etikett list is visible, so both visibility properties
            // are raised before the mode change handler runs.
            if (!SetProperty(ref _vagnSummeringMultiEtikettMode, value))
                return;
            OnPropertyChanged(nameof(VagnSummeringSingleEtikettListVisible));
            OnPropertyChanged(nameof(VagnSummeringMultiEtikettListVisible));
            OnVagnSummeringMultiModeChanged();
        }
    }


    /// <summary>OCH i Multi-läget; avbockat ger ELLER.</summary>
    public bool VagnSummeringMultiEtikettCombineAnd
    {
        get => _vagnSummeringMultiEtikettCombineAnd;
        set
        {
            if (!SetProperty(ref _vagnSummeringMultiEtikettCombineAnd, value))
                return;
            // Changing between AND and OR recomputes the summation from the current etikett
            // selection.
            SyncSummeraFromEtikettPanel();
        }
    }

    /// <summary>
    /// Synlig endast i Multi-etikettläget med minst två markerade etiketter.
    /// </summary>
    public bool VagnSummeringEtikettCombineModeVisible
    {
        get
        {
            if (!_vagnSummeringMultiEtikettMode)
                return false;
            // Counts selected rows each time it is read; with one selected etikett it is false,
            // with two it is true.
            return VagnSummeringEtikettRows.Count(r => r.IsSelected) >= 2;
        }
    }


    public string? VagnSummeringSingleSelectedEtikettId
    {
        get => _vagnSummeringSingleSelectedEtikettId;
        set
        {
            // Blank or whitespace input is stored as null, and ids differing only in letter case
            // count as equal, so such an update raises nothing.
            string? normalized = string.IsNullOrWhiteSpace(value) ? null : value;
            if (string.Equals(_vagnSummeringSingleSelectedEtikettId, normalized, StringComparison.OrdinalIgnoreCase))
                return;

            _vagnSummeringSingleSelectedEtikettId = normalized;
            OnPropertyChanged(nameof(VagnSummeringSingleSelectedEtikettId));
            // The summation is synced only in single-etikett mode and while
            // _suppressVagnSummeringSync is not set.
            if (!_suppressVagnSummeringSync && !_vagnSummeringMultiEtikettMode)
                SyncSummeraFromEtikettPanel();
        }
    }

    public bool VagnSummeringSingleEtikettListVisible => !_vagnSummeringMultiEtikettMode;

    public bool VagnSummeringMultiEtikettListVisible => _vagnSummeringMultiEtikettMode;

    #endregion

    #region Vagn-navigator: ordning (alfabetisk / per primär etikett)

    public bool IsVagnOrderAlphabetical
    {
        // True when no plan is loaded, since a null mode is not GroupByPrimarEtikett; the two
        // order properties act like a radio pair.
        get => _plan?.Settings.VagnNavigatorOrderMode != VagnNavigatorOrderMode.GroupByPrimarEtikett;
        set
        {
            // Only a true value acts, so a radio button being unchecked does not change the mode.
            if (_plan == null || !value)
                return;
            SetVagnOrderMode(VagnNavigatorOrderMode.Alphabetical);
        }
    }

    public bool IsVagnOrderGroupByPrimarEtikett
    {
        get => _plan?.Settings.VagnNavigatorOrderMode == VagnNavigatorOrderMode.GroupByPrimarEtikett;
        set
        {
            if (_plan == null || !value)
                return;
            SetVagnOrderMode(VagnNavigatorOrderMode.GroupByPrimarEtikett);
        }
    }

    public bool VagnGruppfargAktiv
    {
        get => _plan?.Settings.VagnGruppfargAktiv ?? false;
        set
        {
            if (_plan == null)
                return;
            if (_plan.Settings.VagnGruppfargAktiv == value)
                return;
            // When editing is refused, the property is raised unchanged so the bound control
            // reverts to the stored value.
            if (!EnsureCanEditPlan())
            {
                OnPropertyChanged(nameof(VagnGruppfargAktiv));
                return;
            }

            _plan.Settings.VagnGruppfargAktiv = value;
            // Group colour affects the navigator tree, the title and pane header brushes and the
            // etikett list, so all are refreshed before saving.
            BuildTree();
            OnPropertyChanged(nameof(VagnGruppfargAktiv));
            RefreshTitleAndPaneHeaderChrome();
            RefreshEtikettList();
            TryAutoSave();
        }
    }

    /// <summary>
    /// Recomputed on every read from the selected sheet; non-vagn sheets and sheets without an
    /// effective table colour give no brush.
    /// </summary>
    public Brush? TitleBarChromeBrush
    {
        get
        {
            if (_plan == null)
                return null;
            SheetInstance? si = SelectedSheet?.Sheet;
            if (si == null || !string.Equals(si.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
                return null;
            int? effective = VagnDisplayColorHelper.GetEffectiveTabellFargArgb(_plan, _plan.Settings, si);
            if (effective is not { } argb)
                return null;

            // The ARGB int is reinterpreted as unsigned so the alpha byte is taken as a byte; for
            // example 0x80FF0000 gives alpha 0x80, red 0xFF, green 0 and blue 0.
            uint u = (uint)argb;
            var b = new SolidColorBrush(Color.FromArgb(
                (byte)((u >> 24) & 0xFF),
                (byte)((u >> 16) & 0xFF),
                (byte)((u >> 8) & 0xFF),
                (byte)(u & 0xFF)));
            // Freezing makes the new brush immutable, which WPF allows to be shared and rendered
            // without further change tracking.
            b.Freeze();
            return b;
        }
    }

    /// <summary>
    /// The window title brush is raised first, then header chrome for each pane, then header labels
    /// for each pane.
    /// </summary>
    private void RefreshTitleAndPaneHeaderChrome()
    {
        OnPropertyChanged(nameof(TitleBarChromeBrush));
        foreach (GridPaneViewModel pane in _panes)
            pane.RaisePaneHeaderChromeChanged();
        foreach (GridPaneViewModel pane in _panes)
            pane.RaisePaneHeaderLabelChanged();
    }

    /// <summary>
    /// Builds the same colour brush as TitleBarChromeBrush, but for a given pane's sheet instead of
    /// the window's selected sheet.
    /// </summary>
    private Brush? BuildPaneHeaderChromeBrush(SheetViewModel? sheet)
    {
        if (_plan == null)
            return null;
        SheetInstance? si = sheet?.Sheet;
        if (si == null || !string.Equals(si.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        int? effective = VagnDisplayColorHelper.GetEffectiveTabellFargArgb(_plan, _plan.Settings, si);
        if (effective is not { } argb)
            return null;

        uint u = (uint)argb;
        var b = new SolidColorBrush(Color.FromArgb(
            (byte)((u >> 24) & 0xFF),
            (byte)((u >> 16) & 0xFF),
            (byte)((u >> 8) & 0xFF),
            (byte)(u & 0xFF)));
        b.Freeze();
        return b;
    }

    #endregion

    #region Vagnmall i verktygscellen


    public VagnTemplateListItem? SelectedVagnTemplateEntry
    {
        get => _selectedVagnTemplateEntry;
        set
        {
            if (!SetProperty(ref _selectedVagnTemplateEntry, value))
                return;
            // While _suppressVagnTemplateSelection is set, only the stored selection changes and
            // the sheet keeps its template.
            if (_suppressVagnTemplateSelection)
                return;

            if (value != null && ShowVagnSidePanel && ActivePane.SelectedSheet != null)
            {
                // When editing is refused, the template list is rebuilt instead of applying the
                // choice.
                if (!EnsureCanEditPlan())
                {
                    RefreshVagnTemplateList();
                    return;
                }

                var si = ActivePane.SelectedSheet.Sheet;
                // The template id is stored on the sheet before the template trio is applied, and
                // the save runs before every pane reloads its rows.
                si.VagnTemplateId = value.Id;
                if (_plan != null)
                    ApplyVagnMallTrioRespectingPrimarEtikett(si, value.Id, _plan);
                TryAutoSave();
                ReloadVagnSheetRowsInAllPanes();
                RefreshEtikettList();
                RefreshTitleAndPaneHeaderChrome();
                // In grouped navigator order a new template can change the sheet's primary
                // etikett, so the sheets are reordered, the tree rebuilt and the tree selection
                // resynced to the active pane.
                if (_plan != null &&
                    _plan.Settings.VagnNavigatorOrderMode == VagnNavigatorOrderMode.GroupByPrimarEtikett)
                {
                    ReorderVagnSheetsInPlan();
                    BuildTree();
                    SyncTreeToActivePaneSheet();
                }
            }

            // Runs for every unsuppressed selection change, including a null selection or one made
            // with the side panel hidden.
            CommandManager.InvalidateRequerySuggested();
        }
    }
    #endregion

    #region View models

    /// <summary>
    /// Rows and the other pane members read through ActivePane, so they refer to a different pane
    /// as soon as _activePaneIndex changes.
    /// </summary>
    public ObservableCollection<RowViewModel> Rows => ActivePane.Rows;
    public IReadOnlyList<GridPaneViewModel> Panes => _panes;
    public GridPaneViewModel ActivePane => _panes[_activePaneIndex];
    public int PaneCount => _panes.Count;

    public event Action<string>? ProcentkurvorNameEditorFocusRequested;

    public event Action<string, int>? KvmTemplateEditorCellFocusRequested;

    public event Action? NonModalAuxiliaryWindowsShouldClose;

    public event Action? PaneLayoutChanged;

    public event Action? ActivePaneChanged;

    public event Action? PlanResultsRecalculated;

    public event Action? PlanScenarioSwitched;

    public bool ShowPreYearColumn
    {
        get => ActivePane.ShowPreYearColumn;
        // Stored on the active pane, so each pane keeps its own pre-year column setting.
        private set
        {
            ActivePane.ShowPreYearColumn = value;
            OnPropertyChanged(nameof(ShowPreYearColumn));
        }
    }

    public PlanState? Plan => _plan;
    public CoreModel? Model => _model;

    public string? CurrentDocumentPath => _documentPath;
    #endregion

    #region State

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string FileName
    {
        get => _fileName;
        set
        {
            if (!SetProperty(ref _fileName, value))
                return;
            OnPropertyChanged(nameof(StatusBarRightText));
        }
    }

    /// <summary>
    /// Progress text, when present, takes precedence over the document path; with neither, the
    /// status bar's right side is empty.
    /// </summary>
    public string StatusBarRightText => _statusBarProgressRight ?? _documentPath ?? "";


    public int UiZoomPercent
    {
        get => _uiZoomPercent;
        set
        {
            // Out-of-range values are clamped rather than rejected; UiZoomScale follows, so 150
            // percent gives a scale of 1.5.
            int clamped = Math.Clamp(value, UiZoomMinPercent, UiZoomMaxPercent);
            if (!SetProperty(ref _uiZoomPercent, clamped))
            {
                return;
            }

            OnPropertyChanged(nameof(UiZoomScale));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public double UiZoomScale => _uiZoomPercent / 100.0;

    public void ZoomInFromShortcut() => ZoomInUi();

    public void ZoomOutFromShortcut() => ZoomOutUi();

    public void ZoomResetFromShortcut() => ZoomResetUi();

    /// <summary>
    /// Zoom steps are limited to the allowed range, so zooming in at the maximum leaves the value
    /// unchanged.
    /// </summary>
    private void ZoomInUi() => UiZoomPercent = Math.Min(UiZoomMaxPercent, _uiZoomPercent + UiZoomStepPercent);

    private void ZoomOutUi() => UiZoomPercent = Math.Max(UiZoomMinPercent, _uiZoomPercent - UiZoomStepPercent);

    private void ZoomResetUi() => UiZoomPercent = 100;


    public bool IsCalculationProgressOverlay
    {
        get => _isCalculationProgressOverlay;
        private set
        {
            // The progress text is raised together with the overlay flag only when the flag
            // actually changes.
            if (SetProperty(ref _isCalculationProgressOverlay, value))
                OnPropertyChanged(nameof(CalculationProgressText));
        }
    }


    public string? CalculationProgressText
    {
        get => _calculationProgressText;
        private set => SetProperty(ref _calculationProgressText, value);
    }


    public bool ShowGoalSeekCancelButton
    {
        get => _showGoalSeekCancelButton;
        private set => SetProperty(ref _showGoalSeekCancelButton, value);
    }

    public bool HasPlan => _plan != null;

    public bool IsDocumentLoading
    {
        get => _isDocumentLoading;
        private set => SetProperty(ref _isDocumentLoading, value);
    }

    /// <summary>
    /// The back link needs a plan, a target pane index and a non-empty display name.
    /// </summary>
    public bool ShowPaneBackLink =>
        _plan != null && _paneBackTargetPaneIndex.HasValue &&
        !string.IsNullOrEmpty(_paneBackDisplayName);

    public string PaneBackDisplayName => _paneBackDisplayName;

    public string PaneBackPrimaryText =>
        !string.IsNullOrEmpty(_paneBackDisplayName) ? "Tillbaka till " + _paneBackDisplayName + " " : "";

    public string PlanDisplayName
    {
        get => _plan?.Settings.PlanName ?? "";
        set
        {
            if (_plan == null)
                return;

            // Null is treated as an empty name, so clearing the field and setting null are the
            // same change.
            string next = value ?? "";
            if (_plan.Settings.PlanName == next)
                return;

            if (!EnsureCanEditPlan())
            {
                OnPropertyChanged(nameof(PlanDisplayName));
                return;
            }

            _plan.Settings.PlanName = next;
            OnPropertyChanged(nameof(PlanDisplayName));
            TryAutoSave();
        }
    }

    public string ActiveScenarioDisplayName
    {
        get
        {
            if (_plan == null)
                return "";

            // Empty unless user scenarios exist, an active id is set, that id matches a scenario,
            // and that scenario is not the current state.
            if (!ScenarioManager.HasUserScenarios(_plan))
                return "";

            if (string.IsNullOrEmpty(_activeScenarioId))
                return "";

            Scenario? active = null;
            foreach (Scenario s in _plan.Scenarios)
            {
                if (s.Id == _activeScenarioId)
                {
                    active = s;
                    break;
                }
            }

            if (active == null || active.IsCurrentState)
                return "";

            // When the live plan no longer matches the active scenario's snapshot, a generic label
            // is shown instead of the scenario name.
            if (!ScenarioManager.LivePlanMatchesUserScenarioSnapshot(_plan, active))
                return "Aktuellt Scenario";

            return active.Name ?? "";
        }
    }

    public bool ShowActiveScenarioInHeader => !string.IsNullOrEmpty(ActiveScenarioDisplayName);

    public string YearRange
    {
        get
        {
            if (_plan == null)
                return "";
            return $"{_plan.Settings.FirstYear}–{_plan.Settings.LastYear}";
        }
    }

    public bool AutomatiskFinansiering
    {
        get => _automatiskFinansiering;
        set
        {
            // The edit check runs only with a plan and only when BLAuto would change; refused, the
            // property is raised so the toggle reverts.
            if (_plan != null && _plan.Settings.BLAuto != value && !EnsureCanEditPlan())
            {
                OnPropertyChanged(nameof(AutomatiskFinansiering));
                return;
            }

            // The previous value is captured before SetProperty, so the disable branch can tell a
            // real switch from on to off.
            var prev = _automatiskFinansiering;
            if (!SetProperty(ref _automatiskFinansiering, value))
                return;
            if (_plan != null)
            {
                _plan.Settings.BLAuto = value;
                // Automatic financing and including Vagn sheets in financing are kept as
                // opposites.
                _plan.Settings.InkluderaVagnarIFinansiering = !value;
            }
            if (value)
                SetFinansieringAwaitingFirstRecalcAfterEnable(true);
            else
            {
                SetFinansieringAwaitingFirstRecalcAfterEnable(false);
                if (prev && _plan != null)
                {
                    // After a switch from on to off, the user decides whether simulated financing
                    // is cleared; the recalculation runs either way.
                    if (_dialogService.ShowYesNo("Nollställ simulerad finansiering?", "Automatisk finansiering"))
                        LiquidFinancingGoalSeeker.ClearSimulatedFinancing(_plan);
                    try
                    {
                        RecalculateAfterCellEdit();
                    }
                    catch (Exception ex) { StatusText = "Beräkningsfel: " + ex.Message; }
                }
            }

            OnPropertyChanged(nameof(ShowFinansieringDetailControls));
            CommandManager.InvalidateRequerySuggested();
            TryAutoSave();
        }
    }

    public int FinansieringStartYear
    {
        get => _finansieringStartYear;
        set
        {
            if (_finansieringStartYear == value)
                return;
            // With no plan loaded the field changes without an edit check, and the plan setting is
            // written only when a plan exists.
            if (_plan != null && !EnsureCanEditPlan())
            {
                OnPropertyChanged(nameof(FinansieringStartYear));
                return;
            }

            _finansieringStartYear = value;
            OnPropertyChanged(nameof(FinansieringStartYear));
            if (_plan != null)
                _plan.Settings.FinansieringStartYear = value;
            OnFinansieringParameterChanged();
        }
    }

    public string UbLikvidaMedelTkrText
    {
        get => _ubLikvidaMedelTkr;
        set
        {
            // The filtered text is what is stored and compared, so input that filters to the
            // current text changes nothing.
            var f = FilterBeloppTkr(value);
            if (_plan != null && f != _ubLikvidaMedelTkr && !EnsureCanEditPlan())
            {
                OnPropertyChanged(nameof(UbLikvidaMedelTkrText));
                return;
            }
            if (!SetProperty(ref _ubLikvidaMedelTkr, f))
                return;
            if (_plan != null)
            {
                // Text that TryParseUbLikvidaMedel cannot parse stores null in the plan setting.
                _plan.Settings.UbLikvidaMedelTkr = TryParseUbLikvidaMedel(f, out var v)
                    ? v
                    : null;
                // The setter never recalculates; when _beraknaVidVarjeForandring is false the
                // model is marked dirty instead.
                if (!_beraknaVidVarjeForandring)
                {
                    SetModelDirty(true);
                }
            }
        }
    }

    /// <summary>
    /// Applies the financing parameters after the liquid funds text has been edited, which the
    /// setter alone does not do; nothing happens without a plan.
    /// </summary>
    public void CommitUbLikvidaMedel()
    {
        if (_plan == null)
            return;
        OnFinansieringParameterChanged();
    }
    #endregion
}
