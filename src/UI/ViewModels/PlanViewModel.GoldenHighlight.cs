/*
 * Reloads the open plan from its document path while keeping pane layout, active scenario and
 * template selection, and polls file metadata on a dispatcher timer. It also decides what closing
 * does with a checkout held by this instance, and stores side panel widths in the plan settings.
 * The golden highlight flow scans a CSV of expected values against the recalculated plan. It
 * stores the mismatched cells keyed by sheet, row and year, and pane rows and tree rows are
 * repainted from that shared state until a second toggle clears it. The customer-file variant
 * first opens the matching .valravan2 plan and applies its patch file, then recalculates and
 * scans, and remembers the folder and base name so cells edited later can be written back as
 * patches. The remaining methods drive open, save, save-as, legacy import and the CSV and YAML
 * exports through the dialog service, and they report failures in StatusText and in error dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.ViewModels
{
    public partial class PlanViewModel : ViewModelBase
    {
        /// <summary>
        /// Re-reads the plan file and rebuilds the view state around it. Does nothing when no plan
        /// is open or the path is missing on disk. Pane selections, pane count, active pane index,
        /// scenario id and template id are captured first because the rebuild steps below clear or
        /// replace them. Each one is restored only if the same id still exists in the newly loaded
        /// plan.
        /// </summary>
        public void ReloadFromDisk()
        {
            if (_plan == null || string.IsNullOrEmpty(_documentPath) || !File.Exists(_documentPath)) return;

            // Ids are kept rather than view models, so each selection can be matched again against
            // the objects of the newly loaded plan.
            var savedPaneSheetIds = _panes.Select(p => p.SelectedSheet?.Sheet.Id).ToList();
            var savedPaneChartIds = _panes.Select(p => p.SelectedChart?.Id).ToList();
            var savedPaneCount = _panes.Count;
            var savedActivePaneIndex = _activePaneIndex;
            var savedActiveScenarioId = _activeScenarioId;
            var savedVagnTemplateId = _selectedVagnTemplateEntry?.Id;

            var repo = new PlanRepository();
            StatusText = "Laddar om…";
            try
            {
                // The plan is loaded and its singleton sheets are ensured before _plan is
                // assigned, so a failure in either step leaves the previous plan in place and goes
                // straight to the catch below.
                var plan = repo.Load(_documentPath);
                PlanFactory.EnsureRequiredSingletonSheets(plan, _model);
                _plan = plan;
                try
                {
                    // File metadata is optional: if it cannot be read, the previously observed
                    // lock and revision stay as they were and the reload continues.
                    var onDisk = repo.ReadFileMeta(_documentPath);
                    _observedLock = onDisk.Lock;
                    _observedRevision = onDisk.Revision;
                }
                catch
                {
                    /* filmeta: inte fatal */
                }

                // The observed revision becomes the loaded one, and the remembered dismissed
                // remote-save revision is reset to 0 for the newly loaded content.
                _loadedRevision = _observedRevision.Revision;
                _dismissedRemoteSaveRevision = 0;
                // A checkout held by this instance is dropped when the file now shows no lock, or
                // shows a lock whose token differs under ordinal comparison from the token of that
                // checkout.
                if (_myCheckout != null && (_observedLock == null
                                       || !string.Equals(
                                           _observedLock.LockToken,
                                           _myCheckout.LockToken,
                                           StringComparison.Ordinal)))
                {
                    _myCheckout = null;
                }

                // Highlight state, the pending manual formula cell and the pane back target all
                // refer to the old plan, so they are reset before defaults are ensured and results
                // are refreshed.
                ClearGoldenHighlightState();
                _pendingManualUserFormulaCell = null;
                ClearPaneBackTarget();
                RateCurveBootstrap.EnsureDefaults(_plan, _model);
                VagnTemplateBootstrap.EnsureDefaults(_plan, _model);
                EtikettBootstrap.EnsureDefaults(_plan);
                SyncFinansieringFromPlanSettings();
                // Stored results are reused only when they can be hydrated from the current-state
                // snapshot and the stale-result check passes; otherwise a full recalculation runs.
                if (!ScenarioManager.TryHydratePlanResultsFromCurrentStateSnapshot(_plan)
                    || FormulaEngine.HasStaleAoRantekostnaderResults(_plan))
                {
                    EngineRecalculateWithBusyCursor();
                }

                // The scenario is applied again only if a scenario with the saved id is still in
                // the reloaded plan; otherwise no scenario is active.
                _activeScenarioId = null;
                if (!string.IsNullOrEmpty(savedActiveScenarioId))
                {
                    var sc = _plan.Scenarios.FirstOrDefault(s => s.Id == savedActiveScenarioId);
                    if (sc != null)
                    {
                        ScenarioManager.ApplyScenario(_plan, sc);
                        _activeScenarioId = sc.Id;
                    }
                }

                // The shell, tree and year columns are rebuilt before the panes are filled,
                // because the fallback below picks the first sheet from TreeNodes.
                OnPlanShellChanged();
                BuildTree();
                BuildYearColumns();

                // The pane count is grown up to the saved count capped at MaxPanes, and shrunk
                // down to no fewer than one pane. Example: a saved count of 3 with MaxPanes 2 and
                // one open pane grows to 2; a saved count of 0 shrinks to 1.
                while (_panes.Count < Math.Min(savedPaneCount, MaxPanes))
                    _panes.Add(new GridPaneViewModel(_panes.Count, BuildPaneHeaderLabel, BuildPaneHeaderChromeBrush));
                while (_panes.Count > Math.Max(1, savedPaneCount))
                    _panes.RemoveAt(_panes.Count - 1);

                // Every pane is reset first, so that only the restored active pane ends up active
                // and no selection from the old plan survives.
                foreach (var p in _panes) { p.IsActive = false; p.SelectedSheet = null; p.SelectedChart = null; }
                // The saved index is clamped into range: index 2 with two panes becomes 1, and -1
                // becomes 0.
                var activeIdx = Math.Min(Math.Max(0, savedActivePaneIndex), _panes.Count - 1);
                _activePaneIndex = activeIdx;
                _panes[activeIdx].IsActive = true;

                // For each pane a saved chart wins over a saved sheet. If neither id resolves in
                // the new plan, the pane falls back to the first child of the first tree node, or
                // stays empty when there is none. Panes added above have no saved ids, so they
                // always take the fallback.
                for (var i = 0; i < _panes.Count; i++)
                {
                    string wantedSheet = i < savedPaneSheetIds.Count ? savedPaneSheetIds[i] : null;
                    string wantedChart = i < savedPaneChartIds.Count ? savedPaneChartIds[i] : null;
                    if (!string.IsNullOrEmpty(wantedChart))
                    {
                        var ch = _plan.Charts.FirstOrDefault(c => c.Id == wantedChart);
                        if (ch != null) { _panes[i].SelectedChart = ch; continue; }
                    }
                    if (!string.IsNullOrEmpty(wantedSheet))
                    {
                        var sh = _plan.Sheets.FirstOrDefault(s => s.Id == wantedSheet);
                        // A sheet whose type id is not among the model's sheet types counts as
                        // unresolved and falls through to the fallback.
                        if (sh != null && _model.SheetTypes.TryGetValue(sh.SheetTypeId, out var st))
                        {
                            _panes[i].SelectedSheet = new SheetViewModel(sh, st);
                            continue;
                        }
                    }
                    if (TreeNodes.Count > 0 && TreeNodes[0].Children.Count > 0)
                        _panes[i].SelectedSheet = TreeNodes[0].Children[0].Sheet;
                }

                // Notifications are raised once, after every pane is set, so bindings and layout
                // handlers see only the final state; the tree selection then follows the active
                // pane.
                OnPropertyChanged(nameof(PaneCount));
                OnPropertyChanged(nameof(ActivePane));
                OnPropertyChanged(nameof(SelectedSheet));
                PaneLayoutChanged?.Invoke();
                SyncTreeToActivePaneSheet();

                // The selection is restored through the property setter rather than the field, and
                // only when the saved id is still listed among the entries.
                if (!string.IsNullOrEmpty(savedVagnTemplateId))
                {
                    var match = VagnTemplateEntries.FirstOrDefault(v => v.Id == savedVagnTemplateId);
                    if (match != null) SelectedVagnTemplateEntry = match;
                }

                StatusText = "Omladdad: " + FileName;
            }
            catch (Exception ex)
            {
                StatusText = "Fel vid omladdning: " + ex.Message;
                _dialogService.ShowError(ex.ToString(), "Fel vid omladdning");
            }
            finally
            {
                // Checkout properties are refreshed on success and on failure alike, since
                // _myCheckout may have been cleared above.
                RaiseCheckoutPropertiesChanged();
            }
        }

        /// <summary>Poller som fångar lägeändringar och andras sparningar utan fildialog.</summary>
        private void UpdateFileMetaPollingTimer()
        {
            // The timer is created lazily at background dispatcher priority and runs only while a
            // plan with a document path is open; otherwise it is stopped but kept for reuse.
            if (_plan != null && !string.IsNullOrEmpty(_documentPath))
            {
                _fileMetaPollTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = FileMetaPollInterval
                };
                // Removing the handler before adding it keeps exactly one subscription, however
                // often this method is called.
                _fileMetaPollTimer.Tick -= FileMetaPollTimer_Tick;
                _fileMetaPollTimer.Tick += FileMetaPollTimer_Tick;
                if (!_fileMetaPollTimer.IsEnabled)
                    _fileMetaPollTimer.Start();
            }
            else if (_fileMetaPollTimer?.IsEnabled == true)
            {
                _fileMetaPollTimer.Stop();
            }
        }

        /// <summary>
        /// Each tick refreshes the file metadata. Any exception is swallowed so it does not escape
        /// to the dispatcher, and the next tick simply tries again.
        /// </summary>
        private void FileMetaPollTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                RefreshFileMeta();
            }
            catch
            {
                /* undvik att polling stoppar programmet vid tillfälliga I/O-lås */
            }
        }

        /// <summary>
        /// Decides what closing does with a checkout held by this instance. With no own checkout,
        /// no document path or no file-sharing UI, it keeps the checkout without asking. Otherwise
        /// the user chooses: check-in saves and releases the lock, and a failed save becomes a
        /// cancel result; keep returns keep; any other result cancels.
        /// </summary>
        public Services.OnClosingCheckoutDialogResult HandleClosingWithActiveCheckout()
        {
            if (!IsCheckedOutByMe
                || string.IsNullOrEmpty(_documentPath)) return new Services.OnClosingCheckoutKeepCheckedOut();
            if (!ShowFileSharingUi) return new Services.OnClosingCheckoutKeepCheckedOut();

            // The dialog shows FileName when it is set, and otherwise the file name part of the
            // document path.
            var name = string.IsNullOrEmpty(FileName)
                ? Path.GetFileName(_documentPath)
                : FileName;
            var choice = _dialogService.ShowOnClosingCheckoutDialog(name);

            switch (choice)
            {
                case Services.OnClosingCheckoutCheckIn _:
                    if (TrySaveWithCheckoutHandlingConflicts(releaseLockOnSave: true))
                        return new Services.OnClosingCheckoutCheckIn();
                    return new Services.OnClosingCheckoutCancel();
                case Services.OnClosingCheckoutKeepCheckedOut:
                    return new Services.OnClosingCheckoutKeepCheckedOut();
                default:
                    return new Services.OnClosingCheckoutCancel();
            }
        }

        /// <summary>Endast för förslag i fildialogen när inget filnamn finns än.</summary>
        private string SuggestedSaveDialogFileNameForValravan2()
        {
            // Once the document has a path the save dialog gets no suggestion. Before that, it is
            // offered the remembered name, which may itself be null.
            if (!string.IsNullOrEmpty(_documentPath)) return null;
            return _suggestedValravan2SaveFileName;
        }

        /// <summary>
        /// "Plan A.valravan" gives "Plan A.valravan2". An empty or whitespace stem gives null.
        /// </summary>
        private static string SuggestedValravan2FileNameFromLegacyPath(string legacyPath)
        {
            // Only the stem is kept, so any directory part and the old extension are dropped.
            var stem = Path.GetFileNameWithoutExtension(legacyPath);
            return string.IsNullOrWhiteSpace(stem) ? null : stem + ".valravan2";
        }

        /// <summary>
        /// A missing stored width, or one outside its accepted range, falls back to a default.
        /// Widths of 150–3000 px are accepted for the two left panels (default 220), and widths of
        /// 120–800 px for the formula reference panel (default 250). Example: a stored 100 returns
        /// 220.
        /// </summary>
        public double DefaultTreeNavPanelWidthPx => _plan?.Settings.TreeNavPanelWidthPx is { } x && x is >= 150 and <= 3000 ? x : 220;
        public double DefaultVagnToolsPanelWidthPx => _plan?.Settings.VagnToolsPanelWidthPx is { } x && x is >= 150 and <= 3000 ? x : 220;
        public double DefaultFormulaRefPanelWidthPx => _plan?.Settings.FormulaRefPanelWidthPx is { } x && x is >= 120 and <= 800 ? x : 250;

        /// <summary>
        /// Stores the side panel widths reported by the view in the plan settings, then marks the
        /// model dirty and tries an auto-save. Nothing is stored for a read-only plan. Each width
        /// is optional and is taken only at or above its minimum (140, 140 and 80 px) and only when
        /// it differs from the stored value by at least 0.75 px, so small layout jitter does not
        /// dirty the plan. Example: stored 220 and reported 220.5 is ignored, while a reported 221
        /// is saved.
        /// </summary>
        public void RecordSidePanelWidths(
            double? treeNavColumn = null,
            double? vagnToolsColumn = null,
            double? formulaRefColumn = null)
        {
            if (_plan == null) return;
            if (IsReadOnly) return;
            var changed = false;
            const double epsilon = 0.75;
            if (treeNavColumn is { } t && t >= 140 && !SidePanelWidthEquals(_plan.Settings.TreeNavPanelWidthPx, t, epsilon))
            {
                _plan.Settings.TreeNavPanelWidthPx = t; changed = true;
            }
            if (vagnToolsColumn is { } v && v >= 140 && !SidePanelWidthEquals(_plan.Settings.VagnToolsPanelWidthPx, v, epsilon))
            {
                _plan.Settings.VagnToolsPanelWidthPx = v; changed = true;
            }
            if (formulaRefColumn is { } fr && fr >= 80 && !SidePanelWidthEquals(_plan.Settings.FormulaRefPanelWidthPx, fr, epsilon))
            {
                _plan.Settings.FormulaRefPanelWidthPx = fr; changed = true;
            }
            if (changed)
            {
                SetModelDirty(true);
                TryAutoSave();
            }
        }

        /// <summary>
        /// A missing stored value never counts as equal, so the first width reported above its
        /// minimum is recorded.
        /// </summary>
        private static bool SidePanelWidthEquals(double? stored, double actual, double epsilon = 0.75) =>
            stored is { } s && Math.Abs(s - actual) < epsilon;

        // --- Golden.csv ---

        private static string GoldenCsvPath =>
            Path.Combine(AppContext.BaseDirectory, "Domain", "Planning", "formula_model", "Golden.csv");

        /// <summary>
        /// Returns false whenever highlighting is off, so callers need not check the flag; keys are
        /// (sheet id, row id, year).
        /// </summary>
        private bool GoldenMismatchCell(string sheetId, string rowId, int year)
        {
            if (!_goldenHighlightActive || _goldenMismatchCells == null) return false;
            return _goldenMismatchCells.Contains((sheetId, rowId, year));
        }

        /// <summary>
        /// Returns the value pair the scanner recorded for a mismatched cell, or null when
        /// highlighting is off or no pair exists.
        /// </summary>
        private (double legacyExcel, double appEngine)? GoldenMismatchValues(string sheetId, string rowId, int year)
        {
            if (!_goldenHighlightActive || _goldenMismatchValues == null) return null;
            return _goldenMismatchValues.TryGetValue((sheetId, rowId, year), out var v) ? v : null;
        }

        /// <summary>
        /// A frozen brush is immutable in WPF, so one instance can be shared across elements and
        /// threads.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush CreateFrozenSolidBrush(byte r, byte g, byte b)
        {
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Whether a sheet counts as mismatched is left to GoldenMismatchHighlightRules, which gets
        /// the full mismatch set rather than a plain lookup of the sheet id.
        /// </summary>
        private bool SheetHasGoldenMismatch(string sheetId)
        {
            if (!_goldenHighlightActive || _goldenMismatchCells == null || _plan == null) return false;
            return GoldenMismatchHighlightRules.SheetHasVisibleFormulaMismatch(_plan, _model, sheetId, _goldenMismatchCells);
        }

        /// <summary>
        /// Splits a packed ARGB int into its four bytes, with alpha in the highest byte. The
        /// unchecked cast reinterprets negative values, so -16777216 (0xFF000000) becomes opaque
        /// black.
        /// </summary>
        private static System.Windows.Media.Brush BrushFromTabellFargArgb(int argb)
        {
            var u = unchecked((uint)argb);
            var brush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(
                    (byte)((u >> 24) & 0xFF),
                    (byte)((u >> 16) & 0xFF),
                    (byte)((u >> 8) & 0xFF),
                    (byte)(u & 0xFF)));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A golden mismatch on the sheet gives the mismatch brush. Otherwise, and only while
        /// highlighting is off, a sheet of type vagn (matched case-insensitively) that has an
        /// effective table colour gets that colour. All other rows are transparent.
        /// </summary>
        private System.Windows.Media.Brush ResolveNavRowBackgroundBrush(SheetViewModel vm)
        {
            if (SheetHasGoldenMismatch(vm.Sheet.Id))
                return GoldenMismatchNavBrush;
            if (!_goldenHighlightActive && _plan != null
                && string.Equals(vm.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
                && VagnDisplayColorHelper.GetEffectiveTabellFargArgb(_plan, _plan.Settings, vm.Sheet) is { } navArgb)
            {
                return BrushFromTabellFargArgb(navArgb);
            }
            return System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Walks the whole tree depth-first and resets the brush of every node that has a sheet; it
        /// is called after the highlight state changes.
        /// </summary>
        private void RefreshTreeNavRowBackgrounds()
        {
            foreach (var node in TreeNodes)
                RefreshTreeNavRowBackgroundsRecursive(node);
        }

        private void RefreshTreeNavRowBackgroundsRecursive(SheetTreeNode node)
        {
            if (node.Sheet != null)
                node.NavRowBackgroundBrush = ResolveNavRowBackgroundBrush(node.Sheet);
            foreach (var child in node.Children)
                RefreshTreeNavRowBackgroundsRecursive(child);
        }

        /// <summary>
        /// Resets only the fields. Unlike ClearGoldenHighlightUi, it does not notify rows, repaint
        /// the tree or change the status, which suits the reload path, where the tree is rebuilt
        /// anyway.
        /// </summary>
        private void ClearGoldenHighlightState()
        {
            _goldenHighlightActive = false;
            _goldenMismatchCells = null;
            _goldenMismatchValues = null;
            _goldenKundfilActive = false;
            _goldenKundfilCustomerFolder = null;
            _goldenKundfilBaseName = null;
        }

        /// <summary>
        /// After clearing, each pane row is told to re-evaluate and the tree is repainted. The
        /// status falls back to the file name, else the plan name, else a generic label, and
        /// command states are requeried so the toggles update.
        /// </summary>
        private void ClearGoldenHighlightUi()
        {
            _goldenHighlightActive = false;
            _goldenMismatchCells = null;
            _goldenMismatchValues = null;
            _goldenKundfilActive = false;
            _goldenKundfilCustomerFolder = null;
            _goldenKundfilBaseName = null;
            foreach (var row in AllPaneRows())
                row.NotifyGoldenHighlightChanged();
            RefreshTreeNavRowBackgrounds();
            StatusText = string.IsNullOrEmpty(FileName)
                ? (string.IsNullOrWhiteSpace(_plan?.Settings.PlanName) ? "Plan" : _plan!.Settings.PlanName)
                : "Klar — " + FileName;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Counts the cells that the rows themselves report as highlighted, including the pre-plan
        /// year when the active pane shows that column. The result can therefore differ from the
        /// raw scanner count exposed below for tests.
        /// </summary>
        private int CountGoldenFormulaMismatches()
        {
            var n = 0;
            foreach (var row in AllPaneRows())
            {
                if (ActivePane.ShowPreYearColumn && row.IsGoldenFormulaMismatchForHighlight(row.PrePlanYear))
                    n++;
                foreach (var year in YearColumns)
                {
                    if (row.IsGoldenFormulaMismatchForHighlight(year)) n++;
                }
            }
            return n;
        }

        internal int GoldenScannerMismatchCellCountForTests => _goldenMismatchCells?.Count ?? 0;

        /// <summary>
        /// Scans the CSV against the current plan and stores the result before setting the flag,
        /// then notifies the rows and the tree and reports the count. If the scan throws, only the
        /// message is shown and the earlier highlight state is left unchanged.
        /// </summary>
        private void ApplyGoldenHighlightFromCsv(string csvPath, string menuLabel)
        {
            if (_plan == null) return;
            try
            {
                var scan = GoldenCsvMismatchScanner.Scan(_plan, _model, csvPath);
                _goldenMismatchCells = scan.MismatchedCells;
                _goldenMismatchValues = scan.MismatchValues;
                _goldenHighlightActive = true;
                foreach (var row in AllPaneRows())
                    row.NotifyGoldenHighlightChanged();
                RefreshTreeNavRowBackgrounds();
                StatusText = $"{menuLabel}: {CountGoldenFormulaMismatches()} formelceller avviker från CSV — klicka «{menuLabel}» igen för att rensa";
            }
            catch (Exception fex)
            {
                _dialogService.ShowError(fex.Message, menuLabel);
            }
        }

        /// <summary>
        /// Works as a toggle: a second call clears the highlight. The CSV is looked up under the
        /// application base directory, and the engine recalculates before the scan so the
        /// comparison uses fresh results.
        /// </summary>
        private void ToggleGoldenHighlight()
        {
            if (_plan == null) return;
            if (_goldenHighlightActive) { ClearGoldenHighlightUi(); return; }
            var csvPath = GoldenCsvPath;
            if (!File.Exists(csvPath))
            {
                _dialogService.ShowError(
                    $"Hittar inte Golden.csv (values-export från Excel):\n{csvPath}",
                    "Golden");
                return;
            }
            EngineRecalculateWithBusyCursor();
            ApplyGoldenHighlightFromCsv(csvPath, "Golden");
        }

        /// <summary>
        /// Customer-file toggle: the user picks a legacy customer file, and the values CSV and the
        /// sibling .valravan2 plan in the same folder are derived from it. The picker folders are
        /// saved to preferences before the existence checks, so they are kept even when one of the
        /// files is missing.
        /// </summary>
        private void ToggleGoldenKundfilHighlight()
        {
            if (_goldenHighlightActive) { ClearGoldenHighlightUi(); return; }
            var cfg = UserPreferences.Instance;
            var path = _dialogService.ShowOpenDialog(
                "Valravan-filer (*.valravan)|*.valravan|Alla filer (*.*)|*.*",
                "Golden kundfil — välj kundens .valravan-fil",
                GoldenKundfilPaths.ResolveInitialPickerDirectory(cfg));
            if (path == null) return;

            // When no customer CSV can be resolved from the picked path, nothing is saved to
            // preferences.
            if (!GoldenKundfilPaths.TryResolveCustomerCsv(path, out var folder, out var csvPath))
            {
                _dialogService.ShowError("Ogiltig fil.", "Golden kundfil");
                return;
            }

            cfg.LegacyImportLastCustomerFolder = folder;
            // The import root is updated only when one can be resolved from the folder; otherwise
            // the previous root stays.
            var importRoot = GoldenKundfilPaths.TryResolveImportRoot(folder);
            if (importRoot != null)
                cfg.LegacyImportRootPath = importRoot;
            cfg.Save();

            var baseName = Path.GetFileNameWithoutExtension(path);
            var valravan2Path = Path.Combine(folder, baseName + ".valravan2");
            if (!File.Exists(csvPath))
            {
                _dialogService.ShowError(
                    $"Hittar inte values-CSV för «{baseName}»:\n{csvPath}\n\n" +
                    $"Kör pipelinen med scripts/migrate_kund.ps1 (workbench-extract) först.",
                    "Golden kundfil");
                return;
            }
            if (!File.Exists(valravan2Path))
            {
                _dialogService.ShowError(
                    $"Hittar inte kundens plan «{baseName}.valravan2»:\n{valravan2Path}\n\n" +
                    $"Kör pipelinen med scripts/migrate_kund.ps1 så att .valravan2 skapas först.",
                    "Golden kundfil");
                return;
            }

            // The customer plan replaces the open document only after the user confirms, with a
            // chance to save first. If it is already open, it is used as it is, without reloading.
            if (!IsSameDocumentPath(valravan2Path))
            {
                if (!ConfirmReplaceDocumentWithOptionalSave("Golden kundfil"))
                    return;
                try { LoadFromFile(valravan2Path, true); }
                catch (Exception ex)
                {
                    StatusText = "Öppningsfel: " + ex.Message;
                    _dialogService.ShowError(ex.ToString(), "Golden kundfil");
                    return;
                }
            }

            // A null list means the patch file could not be read and the error has been shown, so
            // the toggle stops with the plan loaded but nothing highlighted. Patches that cannot
            // be applied are collected as notes and only counted in the status.
            var patches = ReadPatchFileOrShowError(GoldenKundfilPaths.ResolvePatchFilePath(folder, baseName));
            if (patches == null)
                return;
            if (patches.Count > 0 && _plan != null)
            {
                var notes = new List<string>();
                CustomerPatchApplier.Apply(_plan, patches, notes);
                if (notes.Count > 0)
                    StatusText = $"Patches: {notes.Count} ignorerad(e) — se logg.";
            }

            // The folder and base name are stored here so that SaveGoldenKundfilPatch can find the
            // same patch file later.
            _goldenKundfilCustomerFolder = folder;
            _goldenKundfilBaseName = baseName;
            _goldenKundfilActive = true;
            EngineRecalculateWithBusyCursor();
            ApplyGoldenHighlightFromCsv(csvPath, "Golden kundfil");
        }

        /// <summary>User-entered golden cell — persist to patch file.</summary>
        public void SaveGoldenKundfilPatch(string sheetLabel, string? rowId, int year, string rowType, string? value)
        {
            // Ignored unless a customer file is active and its folder and base name are known. The
            // whole patch file is read, one entry is upserted and the list is written back, so an
            // unreadable file is never overwritten.
            if (!_goldenKundfilActive || string.IsNullOrEmpty(_goldenKundfilCustomerFolder) || string.IsNullOrEmpty(_goldenKundfilBaseName))
                return;
            var patchPath = GoldenKundfilPaths.ResolvePatchFilePath(_goldenKundfilCustomerFolder, _goldenKundfilBaseName);
            var entries = ReadPatchFileOrShowError(patchPath);
            if (entries == null)
                return;
            var entry = new CustomerPatchEntry { SheetLabel = sheetLabel, RowId = rowId, Year = year, Type = rowType, Value = value };
            CustomerPatchFile.Upsert(entries, entry);
            CustomerPatchFile.Write(patchPath, entries);
        }

        /// <summary>Null when the patch file exists but cannot be read; the error is shown and the file is left as it is.</summary>
        private List<CustomerPatchEntry>? ReadPatchFileOrShowError(string patchPath)
        {
            try { return CustomerPatchFile.Read(patchPath); }
            catch (Exception ex)
            {
                _dialogService.ShowError(ex.Message, "Golden kundfil");
                return null;
            }
        }

        /// <summary>
        /// A cancelled picker does nothing; an import error is summarised in the status and shown
        /// in full in a dialog.
        /// </summary>
        private void ImportLegacy()
        {
            var path = _dialogService.ShowOpenDialog(
                "Valravan-filer (*.valravan)|*.valravan|Alla filer (*.*)|*.*",
                "Importera från äldre version",
                null);
            if (path == null) return;
            try { ImportFromLegacy(path); }
            catch (Exception ex) { StatusText = "Importfel: " + ex.Message; _dialogService.ShowError(ex.ToString(), "Importfel"); }
        }

        /// <summary>
        /// Asks for a path only when the document has none. When this instance holds the checkout
        /// and the target's full path matches the current document (case-insensitively), the save
        /// goes through the checkout-aware path and keeps the lock.
        /// </summary>
        private void SavePlan()
        {
            if (_plan == null) return;
            var path = _documentPath;
            if (string.IsNullOrEmpty(path))
                path = _dialogService.ShowSaveDialog(
                    "Valravan2-filer (*.valravan2)|*.valravan2",
                    "Spara plan",
                    SuggestedSaveDialogFileNameForValravan2());
            if (path == null) return;
            if (IsCheckedOutByMe
                && !string.IsNullOrEmpty(_documentPath)
                && string.Equals(Path.GetFullPath(path), _documentPath, StringComparison.OrdinalIgnoreCase))
            {
                TrySaveWithCheckoutHandlingConflicts(releaseLockOnSave: false);
                return;
            }
            // A read-only block is reported only in the status, without a dialog; other failures
            // get both.
            try { SaveToFile(path); }
            catch (SaveBlockedReadOnlyException)
            {
                StatusText = "Skrivskyddat — checka ut filen eller använd «Spara som» till annan fil.";
            }
            catch (Exception ex) { StatusText = "Sparfel: " + ex.Message; _dialogService.ShowError(ex.ToString(), "Fel vid sparning"); }
        }

        /// <summary>Returns whether the plan was saved to the chosen file.</summary>
        private bool SavePlanAs()
        {
            // Refuses to overwrite the current document while it is read-only, before SaveToFile
            // is tried. Returns true only when SaveToFile completes.
            if (_plan == null) return false;
            var path = _dialogService.ShowSaveDialog(
                "Valravan2-filer (*.valravan2)|*.valravan2",
                "Spara plan som",
                SuggestedSaveDialogFileNameForValravan2());
            if (path == null) return false;
            if (IsReadOnly
                && !string.IsNullOrEmpty(_documentPath)
                && string.Equals(Path.GetFullPath(path), _documentPath, StringComparison.OrdinalIgnoreCase))
            {
                _dialogService.ShowError(
                    "Du har inte checkat ut filen och kan därför inte spara över den. " +
                    "Välj en annan filsökväg eller checka ut filen först.",
                    "Skrivskyddad fil");
                StatusText = "Skrivskyddat — välj annan fil eller checka ut filen.";
                return false;
            }
            try { SaveToFile(path); return true; }
            catch (SaveBlockedReadOnlyException)
            {
                StatusText = "Skrivskyddat — checka ut filen eller använd «Spara som» till annan fil.";
            }
            catch (Exception ex) { StatusText = "Sparfel: " + ex.Message; _dialogService.ShowError(ex.ToString(), "Fel vid sparning"); }
            return false;
        }

        /// <summary>
        /// Recalculates first if the model is dirty, so the exported figures match the current
        /// inputs. The dialog is seeded with the customer display name and the current year and
        /// month. Cancelling the dialog or the save picker stops without writing anything.
        /// </summary>
        private void ExportKoncernAnalytics()
        {
            if (_plan == null) return;
            if (_isModelDirty) Recalculate();
            var now = DateTime.Now;
            var initial = new Services.KoncernAnalyticsExportDialogParameters(
                Services.DistributionIdentityService.Instance.CustomerDisplayName,
                now.Year,
                now.Month);
            var dlg = _dialogService.ShowKoncernAnalyticsExportDialog(initial);
            if (dlg == null) return;

            var param = new KoncernAnalyticsExportParameters(dlg.Bolag, dlg.Year, dlg.Month);
            var csv = KoncernAnalyticsCsvExporter.BuildCsv(_model, _plan, param);
            var suggested = KoncernAnalyticsCsvExporter.SuggestFileName(dlg.Bolag, param.PlanYearMonth);
            var path = _dialogService.ShowSaveDialog("CSV (semikolon, UTF-8)|*.csv", "Exportera data för analys", suggested);
            if (path == null) return;
            try
            {
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                System.IO.File.WriteAllText(path, csv, new System.Text.UTF8Encoding(true));
                StatusText = "Analys-export sparad: " + System.IO.Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                _dialogService.ShowError(ex.Message, "Kunde inte spara CSV");
            }
        }

        /// <summary>
        /// Exports only the plan's charts as UTF-8 YAML; a serialisation or write failure goes to
        /// the status and to an error dialog.
        /// </summary>
        private void SaveComboChartsYaml()
        {
            if (_plan == null) return;
            var path = _dialogService.ShowSaveDialog(
                "YAML-filer (*.yaml;*.yml)|*.yaml;*.yml|Alla filer (*.*)|*.*",
                "Spara kombinationsdiagram",
                fileName: null);
            if (path == null) return;
            try
            {
                var yaml = ComboChartsYamlSerializer.SerializeComboCharts(_plan.Charts);
                System.IO.File.WriteAllText(path, yaml, System.Text.Encoding.UTF8);
                StatusText = "Kombodiagram exporterade till " + System.IO.Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                StatusText = "YAML-exportfel: " + ex.Message;
                _dialogService.ShowError(ex.ToString(), "YAML-export");
            }
        }

        /// <summary>
        /// Same flow as the chart export, applied to the plan's template list through the built-in
        /// template serializer.
        /// </summary>
        private void SaveVagnDefaultTemplatesYaml()
        {
            if (_plan == null) return;
            var path = _dialogService.ShowSaveDialog(
                "YAML-filer (*.yaml;*.yml)|*.yaml;*.yml|Alla filer (*.*)|*.*",
                "Spara standardmallar",
                fileName: null);
            if (path == null) return;
            try
            {
                var yaml = VagnDefaultTemplatesYamlSerializer.SerializeBuiltinTemplates(_plan.VagnTemplates);
                System.IO.File.WriteAllText(path, yaml, System.Text.Encoding.UTF8);
                StatusText = "Standardmallar exporterade till " + System.IO.Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                StatusText = "YAML-exportfel: " + ex.Message;
                _dialogService.ShowError(ex.ToString(), "YAML-export");
            }
        }

        /// <summary>
        /// Picking the document that is already open does nothing, so it is not reloaded and no
        /// unsaved edits are lost. Otherwise the user may save before the current document is
        /// replaced.
        /// </summary>
        private void OpenPlan()
        {
            var path = _dialogService.ShowOpenDialog(
                "Valravan2-filer (*.valravan2)|*.valravan2|Alla filer (*.*)|*.*",
                "Öppna plan",
                null);
            if (path == null) return;
            if (IsSameDocumentPath(path)) return;
            if (!ConfirmReplaceDocumentWithOptionalSave("Öppna plan")) return;
            try { LoadFromFile(path, false); }
            catch (Exception ex) { StatusText = "Öppningsfel: " + ex.Message; _dialogService.ShowError(ex.ToString(), "Fel vid öppning"); }
        }
    }
}
