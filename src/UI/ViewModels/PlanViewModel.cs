/*
 * Holds the state and wiring of a WPF view model for one plan document: its grid panes, document
 * path and edit-lock tracking, formula bar context, side panel and window flags, zoom, and
 * golden-comparison highlighting. The constructor takes an injected dialog service and sync root
 * detector, loads a CoreModel, and builds a FormulaEngine over that same model. It then seeds one
 * active pane and creates every RelayCommand. Most command predicates require an open plan (_plan
 * not null) and often a writable one (!IsReadOnly). The observable collections are created last,
 * followed by a refresh of the recent-files menu.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    /// <summary>
    /// Grid panes shown side by side. The constructor seeds pane 0 as active, and AddPaneCommand
    /// can run only while the count is below MaxPanes.
    /// </summary>
    private readonly List<GridPaneViewModel> _panes = new();
    private string _paneBackDisplayName = "";
    private int? _paneBackTargetPaneIndex;
    private bool _suppressTreeSelection;

    /// <summary>
    /// Public constants are copied into any calling assembly at compile time, so changing a value
    /// requires those callers to be rebuilt.
    /// </summary>
    public const string ProcentkurvorNavigationSheetId = "__nav_procentkurvor__";
    public const string KvmTemplateNavigationSheetId = "__nav_kvm_mallar__";
    /// <summary>
    /// Upper bound checked by AddPaneCommand's predicate. Because the constructor already adds one
    /// pane, that command can add at most three more.
    /// </summary>
    public const int MaxPanes = 4;

    /// <summary>
    /// Loaded once per view model in the constructor and handed to _engine, so the engine and this
    /// view model work on the same model instance.
    /// </summary>
    private readonly CoreModel _model;
    private readonly FormulaEngine _engine;
    private readonly IDialogService _dialogService;
    private readonly ISyncRootDetector _syncRootDetector;
    /// <summary>
    /// Null means no plan is open. Almost every command predicate tests this, and
    /// GetCellStoredValue and GetSheetLabel return "" while it is null.
    /// </summary>
    private PlanState? _plan;
    /// <summary>
    /// RefreshFileMetaCommand requires a non-empty path in addition to an open plan, so a plan that
    /// has not yet been saved cannot refresh file metadata.
    /// </summary>
    private string? _documentPath;
    private EditLockSnapshot? _myCheckout;
    private EditLockSnapshot? _observedLock;
    private long _loadedRevision;
    private long _dismissedRemoteSaveRevision;
    private bool _documentPathOnMsSyncRoot;
    /// <summary>
    /// Starts as a constructed RevisionInfo rather than null, so reads need no null check before
    /// any revision has been observed.
    /// </summary>
    private RevisionInfo _observedRevision = new RevisionInfo(0, "", null);

    /// <summary>
    /// The constructor sets this to 0 and creates pane 0 with IsActive = true. Keep this index and
    /// the panes' IsActive flags in step.
    /// </summary>
    private int _activePaneIndex;
    private string? _paneBackSheetId;
    private string? _paneBackChartId;
    private PaneBackRestoreSnapshot? _paneBackRestoreCell;
    private int _spacerSeq;
    private string _formulaBarSyncedText;
    /// <summary>
    /// Status-bar text shown while _plan is still null.
    /// </summary>
    private string _statusText = "Ingen plan öppen";
    private string _fileName = "";
    private string _formulaBarText = "";
    /// <summary>
    /// Together with _formulaContextYear and _formulaContextKind, identifies the cell the formula
    /// bar refers to. The row and year are exposed read-only through the internal FormulaContextRow
    /// and FormulaContextYear.
    /// </summary>
    private RowViewModel? _formulaContextRow;
    private int? _formulaContextYear;
    private FormulaContextKind _formulaContextKind;

    /// <summary>Användarblock: senaste markerade rutan utanför C23-formellrad (kolumn-etikett / C24 / rad 23 etikett). Bär beredning vid busy när inget CellView är aktivt.</summary>
    private SheetInstance? _userBlockContextSheet;
    private UserBlockRegionKind _userBlockContextKind;
    private int _userBlockContextRow;
    private int _userBlockContextCol;
    private string _ubLikvidaMedelTkr = "";
    private bool _automatiskFinansiering;
    private int _finansieringStartYear;
    private bool _isModelDirty;
    /// <summary>Efter <b>Automatisk beredning</b> på: vänta med formel-skrivskyddning till första lyckade finansieringsberedningen.</summary>
    private bool _finansieringAwaitingFirstRecalcAfterEnable;
    private bool _isRecalculating;
    private bool _beraknaVidVarjeForandring = true;
    private string? _calculationProgressText = "";
    /// <summary>Re-entrancy guard for loading a plan (file load).</summary>
    private bool _isDocumentLoading;
    /// <summary>
    /// Keyed by sheet id, row id and year. A null value means no manual user-formula cell is
    /// pending.
    /// </summary>
    private (string SheetId, string RowId, int Year)? _pendingManualUserFormulaCell;
    /// <summary>
    /// A single nullable tuple holding one cell's key and its previous text, so it keeps at most
    /// one cell edit to undo at a time.
    /// </summary>
    private (string sheetId, string rowId, int year, string old)? _lastCellUndo;
    private bool _suppressCloseConfirm;
    private string? _activeScenarioId;

    /// <summary>
    /// VagnRemoveTemplateCommand and VagnEditTemplateCommand can run only while this is non-null,
    /// the vagn side panel is shown, and the plan is writable.
    /// </summary>
    private VagnTemplateListItem? _selectedVagnTemplateEntry;
    private bool _suppressVagnTemplateSelection;
    private bool _showVagnOrdnaPanel;
    private bool _showVagnSummeringPanel;
    private bool _showInvestmentParametersWindow;
    private string? _investmentParametersWindowSheetId;
    private InvestmentParametersWindowViewModel? _activeInvestmentParametersWindowVm;
    private bool _showInvesteringskalkylWindow;
    private string? _investeringskalkylWindowSheetId;
    private InvesteringskalkylWindowViewModel? _activeInvesteringskalkylWindowVm;
    private bool _showAnvandarformlerWindow;
    private AnvandarformlerWindowViewModel? _activeAnvandarformlerWindowVm;
    private bool _anvandarformlerIncludeUserBlocks;
    private bool _vagnSummeringMultiEtikettMode;
    /// <summary>
    /// Defaults to true, so the multi-etikett summering combines selections with AND until changed.
    /// </summary>
    private bool _vagnSummeringMultiEtikettCombineAnd = true;
    private bool _vagnSummeringEtikettCombineDefaultApplied;
    private int _vagnSummeringLastMultiEtikettSelectedCount;
    private string? _vagnSummeringSingleSelectedEtikettId;
    private bool _suppressVagnSummeringSync;
    private bool _showVakanskurvaBulkPanel;
    private bool _showVakanskurvaAoPanel;

    /// <summary>
    /// Also defaults to true. This is the AND/OR choice for the bulk vakanskurva panel, kept
    /// separate from the summering panel's choice.
    /// </summary>
    private bool _vakanskurvaBulkCombineAnd = true;
    /// <summary>
    /// Gates all three vakanskurva copy commands. None of them can run while this is null.
    /// </summary>
    private string? _vakanskurvaBulkSelectedCurveId;
    private bool _vakanskurvaBulkMultiEtikettMode;

    /// <summary>Internal dev helper — intentionally <b>off</b>.</summary>
    public bool ShowDevTools { get; } = false;

    /// <summary>
    /// Exposes the injected dialog service so other code can use the same instance this view model
    /// uses.
    /// </summary>
    public IDialogService DialogService => _dialogService;

    internal RowViewModel? FormulaContextRow => _formulaContextRow;

    internal int? FormulaContextYear => _formulaContextYear;

    /// <summary>Suggested filename (always .valravan2) for a document that has not yet been saved to a path.</summary>
    private string? _suggestedValravan2SaveFileName;

    /// <summary>
    /// Zoom bounds. ZoomInCommand is enabled while _uiZoomPercent is below 200, and ZoomOutCommand
    /// while it is above 50. Starting from 100, ten steps of 10 reach 200 and five steps of 10
    /// reach 50.
    /// </summary>
    private const int UiZoomMinPercent = 50;
    private const int UiZoomMaxPercent = 200;
    private const int UiZoomStepPercent = 10;

    private int _uiZoomPercent = 100;

    private string _statusBarProgressRight;

    private bool _isCalculationProgressOverlay;

    private bool _showGoalSeekCancelButton;

    /// <summary>
    /// Nullable. It only exists while a goal seek can be cancelled, and CancelGoalSeekCommand acts
    /// through it.
    /// </summary>
    private System.Threading.CancellationTokenSource? _goalSeekCts;

    private bool _goldenHighlightActive;

    /// <summary>
    /// Set of (sheet, row, year) cells flagged as differing in golden highlighting.
    /// </summary>
    private HashSet<(string sheetId, string rowId, int year)>? _goldenMismatchCells;

    /// <summary>
    /// Uses the same key as _goldenMismatchCells and pairs each cell with its expected and computed
    /// values, e.g. (3.0, 2.5).
    /// </summary>
    private Dictionary<(string sheetId, string rowId, int year), (double expected, double computed)>?
        _goldenMismatchValues;

    private bool _goldenKundfilActive;

    public bool GoldenKundfilActive => _goldenKundfilActive;

    private string? _goldenKundfilCustomerFolder;
    private string? _goldenKundfilBaseName;

    private string? _activeProjektrapportPanelSheetId;

    private string? _activeEgenRapportPanelSheetId;

    private string? _activeSnabbdiagramChartId;

    private string? _activeKombodiagramChartId;

    /// <summary>
    /// A DispatcherTimer raises Tick on its dispatcher's thread, so here view model state can be
    /// read and written from the handler without marshalling.
    /// </summary>
    private DispatcherTimer? _fileMetaPollTimer;

    /// <summary>
    /// Counts engine recalculation calls so tests can assert how many ran.
    /// </summary>
    private int _engineRecalculateInvocationCountForTests;

    // ── Recent files ────────────────────────────────────────────────────────

    private const int MaxRecentFiles = 10;

    /// <summary>
    /// Debounce timer for auto-save. Restarting a DispatcherTimer pushes its Tick back, so a burst
    /// of changes leads to a single save.
    /// </summary>
    private DispatcherTimer? _debouncedAutoSaveTimer;

    /// <summary>
    /// Chains to the main constructor with a WpfDialogService and a null detector, which makes that
    /// constructor create a default SyncRootDetector.
    /// </summary>
    public PlanViewModel()
        : this(new WpfDialogService(), null)
    {
    }

    /// <summary>
    /// Tests can inject their own dialog service and detector. Omitting the detector, or passing
    /// null, falls back to SyncRootDetector.
    /// </summary>
    public PlanViewModel(IDialogService dialogService, ISyncRootDetector? syncRootDetector = null)
    {
        _dialogService = dialogService;
        _syncRootDetector = syncRootDetector ?? new SyncRootDetector();
        // Builds the model before the engine because FormulaEngine takes the model in its
        // constructor.
        _model = new CoreModelLoader().Load();
        _engine = new FormulaEngine(_model);
        // The pane receives BuildPaneHeaderLabel and BuildPaneHeaderChromeBrush as callbacks, so
        // it can compute its own header text and brush from this view model.
        _panes.Add(new GridPaneViewModel(0, BuildPaneHeaderLabel, BuildPaneHeaderChromeBrush) { IsActive = true });
        _activePaneIndex = 0;

        ImportLegacyCommand = new RelayCommand(ImportLegacy, null);
        // SaveCommand's predicate is CanSaveOrCheckIn rather than a plain _plan check, so saving
        // also depends on the check-in state.
        SaveCommand = new RelayCommand(SavePlan, CanSaveOrCheckIn);
        SaveAsCommand = new RelayCommand(() => SavePlanAs(), () => _plan != null);
        ExportKoncernAnalyticsCommand = new RelayCommand(ExportKoncernAnalytics, () => _plan != null);
        OpenCommand = new RelayCommand(OpenPlan, null);
        CheckOutCommand = new RelayCommand(CheckOut, CanCheckOut);
        CheckInCommand = new RelayCommand(CheckIn, CanCheckIn);
        RefreshFileMetaCommand = new RelayCommand(RefreshFileMeta,
            () => _plan != null && !string.IsNullOrEmpty(_documentPath));
        // Reload and dismiss both require a remote save to be available and the file-sharing UI to
        // be shown.
        ReloadFromDiskCommand = new RelayCommand(ReloadFromDisk, () => RemoteSaveAvailable && ShowFileSharingUi);
        DismissRemoteSaveNoticeCommand = new RelayCommand(DismissRemoteSaveNotice,
            () => RemoteSaveAvailable && ShowFileSharingUi);
        NewPlanCommand = new RelayCommand(NewPlan, null);
        ChangeBudgetYearCommand = new RelayCommand(ChangeBudgetYear, () => _plan != null && !IsReadOnly);
        AddPlanYearsCommand = new RelayCommand(AddPlanYears, () => _plan != null && !IsReadOnly);
        RemovePlanYearsCommand = new RelayCommand(RemovePlanYears, () => _plan != null && !IsReadOnly);

        // Adding an AO or a vagn is additionally blocked while ScenariosLockStructure is true.
        AddAoCommand = new RelayCommand(AddAo, () => _plan != null && !ScenariosLockStructure && !IsReadOnly);
        RemoveAoCommand = new RelayCommand(RemoveAo, CanRemoveAo);
        RenameAoCommand = new RelayCommand(RenameAo, CanRenameAo);
        AddVagnCommand = new RelayCommand(AddVagn, () => _plan != null && !ScenariosLockStructure && !IsReadOnly);
        RemoveVagnCommand = new RelayCommand(RemoveVagn, CanRemoveVagn);
        RenameVagnCommand = new RelayCommand(RenameVagn, CanRenameVagn);
        AddProjektrapportCommand = new RelayCommand(AddProjektrapport, () => _plan != null && !IsReadOnly);
        RemoveProjektrapportCommand = new RelayCommand(RemoveProjektrapport, CanRemoveProjektrapport);
        RenameProjektrapportCommand = new RelayCommand(RenameProjektrapport, CanRenameProjektrapport);
        AddEgenRapportCommand = new RelayCommand(AddEgenRapport, () => _plan != null && !IsReadOnly);
        RemoveEgenRapportCommand = new RelayCommand(RemoveEgenRapport, CanRemoveEgenRapport);
        RenameEgenRapportCommand = new RelayCommand(RenameEgenRapport, CanRenameEgenRapport);
        AddEgnaAnteckningCommand = new RelayCommand(AddEgnaAnteckning, () => _plan != null && !IsReadOnly);
        RemoveEgnaAnteckningCommand = new RelayCommand(RemoveEgnaAnteckning, CanRemoveEgnaAnteckning);
        RenameEgnaAnteckningCommand = new RelayCommand(RenameEgnaAnteckning, CanRenameEgnaAnteckning);

        VagnNewTemplateCommand = new RelayCommand(VagnNewTemplate,
            () => _plan != null && ShowVagnSidePanel && !IsReadOnly);
        VagnRemoveTemplateCommand = new RelayCommand(VagnRemoveTemplate,
            () => _plan != null && ShowVagnSidePanel && _selectedVagnTemplateEntry != null && !IsReadOnly);
        VagnEditTemplateCommand = new RelayCommand(VagnEditTemplate,
            () => _plan != null && ShowVagnSidePanel && _selectedVagnTemplateEntry != null && !IsReadOnly);
        EtikettNewCommand = new RelayCommand(EtikettNy, () => _plan != null && ShowVagnSidePanel && !IsReadOnly);
        // Only needs an open plan. Unlike most editing commands, it is not disabled when the plan
        // is read-only.
        FinansieringBeraknaNuCommand = new RelayCommand(FinansieringBeraknaNu, () => _plan != null);
        CancelGoalSeekCommand = new RelayCommand(CancelGoalSeek, null);
        GoldenHighlightCommand = new RelayCommand(ToggleGoldenHighlight, () => _plan != null);
        GoldenKundfilHighlightCommand = new RelayCommand(ToggleGoldenKundfilHighlight, null);
        SaveComboChartsYamlCommand = new RelayCommand(SaveComboChartsYaml, () => _plan != null);
        SaveVagnDefaultTemplatesYamlCommand = new RelayCommand(SaveVagnDefaultTemplatesYaml, () => _plan != null);
        AddPaneCommand = new RelayCommand(AddPane, () => _plan != null && _panes.Count < MaxPanes);
        VagnTabellFargCommand = new RelayCommand(SetVagnTabellFarg,
            () => _plan != null && ShowVagnSidePanel && !IsReadOnly);

        VagnOrdnaPanelCloseCommand = new RelayCommand(() => ShowVagnOrdnaPanel = false, null);
        VagnSummeringPanelCloseCommand = new RelayCommand(() => ShowVagnSummeringPanel = false, null);
        InvestmentParametersWindowCloseCommand = new RelayCommand(RequestCloseInvestmentParametersWindow, null);
        // Opening works by setting ShowInvestmentParametersWindow. It is allowed only on a vagn
        // sheet whose investment parameters are active and only while writable.
        OpenInvestmentParametersWindowCommand = new RelayCommand(() => ShowInvestmentParametersWindow = true,
            () => _plan != null && ShowVagnSidePanel && IsCurrentVagnInvestmentParametersActive && !IsReadOnly);
        InvesteringskalkylWindowCloseCommand = new RelayCommand(RequestCloseInvesteringskalkylWindow, null);
        OpenInvesteringskalkylWindowCommand = new RelayCommand(() => ShowInvesteringskalkylWindow = true,
            () => _plan != null && ShowVagnSidePanel);
        AnvandarformlerWindowCloseCommand = new RelayCommand(RequestCloseAnvandarformlerWindow, null);
        // Enabled only if UserFormulaCatalog.HasAny reports at least one user formula for the
        // model and plan.
        OpenAnvandarformlerWindowCommand = new RelayCommand(() => ShowAnvandarformlerWindow = true,
            () => _plan != null && UserFormulaCatalog.HasAny(_model, _plan));
        PickVacancyCurveCommand = new RelayCommand(PickVacancyCurveForCurrentSheet,
            () => _plan != null && IsCurrentSheetVacancyCurveActive && !IsReadOnly);
        VagnSummeringValjAllaVagnarCommand = new RelayCommand(VagnSummeringValjAllaVagnar, () => _plan != null);
        VagnSummeringValjIngaVagnarCommand = new RelayCommand(VagnSummeringValjIngaVagnar, () => _plan != null);
        VakanskurvaBulkPanelCloseCommand = new RelayCommand(() => ShowVakanskurvaBulkPanel = false, null);
        VakanskurvaAoPanelCloseCommand = new RelayCommand(() => ShowVakanskurvaAoPanel = false, null);
        OpenVakanskurvaAoPanelCommand = new RelayCommand(OpenVakanskurvaAoPanel, () => _plan != null);
        VakanskurvaKopieraAllaAoCommand = new RelayCommand(VakanskurvaKopieraAllaAo,
            () => _plan != null && _vakanskurvaBulkSelectedCurveId != null && !IsReadOnly);
        VakanskurvaKopieraAllaVagnarCommand = new RelayCommand(VakanskurvaKopieraAllaVagnar,
            () => _plan != null && _vakanskurvaBulkSelectedCurveId != null && !IsReadOnly);
        // Also needs at least one selected row in VakanskurvaBulkEtikettRows. That collection is
        // assigned further down in this constructor and is read whenever the predicate runs.
        VakanskurvaKopieraVagnarValdaEtiketterCommand = new RelayCommand(VakanskurvaKopieraVagnarValdaEtiketter,
            () => _plan != null && _vakanskurvaBulkSelectedCurveId != null && !IsReadOnly
                  && VakanskurvaBulkEtikettRows.Any(r => r.IsSelected));

        ScenarioCreateCommand = new RelayCommand(ScenarioCreate, () => _plan != null && !IsReadOnly);
        ScenarioSaveCommand = new RelayCommand(ScenarioSave, CanScenarioSave);
        ScenarioDeleteCommand = new RelayCommand(ScenarioDelete, CanScenarioDelete);
        // Delete-all is offered only when ScenarioManager.HasUserScenarios reports user scenarios
        // for the plan.
        ScenarioDeleteAllCommand = new RelayCommand(ScenarioDeleteAll,
            () => _plan != null && ScenarioManager.HasUserScenarios(_plan) && !IsReadOnly);
        ScenarioRenameCommand = new RelayCommand(ScenarioRename, CanScenarioRename);

        OpenRecentFileCommand = new RelayCommand(OpenRecentFile, null);
        // The zoom predicates compare only against the bounds, so a step that lands exactly on 200
        // or 50 disables further zoom in that direction.
        ZoomInCommand = new RelayCommand(ZoomInUi, () => _uiZoomPercent < UiZoomMaxPercent);
        ZoomOutCommand = new RelayCommand(ZoomOutUi, () => _uiZoomPercent > UiZoomMinPercent);
        ZoomResetCommand = new RelayCommand(ZoomResetUi, null);
        CloseAndExitCommand = new RelayCommand(CloseAndExit, null);

        RecentFiles = new ObservableCollection<RecentFileEntry>();
        TreeNodes = new ObservableCollection<SheetTreeNode>();
        ScenarioNodes = new ObservableCollection<ScenarioTreeNode>();
        ChartNodes = new ObservableCollection<ChartTreeNode>();
        YearColumns = new ObservableCollection<int>();
        VagnTemplateEntries = new ObservableCollection<VagnTemplateListItem>();
        EtikettEntries = new ObservableCollection<EtikettListRowViewModel>();
        VagnSummeringEtikettRows = new ObservableCollection<VagnSummeringEtikettRowViewModel>();
        VakanskurvaBulkCurves = new ObservableCollection<RateCurveListItem>();
        VakanskurvaBulkEtikettRows = new ObservableCollection<VagnSummeringEtikettRowViewModel>();
        // Runs after every collection is assigned, so RecentFiles and the other collection
        // properties are already non-null when the menu is refreshed.
        RefreshRecentFilesMenu();
    }

    public ICommand ImportLegacyCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand SaveAsCommand { get; }
    public ICommand ExportKoncernAnalyticsCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand NewPlanCommand { get; }
    public ICommand ChangeBudgetYearCommand { get; }
    public ICommand AddPlanYearsCommand { get; }
    public ICommand RemovePlanYearsCommand { get; }
    public ICommand CheckOutCommand { get; }
    public ICommand CheckInCommand { get; }
    public ICommand RefreshFileMetaCommand { get; }
    public ICommand ReloadFromDiskCommand { get; }
    public ICommand DismissRemoteSaveNoticeCommand { get; }
    public ICommand AddAoCommand { get; }
    public ICommand RemoveAoCommand { get; }
    public ICommand RenameAoCommand { get; }
    public ICommand AddVagnCommand { get; }
    public ICommand RemoveVagnCommand { get; }
    public ICommand RenameVagnCommand { get; }
    public ICommand AddProjektrapportCommand { get; }
    public ICommand RemoveProjektrapportCommand { get; }
    public ICommand RenameProjektrapportCommand { get; }
    public ICommand AddEgenRapportCommand { get; }
    public ICommand RemoveEgenRapportCommand { get; }
    public ICommand RenameEgenRapportCommand { get; }
    public ICommand AddEgnaAnteckningCommand { get; }
    public ICommand RemoveEgnaAnteckningCommand { get; }
    public ICommand RenameEgnaAnteckningCommand { get; }
    public ICommand VagnNewTemplateCommand { get; }
    public ICommand VagnRemoveTemplateCommand { get; }
    public ICommand VagnEditTemplateCommand { get; }
    public ICommand EtikettNewCommand { get; }
    public ICommand FinansieringBeraknaNuCommand { get; }
    public ICommand CancelGoalSeekCommand { get; }
    public ICommand GoldenHighlightCommand { get; }
    public ICommand GoldenKundfilHighlightCommand { get; }

    /// <summary>
    /// Returns the raw stored text for the cell. It returns "" when no plan is open or when
    /// Cells.Get yields null, so callers never receive null.
    /// </summary>
    public string GetCellStoredValue(string sheetId, string rowId, int year) =>
        _plan?.Cells.Get(sheetId, rowId, year) ?? "";

    /// <summary>
    /// Matches sheet ids case-sensitively with ordinal comparison and takes the first match. It
    /// returns "" for no plan, an unknown id, or a null label; for example, "Ao1" does not match
    /// "ao1".
    /// </summary>
    public string GetSheetLabel(string sheetId) =>
        _plan?.Sheets.FirstOrDefault(s => string.Equals(s.Id, sheetId, StringComparison.Ordinal))?.Label ?? "";

    public ICommand SaveComboChartsYamlCommand { get; }
    public ICommand SaveVagnDefaultTemplatesYamlCommand { get; }
    public ICommand AddPaneCommand { get; }
    public ICommand VagnTabellFargCommand { get; }
    public ICommand VagnOrdnaPanelCloseCommand { get; }
    public ICommand VagnSummeringPanelCloseCommand { get; }
    public ICommand InvestmentParametersWindowCloseCommand { get; }
    public ICommand OpenInvestmentParametersWindowCommand { get; }
    public ICommand InvesteringskalkylWindowCloseCommand { get; }
    public ICommand OpenInvesteringskalkylWindowCommand { get; }
    public ICommand AnvandarformlerWindowCloseCommand { get; }
    public ICommand OpenAnvandarformlerWindowCommand { get; }
    public ICommand PickVacancyCurveCommand { get; }
    public ICommand VagnSummeringValjAllaVagnarCommand { get; }
    public ICommand VagnSummeringValjIngaVagnarCommand { get; }
    public ICommand VakanskurvaBulkPanelCloseCommand { get; }
    public ICommand VakanskurvaAoPanelCloseCommand { get; }
    public ICommand OpenVakanskurvaAoPanelCommand { get; }
    public ICommand VakanskurvaKopieraAllaAoCommand { get; }
    public ICommand VakanskurvaKopieraAllaVagnarCommand { get; }
    public ICommand VakanskurvaKopieraVagnarValdaEtiketterCommand { get; }
    public ICommand ScenarioCreateCommand { get; }
    public ICommand ScenarioSaveCommand { get; }
    public ICommand ScenarioDeleteCommand { get; }
    public ICommand ScenarioDeleteAllCommand { get; }
    public ICommand ScenarioRenameCommand { get; }
    public ICommand OpenRecentFileCommand { get; }
    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ZoomResetCommand { get; }
    public ICommand CloseAndExitCommand { get; }

    public ObservableCollection<RecentFileEntry> RecentFiles { get; }

    /// <summary>
    /// True only when at least one entry can be opened, so an empty list or a list of unopenable
    /// entries gives false.
    /// </summary>
    public bool HasRecentFiles => RecentFiles.Any(e => e.CanOpen);

    public ObservableCollection<SheetTreeNode> TreeNodes { get; }

    public ObservableCollection<ScenarioTreeNode> ScenarioNodes { get; }

    public ObservableCollection<ChartTreeNode> ChartNodes { get; }

    public ObservableCollection<int> YearColumns { get; }

    public ObservableCollection<VagnTemplateListItem> VagnTemplateEntries { get; }

    public ObservableCollection<EtikettListRowViewModel> EtikettEntries { get; }

    public ObservableCollection<VagnSummeringEtikettRowViewModel> VagnSummeringEtikettRows { get; }

    /// <summary>
    /// Compares the active pane's sheet type with "vagn" ignoring case, so "Vagn" and "VAGN" also
    /// show the panel. It is false when no plan is open or no sheet is selected.
    /// </summary>
    public bool ShowVagnSidePanel =>
        _plan != null
        && ActivePane.SelectedSheet != null
        && string.Equals(ActivePane.SelectedSheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the selected sheet's label when either the vagn panel or the AO panel applies, and
    /// "" otherwise.
    /// </summary>
    public string VagnToolsPanelTitle
    {
        get
        {
            if ((!ShowVagnSidePanel && !ShowAoSidePanel) || ActivePane.SelectedSheet == null)
                return "";
            return ActivePane.SelectedSheet.Label;
        }
    }

    /// <summary>
    /// Same case-insensitive type test as ShowVagnSidePanel, but with "ao", and it excludes the row
    /// that SheetNavigatorVisibility identifies as the summa AO tree row.
    /// </summary>
    public bool ShowAoSidePanel =>
        _plan != null
        && ActivePane.SelectedSheet != null
        && string.Equals(ActivePane.SelectedSheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
        && !SheetNavigatorVisibility.IsSummaAoTreeRow(ActivePane.SelectedSheet.Sheet);

    /// <summary>
    /// Uses SelectedSheet with an ordinal == comparison, so the type id must match exactly. A null
    /// SelectedSheet makes the result false.
    /// </summary>
    public bool IsProjektrapportPanelVisible => SelectedSheet?.SheetTypeId == "projektrapport";

    public ProjektrapportPanelViewModel? ActiveProjektrapportPanel { get; private set; }

    public bool IsEgenRapportPanelVisible => SelectedSheet?.SheetTypeId == "egen_rapport";

    public EgenRapportPanelViewModel? ActiveEgenRapportPanel { get; private set; }

    public bool IsDupontPanelVisible => SelectedSheet?.SheetTypeId == "dupont_modellen";

    public DupontPanelViewModel? ActiveDupontPanel { get; private set; }

    /// <summary>
    /// Chart panels are chosen by the selected chart's Kind. SingleValue shows the snabbdiagram
    /// panel and Combo the kombodiagram panel.
    /// </summary>
    public bool IsSnabbdiagramPanelVisible => SelectedChart?.Kind == ChartKind.SingleValue;

    public SnabbdiagramPanelViewModel? ActiveSnabbdiagramPanel { get; private set; }

    public bool IsKombodiagramPanelVisible => SelectedChart?.Kind == ChartKind.Combo;

    public KombodiagramPanelViewModel? ActiveKombodiagramPanel { get; private set; }

    /// <summary>
    /// Subscribers are called to redraw charts. The event is null until something subscribes.
    /// </summary>
    public event Action? ChartsNeedVisualRefresh;
}
