/*
 * Runs the tag (etikett) and row-template (mall) side of the vagn navigator. The tag list for the
 * selected vagn sheet is rebuilt from the plan, and each row reports check changes back through
 * OnEtikettCheckedChanged. Tag and template commands first pass EnsureCanEditPlan, then change the
 * plan's tags, templates and vagn sheets. They then refresh the affected lists, tree, rows and
 * pane headers, and call TryAutoSave. A sheet's template decides which data rows it shows. Changes
 * that can move a sheet to another template therefore reload vagn rows in every pane, while plain
 * tag changes only rebuild the list, tree and chrome.
 */
using System.Linq;
using System.Windows.Media;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.ViewModels
{
    public partial class PlanViewModel
    {
        // ---- Vagnnavigator: mallar och radfilter ----

        private void RefreshEtikettList()
        {
            // Clearing comes first, so every early return below leaves an empty list rather than
            // rows from the previously selected sheet.
            EtikettEntries.Clear();

            if (_plan == null || !ShowVagnSidePanel || ActivePane.SelectedSheet == null)
                return;

            var sheet = ActivePane.SelectedSheet.Sheet;
            if (!string.Equals(sheet.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase))
                return;

            // Swatches are coloured only when group colouring is on and the navigator groups by
            // primary tag. In every other case rows get a transparent brush, and the flag is
            // passed on so the row can react.
            var gruppFargNu = _plan.Settings.VagnGruppfargAktiv
                && _plan.Settings.VagnNavigatorOrderMode == VagnNavigatorOrderMode.GroupByPrimarEtikett;

            foreach (var e in _plan.Etiketter.OrderBy(x => x.SortOrder))
            {
                var check = sheet.EtikettIds.Contains(e.Id);
                var primar = string.Equals(sheet.PrimarEtikettId, e.Id, System.StringComparison.OrdinalIgnoreCase);
                SolidColorBrush swBrush = Brushes.Transparent;
                if (gruppFargNu)
                {
                    // The helper returns packed ARGB. For example, 0xFF336699 unpacks to A=0xFF,
                    // R=0x33, G=0x66, B=0x99 through the shifts below, with each byte cast keeping
                    // only the low 8 bits.
                    var argb = (uint)VagnDisplayColorHelper.GetGruppFargForEtikettListRowArgb(_plan, e.Id);
                    var b = new SolidColorBrush(Color.FromArgb(
                        (byte)(argb >> 24),
                        (byte)(argb >> 16),
                        (byte)(argb >> 8),
                        (byte)argb));
                    // Freezing makes the WPF brush immutable, so it can be shared by bindings
                    // without change tracking.
                    b.Freeze();
                    swBrush = b;
                }

                // Each row keeps a callback to OnEtikettCheckedChanged, so checking a box updates
                // the sheet directly.
                EtikettEntries.Add(new EtikettListRowViewModel(
                    e.Id,
                    e.Name,
                    check,
                    primar,
                    gruppFargNu,
                    swBrush,
                    OnEtikettCheckedChanged));
            }
        }

        private void OnEtikettCheckedChanged(string etikettId, bool isOn)
        {
            if (_plan == null || ActivePane.SelectedSheet == null)
                return;

            // If editing is refused, the list is rebuilt from the unchanged sheet so the checkbox
            // the user toggled snaps back to the stored state.
            if (!EnsureCanEditPlan())
            {
                RefreshEtikettList();
                return;
            }

            var sheet = ActivePane.SelectedSheet.Sheet;
            if (!string.Equals(sheet.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase))
                return;

            // Ordinary tags only change membership and possibly the primary tag. The sheet's
            // template is untouched, so rows are not reloaded on this path.
            if (!VagnMallEtikettCorrelation.IsTrioEtikettId(etikettId))
            {
                if (isOn)
                {
                    sheet.EtikettIds.Add(etikettId);
                    // The first ordinary tag added to a sheet with no primary becomes its primary.
                    if (string.IsNullOrEmpty(sheet.PrimarEtikettId))
                        sheet.PrimarEtikettId = etikettId;
                }
                else
                {
                    sheet.EtikettIds.Remove(etikettId);
                    // Removing the primary tag clears it and lets Normalize choose or validate a
                    // replacement from the tags that remain.
                    if (string.Equals(sheet.PrimarEtikettId, etikettId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        sheet.PrimarEtikettId = null;
                        VagnPrimarEtikettHelper.Normalize(_plan, sheet);
                    }
                }

                RefreshEtikettList();
                BuildTree();
                RefreshTitleAndPaneHeaderChrome();
                TryAutoSave();
                return;
            }

            if (isOn)
            {
                // This call runs with a null template before the checked trio tag is added, so the
                // added tag is applied after whatever the call does to the sheet's trio tags.
                VagnMallEtikettCorrelation.ApplyMallToEtikettTrio(sheet, null);
                sheet.EtikettIds.Add(etikettId);
                // The sheet switches to the template matching this trio tag. When there is no
                // match, its current template stays.
                var mallTmpl = VagnMallEtikettCorrelation.MallIdForTrioEtikett(etikettId);
                if (mallTmpl != null)
                    sheet.VagnTemplateId = mallTmpl;

                // Mall-etiketten blir alltid primär på vagnen.
                sheet.PrimarEtikettId = etikettId;
            }
            else
            {
                sheet.EtikettIds.Remove(etikettId);
                // When the last trio tag is unchecked, the sheet falls back to the
                // "tmpl_alla_rader" template if the plan has one. Otherwise the template is left
                // as it was.
                if (!VagnMallEtikettCorrelation.AnyTrioEtikettIn(sheet))
                {
                    var alla = _plan.VagnTemplates.FirstOrDefault(t => t.Id == "tmpl_alla_rader")?.Id;
                    if (alla != null)
                        sheet.VagnTemplateId = alla;
                }

                if (string.Equals(sheet.PrimarEtikettId, etikettId, System.StringComparison.OrdinalIgnoreCase))
                {
                    sheet.PrimarEtikettId = null;
                    VagnPrimarEtikettHelper.Normalize(_plan, sheet);
                }
            }

            // Trio changes can change the sheet's template, so the template list and the visible
            // rows in all panes are refreshed before the tree and chrome.
            RefreshVagnTemplateList();
            RefreshEtikettList();
            ReloadVagnSheetRowsInAllPanes();
            BuildTree();
            RefreshTitleAndPaneHeaderChrome();
            TryAutoSave();
        }

        private void EtikettNy()
        {
            if (_plan == null)
                return;

            if (!EnsureCanEditPlan())
                return;

            var name = _dialogService.PromptForText("Ny etikett", "Namn:", "Ny etikett");
            if (name == null)
                return;

            name = name.Trim();
            if (string.IsNullOrEmpty(name))
            {
                _dialogService.ShowError("Namnet får inte vara tomt.", "Ny etikett");
                return;
            }

            // The new tag goes after all existing ones. Sort orders 0, 1 and 4 give 5, and an
            // empty list gives -1 + 1 = 0.
            var maxSortOrder = _plan.Etiketter.Count > 0 ? _plan.Etiketter.Max(x => x.SortOrder) : -1;
            _plan.Etiketter.Add(new EtikettDefinition
            {
                Id = EtikettBootstrap.NextCustomEtikettId(),
                Name = name,
                SortOrder = maxSortOrder + 1,
                IsSystem = false
            });

            RefreshEtikettList();
            TryAutoSave();
        }

        public void EtikettRenameById(string etikettId)
        {
            if (_plan == null)
                return;

            if (!EnsureCanEditPlan())
                return;

            // Tag ids are matched case-insensitively, as elsewhere in this class. An unknown id
            // silently does nothing.
            var e = _plan.Etiketter.FirstOrDefault(x => string.Equals(x.Id, etikettId, System.StringComparison.OrdinalIgnoreCase));
            if (e == null)
                return;

            var activeSheet = ActivePane.SelectedSheet?.Sheet;
            var isVagnSheet = activeSheet != null
                && string.Equals(activeSheet.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase);
            // Whether this tag is the active vagn sheet's primary decides how the dialog's primary
            // option starts.
            var isPrimAct = isVagnSheet && string.Equals(activeSheet.PrimarEtikettId, etikettId, System.StringComparison.OrdinalIgnoreCase);

            var rename = _dialogService.ShowEtikettVagnRadEdit(e.Name, isVagnSheet, isPrimAct);
            if (rename == null)
                return;

            // A null dialog result means cancel. A name that is blank after trimming is rejected
            // before anything changes, so neither the name nor the primary setting is applied.
            var trimmedName = rename.Name.Trim();
            if (string.IsNullOrEmpty(trimmedName))
            {
                _dialogService.ShowError("Namnet får inte vara tomt.", "Redigera etikett");
                return;
            }

            // The new name is stored whether or not a vagn sheet is active; the primary handling
            // below only touches the active sheet.
            e.Name = trimmedName;

            var trioApplied = false;
            if (isVagnSheet && activeSheet != null)
            {
                if (rename.PrimaryForVagnOnCurrentVagn)
                {
                    // Making a trio tag primary follows the same steps as checking it in the list:
                    // the trio call, then the add, the template switch and the primary. Normalize
                    // runs afterwards here.
                    if (VagnMallEtikettCorrelation.IsTrioEtikettId(etikettId))
                    {
                        VagnMallEtikettCorrelation.ApplyMallToEtikettTrio(activeSheet, null);
                        activeSheet.EtikettIds.Add(etikettId);
                        var mallTmplId = VagnMallEtikettCorrelation.MallIdForTrioEtikett(etikettId);
                        if (mallTmplId != null)
                            activeSheet.VagnTemplateId = mallTmplId;
                        activeSheet.PrimarEtikettId = etikettId;
                        VagnPrimarEtikettHelper.Normalize(_plan, activeSheet);
                        trioApplied = true;
                    }
                    else
                    {
                        // The Contains guard makes a tag that is already on the sheet keep a
                        // single entry before it becomes primary.
                        if (!activeSheet.EtikettIds.Contains(etikettId))
                            activeSheet.EtikettIds.Add(etikettId);
                        activeSheet.PrimarEtikettId = etikettId;
                        VagnPrimarEtikettHelper.Normalize(_plan, activeSheet);
                    }
                }
                else if (isPrimAct)
                {
                    // If the user unticked primary on the tag that was primary, the primary is
                    // cleared and Normalize picks what remains.
                    activeSheet.PrimarEtikettId = null;
                    VagnPrimarEtikettHelper.Normalize(_plan, activeSheet);
                }
            }

            RefreshEtikettList();

            // Only the trio path can change the template, so rows are reloaded only then.
            if (trioApplied)
            {
                RefreshVagnTemplateList();
                ReloadVagnSheetRowsInAllPanes();
            }

            // In group-by-primary mode, a rename or a primary change can alter sheet order, so the
            // sheets are reordered before the tree is rebuilt. SyncTreeToActivePaneSheet then
            // reselects the active sheet in the new tree.
            if (_plan.Settings.VagnNavigatorOrderMode == VagnNavigatorOrderMode.GroupByPrimarEtikett)
                ReorderVagnSheetsInPlan();

            BuildTree();
            SyncTreeToActivePaneSheet();
            RefreshTitleAndPaneHeaderChrome();
            TryAutoSave();
        }

        public void EtikettRemoveById(string etikettId)
        {
            if (_plan == null)
                return;

            if (!EnsureCanEditPlan())
                return;

            var e = _plan.Etiketter.FirstOrDefault(x => string.Equals(x.Id, etikettId, System.StringComparison.OrdinalIgnoreCase));
            if (e == null)
                return;

            // System tags cannot be removed; this is checked before the confirmation prompt.
            if (e.IsSystem)
            {
                _dialogService.ShowError("Standardetiketten kan inte tas bort.", "Ta bort etikett");
                return;
            }

            if (!_dialogService.ShowYesNo($"Ta bort etiketten \"{e.Name}\"?", "Ta bort etikett"))
                return;

            // The tag is stripped from every vagn sheet, not only the active one, and any sheet
            // that had it as primary is renormalized.
            foreach (var sheet in _plan.Sheets.Where(x =>
                string.Equals(x.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase)))
            {
                sheet.EtikettIds.Remove(etikettId);
                if (string.Equals(sheet.PrimarEtikettId, etikettId, System.StringComparison.OrdinalIgnoreCase))
                {
                    sheet.PrimarEtikettId = null;
                    VagnPrimarEtikettHelper.Normalize(_plan, sheet);
                }
            }

            _plan.Etiketter.Remove(e);

            // Projektrapport sections keep their own tag id lists, so the removed id is dropped
            // from every section of every config. The report panels are refreshed afterwards.
            foreach (var cfg in _plan.ProjektrapportConfigBySheet.Values)
            {
                foreach (var sek in cfg.Sektioner)
                    sek.EtikettIds.Remove(etikettId);
            }

            RefreshEtikettList();
            BuildTree();
            RefreshTitleAndPaneHeaderChrome();
            UpdateActiveProjektrapportPanel();
            RefreshProjektrapportPaneIfShown(null);
            TryAutoSave();
        }

        private void VagnNewTemplate()
        {
            if (_plan == null)
                return;

            if (!EnsureCanEditPlan())
                return;

            // A new template copies its visible rows from "tmpl_alla_rader", or from the first
            // template when that one is missing. With no templates at all, the command does
            // nothing.
            var sourceTemplate = _plan.VagnTemplates.FirstOrDefault(t => t.Id == "tmpl_alla_rader") ?? _plan.VagnTemplates.FirstOrDefault();
            if (sourceTemplate == null)
                return;

            var name = _dialogService.PromptForText("Ny mall", "Namn:", "Ny mall");
            if (name == null)
                return;
            name = name.Trim();
            // Unlike new tags, a blank template name cancels silently with no error message.
            if (string.IsNullOrEmpty(name))
                return;

            var id = VagnTemplateBootstrap.NextCustomTemplateId();
            var maxSortOrder = _plan.VagnTemplates.Count > 0 ? _plan.VagnTemplates.Max(t => t.SortOrder) : -1;
            var tmpl = new VagnTemplateInstance
            {
                Id = id,
                Name = name,
                SortOrder = maxSortOrder + 1,
                IsSystem = false,
                VisibleRowIds = new System.Collections.Generic.HashSet<string>(sourceTemplate.VisibleRowIds, System.StringComparer.OrdinalIgnoreCase)
            };
            _plan.VagnTemplates.Add(tmpl);
            RefreshVagnTemplateList();
            // RefreshVagnTemplateList rebuilds the entries, so the new one is looked up by id
            // afterwards to select it.
            SelectedVagnTemplateEntry = VagnTemplateEntries.FirstOrDefault(x => x.Id == id);
            TryAutoSave();
        }

        private void VagnRemoveTemplate()
        {
            if (_plan == null || _selectedVagnTemplateEntry == null)
                return;

            if (!EnsureCanEditPlan())
                return;

            var tmpl = _plan.VagnTemplates.FirstOrDefault(t => t.Id == _selectedVagnTemplateEntry.Id);
            if (tmpl == null)
                return;

            if (tmpl.IsSystem)
            {
                _dialogService.ShowError("Den inbyggda mallen kan inte tas bort.", "Ta bort mall");
                return;
            }

            if (!_dialogService.ShowYesNo($"Ta bort mallen \"{tmpl.Name}\"?", "Ta bort mall"))
                return;

            // Sheets using the removed template are moved to a fallback template. The fallback
            // order is "tmpl_nybyggnation", then the first system template, then the first
            // template of any kind.
            var fallbackId = _plan.VagnTemplates.FirstOrDefault(t => t.Id == "tmpl_nybyggnation")?.Id
                                  ?? _plan.VagnTemplates.FirstOrDefault(t => t.IsSystem)?.Id
                                  ?? _plan.VagnTemplates.FirstOrDefault()?.Id;

            foreach (var s in _plan.Sheets.Where(x =>
                string.Equals(x.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase)))
            {
                if (string.Equals(s.VagnTemplateId, tmpl.Id, System.StringComparison.Ordinal))
                    s.VagnTemplateId = fallbackId;
            }

            // The template is removed only after the sheets are reassigned, and rows are reloaded
            // last so panes render with the fallback.
            _plan.VagnTemplates.Remove(tmpl);
            RefreshVagnTemplateList();
            TryAutoSave();
            ReloadVagnSheetRowsInAllPanes();
        }

        private void VagnEditTemplate()
        {
            if (_plan == null || _selectedVagnTemplateEntry == null)
                return;

            if (!EnsureCanEditPlan())
                return;

            var tmpl = _plan.VagnTemplates.FirstOrDefault(t => t.Id == _selectedVagnTemplateEntry.Id);
            if (tmpl == null)
                return;

            // The dialog gets a copy of the visible rows, so a cancelled edit leaves the template
            // unchanged.
            var dlgResult = _dialogService.ShowVagnTemplateEdit(
                "Redigera mall",
                tmpl.Name,
                new System.Collections.Generic.HashSet<string>(tmpl.VisibleRowIds, System.StringComparer.OrdinalIgnoreCase),
                _model,
                _plan);
            if (dlgResult == null)
                return;

            tmpl.Name = dlgResult.Name;
            // The result is copied into a new case-insensitive set, so later lookups with Contains
            // ignore case whatever set the dialog returned.
            tmpl.VisibleRowIds = new System.Collections.Generic.HashSet<string>(dlgResult.VisibleRowIds, System.StringComparer.OrdinalIgnoreCase);

            RefreshVagnTemplateList();
            SelectedVagnTemplateEntry = VagnTemplateEntries.FirstOrDefault(x => x.Id == tmpl.Id);
            TryAutoSave();

            ReloadVagnSheetRowsInAllPanes();
        }

        /// <summary>
        /// Returns null when there is no plan, when the sheet has no template id, or when no
        /// template matches it case-insensitively.
        /// </summary>
        private VagnTemplateInstance ResolveVagnTemplateForSheet(SheetInstance sheet)
        {
            if (_plan == null || string.IsNullOrWhiteSpace(sheet.VagnTemplateId))
                return null;
            return _plan.VagnTemplates.FirstOrDefault(t => string.Equals(t.Id, sheet.VagnTemplateId, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A null template means no filtering, so the section counts as visible. An empty visible
        /// set hides everything. Otherwise the section is shown when at least one non-heading row
        /// is listed: with visible rows {"a"}, rows heading "h" and data "a" give true.
        /// </summary>
        private static bool VagnSectionHasVisibleDataRows(SectionDefinition section, VagnTemplateInstance tmpl)
        {
            if (tmpl == null)
                return true;
            if (tmpl.VisibleRowIds.Count == 0)
                return false;
            return section.Rows.Any(r => r.Type != "heading" && tmpl.VisibleRowIds.Contains(r.Id));
        }

        /// <summary>Resultaträkning: sant om sektionen har någon datarad och nettoresultat inte redan passerats före sektionen.</summary>
        private static bool ResultatrakningSectionHasAnyVisibleDataRow(SectionDefinition section, bool pastNettoresultatBeforeSection)
        {
            // Headings never count. When the flag is set, the loop runs through without returning,
            // so the result is false. A section holding only headings is false either way.
            foreach (var r in section.Rows)
            {
                if (r.Type == "heading")
                    continue;
                if (!pastNettoresultatBeforeSection)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same three-way rule as VagnSectionHasVisibleDataRows, for one row: no template
        /// shows it, an empty set hides it, otherwise the row's id must be listed.
        /// </summary>
        private static bool ShouldShowVagnDataRow(RowDefinition row, VagnTemplateInstance tmpl)
        {
            if (tmpl == null)
                return true;
            if (tmpl.VisibleRowIds.Count == 0)
                return false;
            return tmpl.VisibleRowIds.Contains(row.Id);
        }

        private void ReloadVagnSheetRowsInAllPanes()
        {
            // Every pane showing a vagn sheet reloads its rows, not only the active pane, so
            // template changes appear in split views too.
            foreach (var pane in _panes)
            {
                if (pane.SelectedSheet != null
                    && string.Equals(pane.SelectedSheet.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase))
                {
                    LoadSheetRowsForPane(pane);
                }
            }

            // The Rows change is raised only when the active pane shows a vagn sheet.
            if (ActivePane.SelectedSheet != null
                && string.Equals(ActivePane.SelectedSheet.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase))
            {
                OnPropertyChanged(nameof(Rows));
            }

            // Header labels are refreshed because vagn headers include the primary tag name.
            NotifyAllPaneHeaderLabels();
        }

        private void NotifyAllPaneHeaderLabels()
        {
            // All label notifications are raised before any chrome notification, in two separate
            // passes over the panes.
            foreach (var p in _panes)
                p.RaisePaneHeaderLabelChanged();
            foreach (var p in _panes)
                p.RaisePaneHeaderChromeChanged();
        }

        private string BuildPaneHeaderLabel(SheetViewModel sheet)
        {
            if (sheet == null)
                return "";
            var baseName = sheet.Label;
            if (_plan == null)
                return baseName;

            // The selected overview row comes from settings and falls back to "fastighet_dir_avk".
            // If neither is available, or the label is blank, only the sheet label is shown.
            if (string.Equals(sheet.SheetTypeId, "overblick_valda_vagnar", System.StringComparison.OrdinalIgnoreCase))
            {
                var reg = NameRegistry.Build(_model, _plan);
                var opts = OverblickValdaVagnarViewModel.BuildAvailableRowChoices(_model, reg);
                var saved = _plan.Settings.OverblickValdaVagnarSelectedRowId ?? "";
                var pick = opts.FirstOrDefault(c => c.Id == saved) ?? opts.FirstOrDefault(c => c.Id == "fastighet_dir_avk");
                var rowPart = pick?.Label;
                if (string.IsNullOrWhiteSpace(rowPart))
                    return baseName;
                return $"{baseName} - {rowPart}";
            }

            if (string.Equals(sheet.SheetTypeId, "projektrapport", System.StringComparison.OrdinalIgnoreCase))
            {
                // The suffix shows whether the report covers only selected vagnar or all vagnar.
                var cfg = GetOrCreateProjektrapportConfig(sheet.Sheet.Id);
                var mode = cfg.InkluderaBaraValdaVagnar ? " (valda vagnar)" : " (alla vagnar)";
                return baseName + mode;
            }

            if (string.Equals(sheet.SheetTypeId, "dupont_modellen", System.StringComparison.OrdinalIgnoreCase))
                return BuildDupontHeaderLabel(baseName);

            if (!string.Equals(sheet.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase))
                return baseName;

            // A vagn header adds the primary tag's trimmed name. "Vagn 3" with primary "Kontor"
            // becomes "Vagn 3 (Kontor)", and a missing or blank primary leaves "Vagn 3".
            var pid = sheet.Sheet.PrimarEtikettId;
            if (string.IsNullOrWhiteSpace(pid))
                return baseName;

            var name = _plan.Etiketter.FirstOrDefault(e => string.Equals(e.Id, pid, System.StringComparison.OrdinalIgnoreCase))?.Name.Trim();
            if (string.IsNullOrEmpty(name))
                return baseName;

            return baseName + " (" + name + ")";
        }

        public event System.Action<string> OverblickValdaVagnarRowFocusRequested;

        public event System.Action<UserFormulaTarget> UserFormulaNavigateRequested;

        public void NavigateToUserFormula(UserFormulaTarget target)
        {
            if (_plan == null)
                return;
            // Sheet ids are matched with exact, case-sensitive comparison here. An unknown sheet
            // or sheet type stops navigation silently.
            var si = _plan.Sheets.FirstOrDefault(s => string.Equals(s.Id, target.SheetId, System.StringComparison.Ordinal));
            if (si == null)
                return;
            if (!_model.SheetTypes.TryGetValue(si.SheetTypeId, out var st))
                return;
            // The sheet is selected before the event is raised, so handlers run with the target
            // sheet already selected.
            SelectSheet(new SheetViewModel(si, st));
            UserFormulaNavigateRequested?.Invoke(target);
        }
    }
}
