/*
 * Drives the vagn summation panel. Checkbox rows call back into
 * OnVagnSummeringMultiEtikettRowChanged, which may pick a default AND/OR mode and then calls
 * SyncSummeraFromEtikettPanel. That method rewrites the Summera flag of every vagn sheet from the
 * selected etiketter and refreshes the tree checkboxes. Methods that rebuild the list or switch
 * modes set _suppressVagnSummeringSync so the row changes they make don't sync midway, then sync
 * once at the end. Bulk vacancy-curve assignment and TryAutoSave share the checkout state.
 * TryAutoSave advances the base revision after each save and sends conflicts to a dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;


namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>Projektlista i etikett-panelen (skrivbord, Projektrapport).</summary>
    public sealed class ProjektrapportEtikettRowViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for IsSelected; the constructor writes it directly, so the initial value
        /// never fires the callback.
        /// </summary>
        private bool _isSelected;
        /// <summary>
        /// Called after each real change of IsSelected; may be null, in which case changes only
        /// raise property notifications.
        /// </summary>
        private readonly Action? _onSelectionChanged;

        public ProjektrapportEtikettRowViewModel(string id, string name, bool isSelected, Action? onSelectionChanged = null)
        {
            Id = id;
            Name = name;
            _isSelected = isSelected;
            _onSelectionChanged = onSelectionChanged;
        }

        public string Id { get; }

        public string Name { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // When SetProperty reports no change, the callback is skipped, so setting the same
                // value again has no side effects.
                if (!SetProperty(ref _isSelected, value))
                {
                    return;
                }

                _onSelectionChanged?.Invoke();
            }
        }
    }

    public partial class PlanViewModel : ViewModelBase
    {
        private static readonly TimeSpan FileMetaPollInterval = TimeSpan.FromSeconds(10);

        private static readonly SolidColorBrush GoldenMismatchNavBrush = CreateFrozenSolidBrush(255, 205, 210);

        /// <summary>
        /// Per-user folder under local application data that holds the recent-file, MRU,
        /// last-session and autoload-marker files below.
        /// </summary>
        private static readonly string ValravanAppDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valravan");

        private static readonly string RecentFilePathLegacy = Path.Combine(ValravanAppDataDir, "recent.txt");
        private static readonly string RecentMruPath = Path.Combine(ValravanAppDataDir, "recent_mru.txt");
        private static readonly string LastSessionDocumentPath = Path.Combine(ValravanAppDataDir, "last_session_document.txt");
        /// <summary>Markörfil: nästa autoladdning hoppas över en gång.</summary>
        private static readonly string SuppressAutoloadOncePath = Path.Combine(ValravanAppDataDir, "suppress_autoload_once.flag");
        /// <summary>
        /// Named mutex, not owned at creation; the Local\ prefix scopes the name to the current
        /// Windows session.
        /// </summary>
        private static readonly Mutex MruStoreMutex =
            new Mutex(false, @"Local\Valravan-Welvoria-MruStore-v1");

        /// <summary>Fördröjning innan en debouncad autosparning körs.</summary>
        private static readonly TimeSpan DebouncedAutoSaveInterval = TimeSpan.FromMilliseconds(600);

        private void VakanskurvaKopieraAllaVagnar()
        {
            // Matches sheet type "vagn" case-insensitively. The query is lazy and is only
            // enumerated inside ApplyVakanskurvaToSheets, after its guards.
            var targets = _plan!.Sheets.Where(s => string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase));
            ApplyVakanskurvaToSheets(targets, "alla vagnar");
        }

        private void VakanskurvaKopieraVagnarValdaEtiketter()
        {
            var selectedEtiketter = VakanskurvaBulkEtikettRows
                .Where(r => r.IsSelected)
                .Select(r => r.Id)
                .ToList();
            // With no etikett ticked in the bulk list, nothing is assigned and no status message
            // is shown.
            if (selectedEtiketter.Count == 0)
            {
                return;
            }

            // AND mode uses MatchesAllEtiketterOnVagn and OR mode uses MatchesAnyEtiketterOnVagn,
            // both against the ids of the ticked bulk rows.
            IEnumerable<SheetInstance> targets = _vakanskurvaBulkCombineAnd
                ? _plan!.Sheets.Where(s => VagnSummeringFilter.MatchesAllEtiketterOnVagn(s, selectedEtiketter))
                : _plan!.Sheets.Where(s => VagnSummeringFilter.MatchesAnyEtiketterOnVagn(s, selectedEtiketter));
            ApplyVakanskurvaToSheets(targets, "vagnar med valda etiketter");
        }

        private void ApplyVakanskurvaToSheets(IEnumerable<SheetInstance> targets, string beskrivning)
        {
            // Both a loaded plan and a chosen curve in the bulk picker are required; otherwise the
            // call does nothing.
            if (_plan == null || _vakanskurvaBulkSelectedCurveId == null)
            {
                return;
            }

            if (!EnsureCanEditPlan())
            {
                return;
            }

            var curveId = _vakanskurvaBulkSelectedCurveId;
            // NoCurveBindingId is the picker's entry for clearing the binding, so matching sheets
            // get a null curve id instead of an id.
            var remove = string.Equals(curveId, RateCurveStore.NoCurveBindingId, StringComparison.Ordinal);
            // Counts every target enumerated, including sheets that already had the same curve, so
            // the message reports sheets touched, not sheets changed.
            var count = 0;
            foreach (var sheet in targets)
            {
                _plan.SetVacancyCurveId(sheet.Id, remove ? null : curveId);
                count++;
            }

            RefreshVacancyCurveDisplay();
            // If recalculation or autosave throws, the error goes to the status bar and the
            // success message is skipped. Curve ids already set on the sheets stay set.
            try
            {
                Recalculate();
                TryAutoSave();
            }
            catch (Exception ex)
            {
                StatusText = "Beräkningsfel: " + ex.Message;
                return;
            }

            // The label is looked up after the loop; if no rate-curve row has this id, the message
            // falls back to "kurva".
            var name = _plan.RateCurves.Rows.FirstOrDefault(r => r.Id == curveId)?.Label ?? "kurva";
            StatusText = remove
                ? $"Vakanskurva borttagen från {count} blad ({beskrivning})."
                : $"Vakanskurva «{name}» tilldelad {count} blad ({beskrivning}).";
        }

        private void RefreshVagnEtikettTooltips()
        {
            // Tooltips appear only while the summation panel is shown and a plan is loaded;
            // otherwise every node gets null, which clears its tooltip.
            var show = _showVagnSummeringPanel && _plan != null;
            foreach (var node in EnumerateSheetTreeNodes(TreeNodes))
            {
                var tip = show ? VagnEtikettTooltipBuilder.Build(_plan!, node.Sheet?.Sheet) : null;
                node.ApplyEtikettTooltip(tip);
            }
        }

        /// <param name="nodes"><see cref="TreeNodes"/> eller inbyggd barnsekvens.</param>
        private static IEnumerable<SheetTreeNode> EnumerateSheetTreeNodes(IEnumerable<SheetTreeNode> nodes)
        {
            // Depth-first pre-order walk: each node is yielded before all of its descendants, so
            // parents come before children at every level.
            foreach (var node in nodes)
            {
                yield return node;
                foreach (var c in EnumerateSheetTreeNodes(node.Children))
                {
                    yield return c;
                }
            }
        }

        private void RefreshVagnSummeringEtikettList()
        {
            // Suppresses sync while rows are rebuilt; the finally block clears it again even on
            // the early return when no plan is loaded.
            _suppressVagnSummeringSync = true;
            try
            {
                VagnSummeringEtikettRows.Clear();
                _vagnSummeringSingleSelectedEtikettId = null;
                OnPropertyChanged(nameof(VagnSummeringSingleSelectedEtikettId));
                // Resets the combine mode to AND and clears the default-applied flag and the last
                // count. The next time two etiketter are ticked, the automatic default is chosen
                // again.
                _vagnSummeringMultiEtikettCombineAnd = true;
                _vagnSummeringEtikettCombineDefaultApplied = false;
                _vagnSummeringLastMultiEtikettSelectedCount = 0;
                OnPropertyChanged(nameof(VagnSummeringMultiEtikettCombineAnd));
                OnPropertyChanged(nameof(VagnSummeringEtikettCombineModeVisible));
                if (_plan == null)
                {
                    return;
                }

                // Rows follow each etikett's SortOrder, with ties ordered by name ignoring case;
                // all start unticked.
                var defs = _plan.Etiketter
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase);
                foreach (var e in defs)
                {
                    VagnSummeringEtikettRows.Add(new VagnSummeringEtikettRowViewModel(
                        e.Id,
                        e.Name,
                        false,
                        OnVagnSummeringMultiEtikettRowChanged));
                }
            }
            finally
            {
                _suppressVagnSummeringSync = false;
            }
        }

        private void OnVagnSummeringMultiEtikettRowChanged()
        {
            // Ignored while a bulk update is in progress and in single-select mode, where the rows
            // are not the source of the selection.
            if (_suppressVagnSummeringSync || !_vagnSummeringMultiEtikettMode)
            {
                return;
            }

            var n = VagnSummeringEtikettRows.Count(r => r.IsSelected);
            // The default is applied once per list rebuild, on the step from fewer than two ticked
            // rows to two or more. Example: tick A (n=1, last=0), then B (n=2, last=1): the mode
            // becomes AND, or OR if any scenario came from a legacy Excel import. Any later user
            // choice is kept.
            if (n >= 2 && _vagnSummeringLastMultiEtikettSelectedCount < 2
                && !_vagnSummeringEtikettCombineDefaultApplied)
            {
                _vagnSummeringEtikettCombineDefaultApplied = true;
                var legacyContext = IsLegacyExcelImportContext();
                var defaultCombineAnd = !legacyContext;
                if (_vagnSummeringMultiEtikettCombineAnd != defaultCombineAnd)
                {
                    _vagnSummeringMultiEtikettCombineAnd = defaultCombineAnd;
                    OnPropertyChanged(nameof(VagnSummeringMultiEtikettCombineAnd));
                }
            }

            // Remembers the current count so the next callback can tell whether the selection has
            // just crossed the two-row threshold.
            _vagnSummeringLastMultiEtikettSelectedCount = n;
            OnPropertyChanged(nameof(VagnSummeringEtikettCombineModeVisible));
            SyncSummeraFromEtikettPanel();
        }

        private bool IsLegacyExcelImportContext()
        {
            var plan = _plan;
            // True when at least one scenario is marked as coming from a legacy Excel import;
            // false with no plan.
            return plan != null && plan.Scenarios.Any(s => s.IsFromLegacyExcelImport);
        }

        private void OnVagnSummeringMultiModeChanged()
        {
            if (_plan == null)
            {
                return;
            }

            _suppressVagnSummeringSync = true;
            try
            {
                // Entering multi mode carries the single selection over: only the row whose id
                // equals it, ignoring case, is ticked. With no single selection, all rows end up
                // unticked.
                if (_vagnSummeringMultiEtikettMode)
                {
                    var single = _vagnSummeringSingleSelectedEtikettId;
                    _vagnSummeringSingleSelectedEtikettId = null;
                    OnPropertyChanged(nameof(VagnSummeringSingleSelectedEtikettId));
                    foreach (var row in VagnSummeringEtikettRows)
                    {
                        row.IsSelected = single != null
                                         && string.Equals(row.Id, single, StringComparison.OrdinalIgnoreCase);
                    }
                }
                else
                {
                    // Leaving multi mode keeps the first ticked row in list order as the single
                    // selection and unticks the rest. Example: ticked B and D give single
                    // selection B.
                    var first = VagnSummeringEtikettRows.FirstOrDefault(r => r.IsSelected);
                    foreach (var row in VagnSummeringEtikettRows)
                    {
                        row.IsSelected = false;
                    }

                    _vagnSummeringSingleSelectedEtikettId = first?.Id;
                    OnPropertyChanged(nameof(VagnSummeringSingleSelectedEtikettId));
                }
            }
            finally
            {
                _suppressVagnSummeringSync = false;
            }

            // In single mode the count is reset to 0. After a later switch back, the threshold
            // check starts from the carried-over selection: one row if a single etikett was
            // chosen, otherwise zero.
            _vagnSummeringLastMultiEtikettSelectedCount = _vagnSummeringMultiEtikettMode
                ? VagnSummeringEtikettRows.Count(r => r.IsSelected)
                : 0;
            OnPropertyChanged(nameof(VagnSummeringEtikettCombineModeVisible));
            SyncSummeraFromEtikettPanel();
        }

        private void SyncSummeraFromEtikettPanel()
        {
            if (_suppressVagnSummeringSync || _plan == null)
            {
                return;
            }

            // Summera flags are only rewritten when EnsureCanEditPlan allows editing; otherwise
            // the panel selection and the sheet flags can differ.
            if (!EnsureCanEditPlan())
            {
                return;
            }

            foreach (var sheet in _plan.Sheets)
            {
                // Only vagn sheets are touched; Summera on other sheet types is left as it is.
                if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (_vagnSummeringMultiEtikettMode)
                {
                    var markedIds = VagnSummeringEtikettRows.Where(r => r.IsSelected).Select(r => r.Id).ToList();
                    // With nothing ticked in multi mode, every vagn sheet is excluded from
                    // summation.
                    if (markedIds.Count == 0)
                    {
                        sheet.Summera = false;
                    }
                    else if (markedIds.Count == 1)
                    {
                        sheet.Summera = VagnSummeringFilter.MatchesSingleEtikett(sheet, markedIds[0]);
                    }
                    else
                    {
                        // AND uses MatchesExactEtiketterOnVagn here, while the bulk curve
                        // assignment uses MatchesAllEtiketterOnVagn; OR uses
                        // MatchesAnyEtiketterOnVagn in both.
                        sheet.Summera = _vagnSummeringMultiEtikettCombineAnd
                            ? VagnSummeringFilter.MatchesExactEtiketterOnVagn(sheet, markedIds)
                            : VagnSummeringFilter.MatchesAnyEtiketterOnVagn(sheet, markedIds);
                    }
                }
                else
                {
                    // In single mode the selected id may be null, and that null is passed to
                    // MatchesSingleEtikett as it stands.
                    sheet.Summera = VagnSummeringFilter.MatchesSingleEtikett(
                        sheet,
                        _vagnSummeringSingleSelectedEtikettId);
                }
            }

            // Tree checkboxes are refreshed first, then the inclusion-change handler runs with
            // refreshOverblickValdaVagnar set.
            NotifyVagnSummeraCheckboxesInTree();
            OnSheetSummeraInclusionChanged(refreshOverblickValdaVagnar: true);
        }

        private void VagnSummeringValjAllaVagnar()
        {
            if (_plan == null)
            {
                return;
            }

            // Sets Summera on every vagn sheet whatever the etikett panel shows; the panel
            // selection is left unchanged.
            foreach (var sheet in _plan.Sheets.Where(s =>
                         string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)))
            {
                sheet.Summera = true;
            }
            NotifyVagnSummeraCheckboxesInTree();
            OnSheetSummeraInclusionChanged(refreshOverblickValdaVagnar: true);
        }

        private void VagnSummeringValjIngaVagnar()
        {
            if (_plan == null)
            {
                return;
            }

            // Clears Summera on every vagn sheet, leaving the etikett panel selection as it is.
            foreach (var sheet in _plan.Sheets.Where(s =>
                         string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)))
            {
                sheet.Summera = false;
            }
            NotifyVagnSummeraCheckboxesInTree();
            OnSheetSummeraInclusionChanged(refreshOverblickValdaVagnar: true);
        }

        private static void NotifyVagnSummeraRecursive(SheetTreeNode node)
        {
            // Only nodes that show a Summera checkbox are refreshed, but the walk goes into the
            // children of every node.
            if (node.ShowSummeraCheckbox)
            {
                node.RefreshSummeraDisplay();
            }

            foreach (var child in node.Children)
            {
                NotifyVagnSummeraRecursive(child);
            }
        }

        private void NotifyVagnSummeraCheckboxesInTree()
        {
            foreach (var root in TreeNodes)
            {
                NotifyVagnSummeraRecursive(root);
            }
        }

        /// <summary>Spara till dokumentets sökväg vid varje ändring (efter omräkning), om planen kan sparas tyst.</summary>
        private void TryAutoSave()
        {
            // Autosave needs both a loaded plan and a document path; an unsaved new plan is never
            // written here.
            if (_plan == null || string.IsNullOrEmpty(_documentPath))
            {
                return;
            }

            // Without a checkout held by this session nothing is written, and no message is shown.
            if (_myCheckout == null)
            {
                return;
            }

            try
            {
                // The current-state scenario is synced into the plan first so the saved file holds
                // the latest edits.
                ScenarioManager.SyncCurrentStateScenario(_plan);
                var serializer = new PlanRepository();
                var newRev = serializer.SaveWithCheckout(
                    _plan,
                    _documentPath,
                    _myCheckout.LockToken,
                    _myCheckout.BaseRevision,
                    UserPreferences.Instance.EffectiveCheckoutDisplayName,
                    false);

                // The record copy stores the revision just written as the new base, so the next
                // save is checked against this save, not the earlier one.
                _myCheckout = _myCheckout with { BaseRevision = newRev };
                // A failed metadata refresh is ignored so that a successful save is still recorded
                // as such below.
                try
                {
                    RefreshFileMetaInternal();
                }
                catch
                {
                }

                // The loaded revision is taken from the observed revision, which the refresh above
                // updates when it succeeds.
                _loadedRevision = _observedRevision.Revision;
                _dismissedRemoteSaveRevision = 0L;
                RaiseCheckoutPropertiesChanged();
                SetLastSessionDocumentPath(_documentPath);
            }
            catch (SaveFailedRevisionConflictException rev)
            {
                HandleConflictDialog(rev.Actual);
            }
            catch (SaveFailedLockMissingException miss)
            {
                // The lock is gone: the checkout is dropped and the lock found on disk is
                // recorded. The dialog gets the revision read from disk, or the last observed one
                // if that read fails.
                _myCheckout = null;
                _observedLock = miss.Existing;
                RaiseCheckoutPropertiesChanged();
                var rinfo = _observedRevision;
                try
                {
                    var disk = new PlanRepository();
                    rinfo = disk.ReadFileMeta(_documentPath).Revision;
                }
                catch
                {
                }

                HandleConflictDialog(rinfo);
            }
            catch (Exception ex)
            {
                // Any other failure shows its message in the status bar and the full exception
                // text in an error dialog.
                StatusText = "Autosparfel: " + ex.Message;
                _dialogService.ShowError(ex.ToString(), "Autosparfel");
            }
        }

        private SheetTypeDefinition? ResolveTypeDef(string sheetTypeId)
        {
            // Unknown sheet type ids resolve to null.
            if (!_model.SheetTypes.TryGetValue(sheetTypeId, out var typeDef))
            {
                return null;
            }

            if (typeDef.Sections != null)
            {
                return typeDef;
            }

            // A type without its own sections borrows the definition of the first type in
            // AggregatesFrom. Example: ["vagn", "x"] resolves to the vagn definition. Later
            // entries are never consulted.
            var aggregatesFrom = typeDef.AggregatesFrom;
            if (aggregatesFrom != null && aggregatesFrom.Count > 0)
            {
                var sourceTypeId = aggregatesFrom[0];
                if (_model.SheetTypes.TryGetValue(sourceTypeId, out var sourceDef))
                {
                    return sourceDef;
                }
            }

            return null;
        }

        private RowDefinition? FindRowDefinition(string sheetTypeId, string rowId)
        {
            var typeDef = ResolveTypeDef(sheetTypeId);
            if (typeDef?.Sections == null)
            {
                return null;
            }

            // Searches sections and rows in order and returns the first row whose id equals rowId
            // exactly; null when nothing matches.
            foreach (var section in typeDef.Sections)
            {
                foreach (var rowDef in section.Rows)
                {
                    if (rowDef.Id == rowId)
                    {
                        return rowDef;
                    }
                }
            }

            return null;
        }

        private string BuildFormulaBarText(RowViewModel row, int year)
        {
            var sheetVm = ActivePane.SelectedSheet;
            if (_plan == null || sheetVm == null)
            {
                return "";
            }

            // egen_rapport rows are not in any sheet type definition, so a row definition is built
            // from the row's own id, type and label.
            var isEgenRapport = string.Equals(sheetVm.SheetTypeId, "egen_rapport", StringComparison.Ordinal);
            RowDefinition? rowDef;
            if (!isEgenRapport)
            {
                rowDef = FindRowDefinition(sheetVm.SheetTypeId, row.RowId);
            }
            else
            {
                rowDef = new RowDefinition
                {
                    Id = row.RowId,
                    Type = row.RowType,
                    Label = row.Label
                };
            }

            if (rowDef == null)
            {
                return "";
            }

            // The input formula is shown only for input_formula rows when the row is in plain
            // input mode, when its raw input for the year parses as a user formula, or when a
            // dual-face row is in input mode.
            var showInputFormula = rowDef.Type == "input_formula"
                                   && (row.IsPlainInputMode
                                       || UserCellFormula.TryGetExpression(row.GetRawInput(year), out _)
                                       || (row.IsDualFace && row.IsInputMode));
            var text = _engine.GetFormulaBarText(_plan, sheetVm.Sheet, rowDef, year, showInputFormula) ?? "";
            if (isEgenRapport)
            {
                // For egen_rapport, the formula text is rewritten for display using a name
                // registry rebuilt from the model and plan on every call.
                var names = NameRegistry.Build(_model, _plan);
                text = EgenRapportFormulaResolver.PrettifyFormulaForDisplay(text, names);
            }

            return text;
        }

        private string GetPrimarEtikettDisplayName(SheetInstance s)
        {
            if (string.IsNullOrWhiteSpace(s.PrimarEtikettId))
            {
                return "";
            }

            // Looks the id up ignoring case and returns the trimmed name; if no etikett has that
            // id, the raw id is shown instead.
            return _plan!.Etiketter
                       .FirstOrDefault(x => string.Equals(x.Id, s.PrimarEtikettId, StringComparison.OrdinalIgnoreCase))
                       ?.Name.Trim()
                   ?? s.PrimarEtikettId;
        }

        private enum FormulaContextKind
        {
            /// <summary>
            /// None is the zero value, so a default FormulaContextKind is None.
            /// </summary>
            None = 0,
            Label = 1,
            AoRateCurve = 2,
            DataYear = 3,
            Ib = 4,
            UserBlock = 5,
        }
    }
}
