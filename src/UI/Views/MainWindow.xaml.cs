/*
 * Sets up and runs the main planning window. The constructor creates the PlanViewModel, makes it
 * the DataContext, and subscribes window handlers to its events and property changes. After the
 * first render it loads a pending document, skips autoload, or reopens the recent file, and then
 * applies panel and window visibility. Static fields hold frozen brushes, a frozen geometry and a
 * sealed header style that every instance shares, while instance fields track per-pane visuals in
 * lists indexed like _vm.Panes and flags that coordinate cell editing, the formula bar and
 * deferred focus. Preview key handling sends Alt and Ctrl shortcuts to view-model navigation, undo
 * and zoom, and pane-back navigation commits the active edit before it restores columns, charts
 * and selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;
using Valravan.Welvoria.Services.Help;
using Valravan.Welvoria.UI.ViewModels;
using MahApps.Metro.Controls;
using DataGridCell = System.Windows.Controls.DataGridCell;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridColumn = System.Windows.Controls.DataGridColumn;
using DataGridEditingUnit = System.Windows.Controls.DataGridEditingUnit;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using Point = System.Windows.Point;

namespace Valravan.Welvoria.UI.Views
{
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Single static converter instances, so every binding that refers to them shares one
        /// object instead of creating its own.
        /// </summary>
        private static readonly BooleanToVisibilityConverter BoolToVis = new();
        private static readonly AvailableSizeConverter AvailableSizeConverterInstance = new();
        /// <summary>
        /// Built once during static initialization by CreateCenteredColumnHeaderStyle. Because the
        /// style is sealed, this one instance can be given to any number of grids without being
        /// changed.
        /// </summary>
        private static readonly Style CenteredColumnHeaderStyle = CreateCenteredColumnHeaderStyle();

        /// <summary>
        /// Lower bounds for a table's extent, in WPF device-independent units.
        /// </summary>
        private const double MinTableExtentWidth = 420d;
        private const double MinTableExtentHeight = 160d;

        /// <summary>
        /// Assigned and frozen once in the static constructor. Frozen brushes cannot be modified
        /// and can be used from any thread.
        /// </summary>
        private static readonly SolidColorBrush ActivePaneBorderBrush;
        private static readonly SolidColorBrush InactivePaneBorderBrush;
        private static readonly SolidColorBrush BalanceSheetRowOutlineBrush;
        private static readonly SolidColorBrush CellCommentTriangleBrush;
        private static readonly Geometry CellCommentTriangleGeometry;
        private static readonly SolidColorBrush ValidationErrorBrush;

        /// <summary>
        /// Created in the constructor and never reassigned. Every handler in the window works
        /// through this view model.
        /// </summary>
        private readonly PlanViewModel _vm;

        /// <summary>
        /// Decodes the logo at the requested pixel height only, so WPF scales the width to keep the
        /// aspect ratio. The bitmap is then frozen so it can be shared. Any failure, such as a
        /// missing resource, returns null instead of throwing, so callers must handle a missing
        /// image.
        /// </summary>
        private static ImageSource? LoadValravanLogoDecoded(int decodePixelHeight)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri("pack://application:,,,/UI/Assets/ValravanLogga.png", UriKind.Absolute);
                bmp.DecodePixelHeight = decodePixelHeight;
                // OnLoad reads the whole image during EndInit, so the frozen bitmap no longer
                // depends on the resource stream afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Taskbar-, titel- och Alt+F4-ikon: använd <c>UI/Assets/Valravan.ico</c> med den sista (största) bildrutan.
        /// Om ICO inte kan läsas används samma <c>ValravanLogga.png</c> som i titelfältet.
        /// </summary>
        private static void TrySetWindowIcon(MetroWindow window)
        {
            try
            {
                const string icoUri = "pack://application:,,,/UI/Assets/Valravan.ico";
                var info = Application.GetResourceStream(new Uri(icoUri, UriKind.Absolute));
                // A missing resource returns quietly and leaves the icon unchanged. A decode
                // error, by contrast, goes on to the PNG fallback below.
                if (info?.Stream == null)
                {
                    return;
                }

                // The resource stream is copied into memory and disposed at once. The decoder then
                // reads a seekable in-memory stream that stays open until OnLoad decoding has
                // finished.
                using var mem = new MemoryStream();
                using (info.Stream)
                {
                    info.Stream.CopyTo(mem);
                }

                mem.Position = 0;
                var decoder = new IconBitmapDecoder(mem, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                // Frames[^1] takes the last frame, which the summary above treats as the largest.
                // An ICO with zero frames makes this index throw, and that case also falls into
                // the PNG fallback.
                window.Icon = decoder.Frames[^1];
            }
            catch
            {
                // Second attempt with the PNG. If this also fails, the window keeps whatever icon
                // it already had.
                try
                {
                    window.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/UI/Assets/ValravanLogga.png", UriKind.Absolute));
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Semi-bold header text, centred horizontally. Seal makes the style immutable before it is
        /// stored in the static field.
        /// </summary>
        private static Style CreateCenteredColumnHeaderStyle()
        {
            var style = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            style.Setters.Add(new Setter(DataGridColumnHeader.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(DataGridColumnHeader.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            style.Seal();
            return style;
        }
        /// <summary>
        /// Both start at 220 device-independent units until another width is stored in them.
        /// </summary>
        private GridLength _treeNavWidthBeforeCollapse = new(220);
        private GridLength _vagnToolsWidthBeforeCollapse = new(220);
        /// <summary>
        /// These per-pane lists are parallel to _vm.Panes: index i in each list refers to pane i.
        /// The SelectedVagnBaseYear handler and ApplyPaneBackNavigation both index these lists
        /// together with _vm.Panes on that basis.
        /// </summary>
        private readonly List<DataGrid> _paneGrids = new();
        private readonly List<ChartPaneView> _paneChartViews = new();
        private readonly List<DupontPaneView> _paneDupontViews = new();
        private readonly List<Border> _paneBorders = new();
        private readonly List<Border> _paneRightBlockHosts = new();
        private readonly List<Border> _paneBottomBlockHosts = new();
        private readonly List<Border> _paneEgnaAnteckningHosts = new();
        private readonly List<Grid> _paneContentHosts = new();

        /// <summary>
        /// While true, TryHandlePaneBackKeyboardShortcut declines Alt+Left, so the key stays with
        /// the cell editor instead of navigating back.
        /// </summary>
        private bool _isEditing;

        private TextBox? _cellEditingTextBox;
        private string? _pendingEditChar;

        private bool _skipNextGridCellEditCommit;

        /// <summary>
        /// När formelrutan committas med Enter/Tab medan en cellredigering är aktiv i gridet: ge fokus tillbaka
        /// till gridet efter att cellredigeringen committats (Dispatcher).
        /// </summary>
        private bool _pendingGridFocusAfterFormulaEdit;

        /// <summary>Enter i formelfältet flyttar cell ner; avvisa nästa LostFocus-commit.</summary>
        private bool _formulaBarEnterHandled;

        /// <summary>Celldestination efter formelföredning (skrivs till vm vid Dispatcher).</summary>
        private RowViewModel? _pendingGridNavRow;
        private DataGridColumn? _pendingGridNavCol;

        /// <summary>Undviker att stale async-formelfältsresult skriver över nyare val.</summary>
        private int _formulaBarUpdateRevision;

        /// <summary>Cache för cell-formel per (rad, år). Invalidas när cellvärde ändras eller aktiv fliknivå byts.</summary>
        private RowViewModel? _fillCachedRow;
        private int _fillCachedYear;

        /// <summary>Föregående fyllningsknappsvärde per rad – används för att invalidera cache när knappen ändras.</summary>
        private RowViewModel? _prevFillButtonRow;

        private bool _treePaneCollapsed;
        private bool _vagnToolsPaneCollapsed;
        private VagnSummeringWindow? _vagnSummeringWindow;
        private VagnOrdnaWindow? _vagnOrdnaWindow;
        private VakanskurvaBulkWindow? _vakanskurvaBulkWindow;
        private VakanskurvaAoWindow? _vakanskurvaAoWindow;
        private InvestmentParametersWindow? _investmentParametersWindow;
        private InvesteringskalkylWindow? _investeringskalkylWindow;
        private AnvandarformlerWindow? _anvandarformlerWindow;
        private FormulaFunctionHelpWindow? _formulaFunctionHelpWindow;
        private HelpWindow? _helpWindow;
        private HelpCatalog? _helpCatalog;
        private readonly List<string> _kvmTemplateColumnIds = new();
        private bool _cellCommentCommitOnClose = true;

        /// <summary>
        /// Created by its field initializer, which runs before the static constructor body, so the
        /// brush already exists when it is frozen there.
        /// </summary>
        private static readonly SolidColorBrush DefaultWindowTitleBrush = new(Color.FromRgb(30, 58, 95));

        private FormulaCompletionProvider? _completionProvider;
        private FormulaAutoCompletePopup? _cellAutoComplete;
        private string? _userBlockPendingEditChar;
        private bool _userBlockIsEditing;
        private string? _egnaAnteckningPendingEditChar;
        private bool _egnaAnteckningIsEditing;
        private TextBox? _userBlockEditingTextBox;
        private DataGrid? _activeGrid;
        private Popup? _cellCommentPopup;
        private TextBox? _cellCommentEditor;
        private RowViewModel? _cellCommentRow;
        private int _cellCommentYear;
        private string? _egenRapportReloadRowId;
        private DataGridColumn? _egenRapportReloadColumn;
        private DataGrid? _lastActiveCellGrid;
        private string? _lastActiveCellRowId;
        private DataGridColumn? _lastActiveCellColumn;
        private int _chartLayoutRebuildNesting;
        private bool _autoCompleteIsOpen;
        private bool _formulaBarEditSuppressedAutoCalc;

        /// <summary>
        /// Runs once, before the type is first used and after the static field initializers. Every
        /// brush and the geometry are frozen so all windows can share them unchanged.
        /// </summary>
        static MainWindow()
        {
            ValidationErrorBrush = CreateFrozenBrush(211, 47, 47);
            ActivePaneBorderBrush = new SolidColorBrush(Color.FromRgb(30, 58, 95));
            ActivePaneBorderBrush.Freeze();
            InactivePaneBorderBrush = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD));
            InactivePaneBorderBrush.Freeze();
            BalanceSheetRowOutlineBrush = new SolidColorBrush(Color.FromRgb(0x81, 0xD4, 0xFA));
            BalanceSheetRowOutlineBrush.Freeze();
            DefaultWindowTitleBrush.Freeze();

            CellCommentTriangleBrush = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            CellCommentTriangleBrush.Freeze();
            // Path markup for a closed right triangle in an 8x8 box, through (0,0), (8,0) and
            // (8,8), with the right angle at the top-right corner.
            CellCommentTriangleGeometry = Geometry.Parse("M0,0 L8,0 L8,8 Z");
            CellCommentTriangleGeometry.Freeze();
        }

        /// <summary>
        /// Order matters here. InitializeComponent must run before any named element is touched,
        /// the view model must become the DataContext before bindings need it, and every event is
        /// subscribed before RebuildPaneLayout builds the first layout.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            TrySetWindowIcon(this);
            _vm = new PlanViewModel();
            DataContext = _vm;
            _vm.ProcentkurvorNameEditorFocusRequested += FocusProcentkurvorNameEditorForRow;
            _vm.KvmTemplateEditorCellFocusRequested += FocusKvmTemplateEditorCell;
            _vm.NonModalAuxiliaryWindowsShouldClose += CloseNonModalAuxiliaryWindows;
            _vm.PaneLayoutChanged += RebuildPaneLayout;
            _vm.ActivePaneChanged += OnActivePaneChanged;
            // Recalculation, scenario switch and explicit visual-refresh requests all share the
            // same chart refresh handler.
            _vm.PlanResultsRecalculated += RefreshChartPanesAfterRecalc;
            _vm.PlanScenarioSwitched += RefreshChartPanesAfterRecalc;
            _vm.ChartsNeedVisualRefresh += RefreshChartPanesAfterRecalc;
            _vm.OverblickValdaVagnarRowFocusRequested += FocusActiveGridRowAfterNavigation;
            _vm.EgenRapportRowFocusRequested += FocusActiveGridRowAfterNavigation;
            _vm.ProjektrapportRowFocusRequested += FocusActiveGridRowAfterNavigation;
            _vm.UserFormulaNavigateRequested += FocusUserFormulaTarget;
            _vm.EgenRapportRowsAboutToReload += CaptureActiveGridSelectionBeforeEgenRapportReload;
            _vm.EgenRapportRowsReloaded += RestoreActiveGridSelectionAfterEgenRapportReload;
            _vm.FormulaBarUiSyncRequested += OnFormulaBarUiSyncRequested;
            // File metadata is refreshed every time the window becomes active, not only on load.
            Activated += (_, _) => _vm.RefreshFileMeta();
            // Builds the first pane layout now rather than waiting for a PaneLayoutChanged event.
            RebuildPaneLayout();

            // One PropertyChanged handler that dispatches on the property name. Each block is a
            // separate if statement, and names that match none of them do nothing.
            _vm.PropertyChanged += (_, e) =>
            {
                // These names are matched as literal strings rather than nameof, so they must be
                // kept in step by hand if the properties are renamed. A sheet or column-toggle
                // change rebuilds only the active grid's columns, then refreshes the user block
                // grids in every pane.
                if (e.PropertyName is "SelectedSheet" or "ShowDualFaceToggleColumn" or "ShowPreYearColumn"
                    or "ShowProcentkurvorCurveActionColumn" or "ShowSummaColumn" or "ShowAoRateCurveActionsColumn")
                {
                    RebuildColumnsForActiveGrid();
                    RefreshUserBlockGridsForAllPanes();
                }

                if (e.PropertyName == nameof(PlanViewModel.SelectedVagnBaseYear))
                {
                    // A base-year change affects the columns of every pane, so each grid is
                    // rebuilt against its own pane. The loop stops at the shorter of the two lists
                    // if their counts differ.
                    for (var i = 0; i < _paneGrids.Count && i < _vm.Panes.Count; i++)
                    {
                        RebuildColumnsForGrid(_paneGrids[i], _vm.Panes[i]);
                    }

                    // The pattern match skips the call when the window is null or its DataContext
                    // is of another type. The same applies to the investeringskalkyl window below.
                    if (_investmentParametersWindow?.DataContext is InvestmentParametersWindowViewModel ivm)
                    {
                        ivm.OnVagnBaseYearChanged(_vm.SelectedVagnBaseYear);
                    }

                    if (_investeringskalkylWindow?.DataContext is InvesteringskalkylWindowViewModel ikm)
                    {
                        ikm.OnVagnBaseYearChanged(_vm.SelectedVagnBaseYear);
                    }
                }

                if (e.PropertyName is nameof(PlanViewModel.ShowVagnSidePanel)
                    or nameof(PlanViewModel.ShowAoSidePanel)
                    or nameof(PlanViewModel.IsProjektrapportPanelVisible)
                    or nameof(PlanViewModel.IsEgenRapportPanelVisible)
                    or nameof(PlanViewModel.IsDupontPanelVisible)
                    or nameof(PlanViewModel.IsSnabbdiagramPanelVisible)
                    or nameof(PlanViewModel.IsKombodiagramPanelVisible))
                {
                    // Side-context visibility is applied first, then vagn ordna visibility, which
                    // these same panel flags also affect.
                    ApplySideContextPanelVisibility();
                    ApplyVagnOrdnaPanelVisibility();
                }

                if (e.PropertyName == nameof(PlanViewModel.ShowVagnOrdnaPanel))
                {
                    ApplyVagnOrdnaPanelVisibility();
                }

                if (e.PropertyName == nameof(PlanViewModel.ShowVagnSummeringPanel))
                {
                    ApplyVagnSummeringPanelVisibility();
                }

                if (e.PropertyName == nameof(PlanViewModel.ShowVakanskurvaBulkPanel))
                {
                    ApplyVakanskurvaBulkPanelVisibility();
                }

                if (e.PropertyName == nameof(PlanViewModel.ShowVakanskurvaAoPanel))
                {
                    ApplyVakanskurvaAoPanelVisibility();
                }

                if (e.PropertyName == nameof(PlanViewModel.ShowInvestmentParametersWindow))
                {
                    ApplyInvestmentParametersWindowVisibility();
                }

                if (e.PropertyName == nameof(PlanViewModel.ShowInvesteringskalkylWindow))
                {
                    ApplyInvesteringskalkylWindowVisibility();
                }

                if (e.PropertyName == nameof(PlanViewModel.ShowAnvandarformlerWindow))
                {
                    ApplyAnvandarformlerWindowVisibility();
                }

                if (e.PropertyName == nameof(PlanViewModel.HasPlan))
                {
                    // Stored side-panel widths are applied only when a plan is present. Completion
                    // suggestions and collapsed-panel labels refresh both when a plan appears and
                    // when it goes away.
                    if (_vm.HasPlan)
                    {
                        ApplyPersistedSidePanelWidthsFromPlan();
                    }

                    RefreshCompletionProvider();
                    UpdateCollapsedSidePanelLabels();
                }

                if (e.PropertyName is
                    nameof(PlanViewModel.PlanDisplayName)
                    or nameof(PlanViewModel.ActiveScenarioDisplayName)
                    or nameof(PlanViewModel.ShowActiveScenarioInHeader)
                    or nameof(PlanViewModel.EgenRapportToolsPanelTitle)
                    or nameof(PlanViewModel.VagnToolsPanelTitle)
                    or nameof(PlanViewModel.ProjektrapportToolsPanelTitle)
                    or nameof(PlanViewModel.SnabbdiagramToolsPanelTitle)
                    or nameof(PlanViewModel.KombodiagramToolsPanelTitle))
                {
                    UpdateCollapsedSidePanelLabels();
                }
            };

            // Callback on App for documents opened while the window exists. It loads the file,
            // activates the window and restores it if minimized. A load error is written to the
            // status text instead of propagating, and in that case the window is not brought
            // forward.
            App.OpenDocumentHandler = path =>
            {
                try
                {
                    _vm.LoadFromFile(path);
                    Activate();
                    if (WindowState == WindowState.Minimized)
                    {
                        WindowState = WindowState.Normal;
                    }
                }
                catch (Exception ex)
                {
                    _vm.StatusText = "Kunde inte öppna fil: " + ex.Message;
                }
            };
            // Runs after the first render, so the window is visible before any file is loaded. The
            // order of choice is: a pending path from App, then the autoload skip check, then the
            // most recent file. The listed panels and windows are applied afterwards whichever
            // branch ran and whether or not the load succeeded.
            ContentRendered += (_, _) =>
            {
                var pending = App.ConsumePendingDocumentPath();
                if (!string.IsNullOrEmpty(pending))
                {
                    try
                    {
                        _vm.LoadFromFile(pending);
                    }
                    catch (Exception ex)
                    {
                        _vm.StatusText = "Kunde inte öppna fil: " + ex.Message;
                    }
                }
                else if (StartupAutoloadPolicy.ShouldSkipAutoload())
                {
                    _vm.StatusText = "Utvecklingsläge: automatisk filinläsning hoppades över (SHIFT vid start).";
                }
                else
                {
                    _vm.TryLoadRecentFile();
                }

                ApplySideContextPanelVisibility();
                ApplyVagnOrdnaPanelVisibility();
                ApplyVagnSummeringPanelVisibility();
                ApplyVakanskurvaBulkPanelVisibility();
                ApplyVakanskurvaAoPanelVisibility();
                ApplyInvestmentParametersWindowVisibility();
                ApplyTitleBarChrome();
                if (_vm.HasPlan)
                {
                    ApplyPersistedSidePanelWidthsFromPlan();
                }

                RefreshCompletionProvider();
                UpdateCollapsedSidePanelLabels();
            };
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            PreviewMouseWheel += MainWindow_PreviewMouseWheel;
        }

        /// <summary>
        /// Runs in the tunnelling phase, before the focused control sees the key, so setting
        /// Handled keeps a shortcut from reaching the grid or an editor. Most branches return once
        /// they have handled the key.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System with the real key in SystemKey, so pressedKey is
            // the key that was actually pressed, with or without Alt.
            System.Windows.Input.Key pressedKey = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            // Sheet-navigation and undo shortcuts are ignored while any TextBoxBase has focus, so
            // typing in it is not intercepted.
            var focusNotInTextEditor = Keyboard.FocusedElement is not TextBoxBase;
            var altPhysicallyDown = IsAltModifierPhysicallyDown();
            var ctrlPhysicallyDown = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            // Alt plus B, K, N, O, R or V navigates to a report sheet. Ctrl is excluded, so
            // Ctrl+Alt combinations, which Windows also reports for AltGr, pass through. If the
            // view model declines, the key continues on to the later checks.
            if (_vm.HasPlan && focusNotInTextEditor && altPhysicallyDown && !ctrlPhysicallyDown
                && pressedKey is System.Windows.Input.Key.B or System.Windows.Input.Key.K or System.Windows.Input.Key.N
                    or System.Windows.Input.Key.O or System.Windows.Input.Key.R or System.Windows.Input.Key.V)
            {
                // After a successful jump, the active grid's columns and the chart visibility are
                // rebuilt for the new sheet.
                if (_vm.TryNavigateReportSheetFromAltKeyboardShortcut(pressedKey))
                {
                    RebuildColumnsForActiveGrid();
                    UpdatePaneChartVisibility();
                    e.Handled = true;
                    return;
                }
            }

            // Exactly Ctrl with no other modifier, plus A, navigates to the AO sheet. When that
            // navigation fails, the key is left unhandled.
            if (_vm.HasPlan && focusNotInTextEditor && Keyboard.Modifiers == ModifierKeys.Control
                && pressedKey == System.Windows.Input.Key.A)
            {
                if (_vm.TryNavigateAoSheetFromKeyboardShortcut())
                {
                    RebuildColumnsForActiveGrid();
                    UpdatePaneChartVisibility();
                    e.Handled = true;
                    return;
                }
            }

            // Requires Ctrl alone, and also Alt not physically down, in case Keyboard.Modifiers
            // misses an Alt key.
            if (Keyboard.Modifiers == ModifierKeys.Control && !altPhysicallyDown)
            {
                if (e.Key == System.Windows.Input.Key.Z && focusNotInTextEditor)
                {
                    // Ctrl+Z is consumed only when TryUndoLastCellEdit reports that it undid
                    // something. Otherwise the key proceeds to the focused control.
                    if (TryUndoLastCellEdit())
                    {
                        e.Handled = true;
                        return;
                    }
                }

                // Both the main-keyboard key and the numeric-keypad key zoom. These zoom checks do
                // not look at focus, so they also work while a text box is focused.
                if (e.Key == System.Windows.Input.Key.OemPlus || e.Key == System.Windows.Input.Key.Add)
                {
                    _vm.ZoomInFromShortcut();
                    e.Handled = true;
                    return;
                }

                if (e.Key == System.Windows.Input.Key.OemMinus || e.Key == System.Windows.Input.Key.Subtract)
                {
                    _vm.ZoomOutFromShortcut();
                    e.Handled = true;
                    return;
                }

                // This branch sets Handled without returning. The F1 check below still cannot
                // match, because it requires that no modifier is held.
                if (e.Key == System.Windows.Input.Key.D0 || e.Key == System.Windows.Input.Key.NumPad0)
                {
                    _vm.ZoomResetFromShortcut();
                    e.Handled = true;
                }
            }

            // F1 with no modifier opens help for the current context.
            if (pressedKey == System.Windows.Input.Key.F1 && Keyboard.Modifiers == ModifierKeys.None)
            {
                ShowHelpForActiveContext();
                e.Handled = true;
            }
        }

        private void PaneBackButton_Click(object sender, RoutedEventArgs e)
        {
            ApplyPaneBackNavigation();
        }

        /// <summary>
        /// Handles Alt+Left back navigation, checked in this order: not while the formula bar has
        /// focus, not during a cell edit, and only for Left with Alt physically down.
        /// RefreshPaneBackIfArrivedAtDestination runs before ShowPaneBackLink is read, so the link
        /// state is current. The method returns true and marks the key handled only when the
        /// navigation succeeded.
        /// </summary>
        private bool TryHandlePaneBackKeyboardShortcut(KeyEventArgs e)
        {
            // Only the formula bar is excluded here. Alt+Left in any other text box still reaches
            // the remaining checks.
            if (Keyboard.FocusedElement is TextBoxBase focusedTextBox && ReferenceEquals(focusedTextBox, FormulaBarTextBox))
            {
                return false;
            }

            if (_isEditing)
            {
                return false;
            }

            if (!IsAltLeftArrow(e))
            {
                return false;
            }

            if (!IsAltModifierPhysicallyDown())
            {
                return false;
            }

            _vm.RefreshPaneBackIfArrivedAtDestination();
            if (!_vm.HasPlan || !_vm.ShowPaneBackLink)
            {
                return false;
            }

            if (!ApplyPaneBackNavigation())
            {
                return false;
            }

            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Alt counts as down if either Keyboard.Modifiers or a direct check of the left or right
        /// Alt key reports it.
        /// </summary>
        private static bool IsAltModifierPhysicallyDown()
        {
            return (Keyboard.Modifiers & ModifierKeys.Alt) != 0
                || Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt)
                || Keyboard.IsKeyDown(System.Windows.Input.Key.RightAlt);
        }

        /// <summary>
        /// Returns true for Left whether it arrived as a system key or a plain key. The caller
        /// checks Alt separately.
        /// </summary>
        private static bool IsAltLeftArrow(KeyEventArgs e)
        {
            return e.Key == System.Windows.Input.Key.System
                ? e.SystemKey == System.Windows.Input.Key.Left
                : e.Key == System.Windows.Input.Key.Left;
        }

        /// <summary>
        /// Commits any pending row edit first, and exceptions from that commit are swallowed. If
        /// the view model cannot go back, the method returns false without touching the view.
        /// Otherwise it locates the newly active pane, rebuilds columns and chart visibility, shows
        /// that pane's selected chart again, restores the selection held in the snapshot, and
        /// updates the formula bar.
        /// </summary>
        private bool ApplyPaneBackNavigation()
        {
            try
            {
                _activeGrid?.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
                // Fokusmoment utan aktiv rad.
            }

            if (!_vm.TryNavigatePaneBack(out PaneBackRestoreSnapshot? paneBackSnapshot))
            {
                return false;
            }

            // Index of the pane now marked active, or -1 if none is. ToList is needed because
            // FindIndex is a List method.
            int arrivedPaneIndex = _vm.Panes.ToList().FindIndex(p => p.IsActive);

            RebuildColumnsForActiveGrid();
            UpdatePaneChartVisibility();

            // The bounds check also covers having fewer chart views than panes. For example, with
            // two panes but one chart view, index 1 is skipped and no chart is shown.
            if (arrivedPaneIndex >= 0 && arrivedPaneIndex < _paneChartViews.Count)
            {
                var arrivedChart = _vm.ActivePane.SelectedChart;
                if (arrivedChart != null)
                {
                    ShowChartInPane(arrivedPaneIndex, arrivedChart);
                }
            }

            TryRestorePaneBackSelection(paneBackSnapshot);
            // Called last so the formula bar update follows the selection that was just restored.
            DeferUpdateFormulaBar();
            return true;
        }
    }
}
