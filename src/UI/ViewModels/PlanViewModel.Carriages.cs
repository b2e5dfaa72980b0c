/*
 * Handles adding, removing and renaming four kinds of user-made sheet instances in the plan, told
 * apart by type id: "vagn", "projektrapport", "egen_rapport" and "user_tab". Each action pairs a
 * command method with a Can predicate, and the action edits _plan.Sheets plus any per-sheet
 * dictionaries, then rebuilds the tree, reselects by id, re-queries commands and saves. Report
 * renames go through the Sync*SheetLabel methods, which keep a config Name and its sheet Label
 * equal, either by rebuilding the tree or by patching one node header in place. The file also
 * keeps the active projektrapport panel in step with the selected sheet and maps grid rows to
 * panel items for selection and focus events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>
/// User-made sheet tabs in <see cref="PlanViewModel"/>: the vagn tabs, the projektrapport panel,
/// the egen-rapport panel and the own-notes user sheet. Holds the add/remove/rename commands and
/// the get-or-create/sync helpers for those kinds of sheet instances.
/// </summary>
public partial class PlanViewModel
{
    /// <summary>
    /// Deletes a vagn sheet and all data stored under its id, after a yes/no prompt, then
    /// recalculates because the remaining sheets' results can change.
    /// </summary>
    private void RemoveVagn(object parameter)
    {
        // The type check ignores case, so a parameter that is not a vagn SheetViewModel, or a
        // missing plan, makes the command do nothing.
        if (_plan == null || parameter is not SheetViewModel s || !string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        if (!_dialogService.ShowYesNo($"Ta bort vagnen \"{s.Label}\" och all dess inmatning?", "Ta bort vagn"))
        {
            return;
        }

        var removedId = s.Sheet.Id;
        // The id list is taken before the sheet is removed so the removed id still has a position
        // to pick a neighbour from.
        var nextSelectId = NextVagnSelectionAfterRemove(_plan.Sheets.Where(x => x.SheetTypeId == "vagn").Select(x => x.Id).ToList(), removedId);
        _plan.Sheets.Remove(s.Sheet);
        // Cells, comments, dual-face modes and investment parameters are keyed by sheet id, so
        // they are dropped along with the sheet. Otherwise input would stay behind under an id
        // that no longer has a sheet.
        _plan.Cells.RemoveAllForSheet(removedId);
        _plan.CellComments.RemoveAllForSheet(removedId);
        _plan.RemoveVagnDualFaceModesForSheet(removedId);
        _plan.InvestmentParametersBySheet.Remove(removedId);
        // Runs after the parameters entry is gone, so the provider sync sees the removed id with
        // no parameters left.
        InvestmentParametersProviderManager.SyncForSheet(_plan, removedId);
        // The tree is rebuilt from _plan.Sheets, so selection is restored by id rather than by the
        // old node object.
        BuildTree();
        ReselectSheetById(nextSelectId);
        // Makes WPF call the Can predicates again, for example CanRemoveVagn turns false once a
        // single vagn is left.
        CommandManager.InvalidateRequerySuggested();
        // If Recalculate throws, the removal still stands, the error is shown in StatusText and
        // the pane rebuild and auto-save after it are skipped.
        try
        {
            Recalculate();
            RebuildOverblickValdaVagnarPanesIfShown();
            TryAutoSave();
        }
        catch (Exception ex)
        {
            StatusText = "Beräkningsfel: " + ex.Message;
        }
    }

    /// <summary>
    /// Renames a vagn sheet from a text prompt seeded with its current label; a cancelled prompt
    /// returns null and changes nothing.
    /// </summary>
    private void RenameVagn(object parameter)
    {
        if (_plan == null || parameter is not SheetViewModel s || !string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        var next = _dialogService.PromptForText("Redigera namn på vagnen", "Namn:", s.Label);
        if (next == null)
        {
            return;
        }

        // Trimming first means a whitespace-only entry such as "   " becomes empty and is rejected
        // with an error.
        next = next.Trim();
        if (string.IsNullOrEmpty(next))
        {
            _dialogService.ShowError("Namnet får inte vara tomt.", "Byt namn");
            return;
        }

        var keepId = s.Sheet.Id;
        s.Sheet.Label = next;
        // Runs before BuildTree so the rebuilt tree follows the reordered sheet list.
        ReorderVagnSheetsInPlan();
        BuildTree();
        ReselectSheetById(keepId);
        CommandManager.InvalidateRequerySuggested();
        OnPropertyChanged(nameof(VagnToolsPanelTitle));
        RebuildOverblickValdaVagnarPanesIfShown();
        TryAutoSave();
    }

    /// <summary>
    /// Besides the type and edit-lock checks, removal needs more than one vagn sheet, so the last
    /// vagn can never be removed; with two vagnar it is allowed, with one it is not.
    /// </summary>
    private bool CanRemoveVagn(object parameter)
    {
        return _plan != null
               && !ScenariosLockStructure
               && !IsReadOnly
               && parameter is SheetViewModel s
               && string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
               && _plan.Sheets.Count(x => x.SheetTypeId == "vagn") > 1;
    }

    /// <summary>
    /// Same checks as removal, minus the count, so a single remaining vagn can still be renamed.
    /// </summary>
    private bool CanRenameVagn(object parameter)
    {
        return _plan != null
               && !ScenariosLockStructure
               && !IsReadOnly
               && parameter is SheetViewModel s
               && string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates a new projektrapport sheet with a fresh id and label, plus a matching config whose
    /// Name starts equal to the label.
    /// </summary>
    private void AddProjektrapport()
    {
        if (_plan == null)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        var instanceId = NextProjektrapportInstanceId(_plan);
        var label = NextProjektrapportLabel(_plan);
        var sheet = new SheetInstance
        {
            Id = instanceId,
            SheetTypeId = "projektrapport",
            Label = label,
            Summera = false
        };

        _plan.Sheets.Add(sheet);

        // The config is stored under the same id as the sheet, which is how the rename and panel
        // code later find it.
        _plan.ProjektrapportConfigBySheet[instanceId] = new ProjektrapportConfig
        {
            Name = label
        };

        BuildTree();
        ReselectSheetById(instanceId);
        CommandManager.InvalidateRequerySuggested();
        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Removes a projektrapport sheet and its config after confirmation; unlike a vagn, no cells or
    /// comments are cleared and no recalculation runs.
    /// </summary>
    private void RemoveProjektrapport(object parameter)
    {
        if (_plan == null || parameter is not SheetViewModel s || !string.Equals(s.SheetTypeId, "projektrapport", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        if (!_dialogService.ShowYesNo($"Ta bort projektrapporten \"{s.Label}\"?", "Ta bort projektrapport"))
        {
            return;
        }

        var removedId = s.Sheet.Id;
        // Computed before the removal so the removed id still has a position in the ordered list.
        var nextSelectId = NextProjektrapportSelectionAfterRemove(_plan.Sheets.Where(x => x.SheetTypeId == "projektrapport").Select(x => x.Id).ToList(), removedId);
        _plan.Sheets.Remove(s.Sheet);
        _plan.ProjektrapportConfigBySheet.Remove(removedId);
        BuildTree();
        ReselectSheetById(nextSelectId);
        CommandManager.InvalidateRequerySuggested();
        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Renames a projektrapport; the prompt is seeded from the config Name rather than the sheet
    /// Label, and GetOrCreate ensures a config exists first.
    /// </summary>
    private void RenameProjektrapport(object parameter)
    {
        if (_plan == null || parameter is not SheetViewModel s || !string.Equals(s.SheetTypeId, "projektrapport", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        var cfg = GetOrCreateProjektrapportConfig(s.Sheet.Id);
        var next = _dialogService.PromptForText("Redigera rapportnamn", "Namn:", cfg.Name);
        if (next == null)
        {
            return;
        }

        next = next.Trim();
        if (string.IsNullOrEmpty(next))
        {
            _dialogService.ShowError("Namnet får inte vara tomt.", "Byt namn");
            return;
        }

        // rebuildTree is true here so the whole tree is rebuilt and saved at once after a dialog
        // rename.
        SyncProjektrapportSheetLabel(s.Sheet.Id, next, rebuildTree: true);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Syncs both <see cref="ProjektrapportConfig.Name"/> and <see cref="SheetInstance.Label"/>,
    /// so the tab title and panel header stay in sync.
    /// </summary>
    internal void SyncProjektrapportSheetLabel(string sheetId, string name, bool rebuildTree = false)
    {
        // Without a plan nothing is changed, not even a detached config.
        if (_plan == null)
        {
            return;
        }

        // The config is created if missing; when no sheet has this id, only the config Name is
        // updated.
        var cfg = GetOrCreateProjektrapportConfig(sheetId);
        cfg.Name = name;

        var sheet = _plan.Sheets.FirstOrDefault(x => string.Equals(x.Id, sheetId, StringComparison.Ordinal));
        if (sheet != null)
        {
            sheet.Label = name;
        }

        SetModelDirty(true);
        // With rebuildTree true the tree is rebuilt and saved at once; with false only the
        // matching node's header is patched and the save is debounced, so repeated calls coalesce
        // into fewer saves.
        if (rebuildTree)
        {
            BuildTree();
            ReselectSheetById(sheetId);
            TryAutoSave();
        }
        else
        {
            UpdateSheetTreeNodeHeader(sheetId, name);
            ScheduleDebouncedAutoSave();
        }

        RefreshTitleAndPaneHeaderChrome();
        OnPropertyChanged(nameof(ProjektrapportToolsPanelTitle));
    }

    /// <summary>
    /// Unlike the vagn predicates, the report and note predicates do not check
    /// ScenariosLockStructure or a minimum count, so the last projektrapport can be removed.
    /// </summary>
    private bool CanRemoveProjektrapport(object parameter)
    {
        return _plan != null
               && parameter is SheetViewModel s
               && string.Equals(s.SheetTypeId, "projektrapport", StringComparison.OrdinalIgnoreCase)
               && !IsReadOnly;
    }

    private bool CanRenameProjektrapport(object parameter)
    {
        return _plan != null
               && parameter is SheetViewModel s
               && string.Equals(s.SheetTypeId, "projektrapport", StringComparison.OrdinalIgnoreCase)
               && !IsReadOnly;
    }

    /// <summary>
    /// Returns the stored config for a sheet id, inserting an empty one on first use so later calls
    /// get the same instance; with no plan it returns a fresh config that is not stored anywhere.
    /// </summary>
    internal ProjektrapportConfig GetOrCreateProjektrapportConfig(string sheetId)
    {
        if (_plan == null)
        {
            return new ProjektrapportConfig();
        }

        if (!_plan.ProjektrapportConfigBySheet.TryGetValue(sheetId, out var cfg))
        {
            cfg = new ProjektrapportConfig();
            _plan.ProjektrapportConfigBySheet[sheetId] = cfg;
        }

        return cfg;
    }

    /// <summary>
    /// Reloads rows in every pane showing a projektrapport, or only in panes showing the given
    /// sheet when an id is passed.
    /// </summary>
    internal void RefreshProjektrapportPaneIfShown(string? sheetId = null)
    {
        foreach (var p in _panes)
        {
            // The null-conditional check also skips panes with no selected sheet, so SelectedSheet
            // is non-null below.
            if (p.SelectedSheet?.SheetTypeId != "projektrapport")
            {
                continue;
            }

            if (sheetId != null && !string.Equals(p.SelectedSheet.Sheet.Id, sheetId, StringComparison.Ordinal))
            {
                continue;
            }

            LoadProjektrapportRows(p);
        }
    }

    /// <summary>
    /// Marks the plan dirty, saves and refreshes the selected sheet's panes; if nothing is
    /// selected, null is passed and every projektrapport pane is reloaded.
    /// </summary>
    internal void NotifyProjektrapportConfigChanged()
    {
        SetModelDirty(true);
        TryAutoSave();
        RefreshProjektrapportPaneIfShown(SelectedSheet?.Sheet.Id);
        RefreshTitleAndPaneHeaderChrome();
        OnPropertyChanged(nameof(ProjektrapportToolsPanelTitle));
    }

    /// <summary>
    /// Keeps at most one projektrapport panel, tied to the selected sheet: reused when the sheet id
    /// is unchanged, otherwise the old one is disposed before a new one is built from the sheet's
    /// config.
    /// </summary>
    private void UpdateActiveProjektrapportPanel()
    {
        var selectedSheet = SelectedSheet;
        if (selectedSheet?.SheetTypeId == "projektrapport" && _plan != null)
        {
            var sheetId = selectedSheet.Sheet.Id;
            // Same sheet as the current panel, so the panel and its state are kept and no change
            // is announced.
            if (ActiveProjektrapportPanel != null && string.Equals(_activeProjektrapportPanelSheetId, sheetId, StringComparison.Ordinal))
            {
                return;
            }

            ActiveProjektrapportPanel?.Dispose();
            var cfg = GetOrCreateProjektrapportConfig(sheetId);
            ActiveProjektrapportPanel = new ProjektrapportPanelViewModel(this, selectedSheet, cfg);
            _activeProjektrapportPanelSheetId = sheetId;
        }
        else
        {
            // Already cleared, so the property notifications below are skipped.
            if (ActiveProjektrapportPanel == null && _activeProjektrapportPanelSheetId == null)
            {
                return;
            }

            ActiveProjektrapportPanel?.Dispose();
            ActiveProjektrapportPanel = null;
            _activeProjektrapportPanelSheetId = null;
        }

        OnPropertyChanged(nameof(ActiveProjektrapportPanel));
        OnPropertyChanged(nameof(IsProjektrapportPanelVisible));
        OnPropertyChanged(nameof(ProjektrapportToolsPanelTitle));
    }

    /// <summary>
    /// Adds an egen_rapport sheet after the user picks a report type; cancelling the picker or
    /// choosing EjVald creates nothing.
    /// </summary>
    private void AddEgenRapport()
    {
        if (_plan == null)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        var rapporttyp = _dialogService.ShowEgenRapportTypValjare();
        if (rapporttyp is null or EgenRapportRapporttyp.EjVald)
        {
            return;
        }

        var instanceId = NextEgenRapportInstanceId(_plan);
        var label = NextEgenRapportLabel(_plan);
        var sheet = new SheetInstance
        {
            Id = instanceId,
            SheetTypeId = "egen_rapport",
            Label = label,
            Summera = false
        };

        _plan.Sheets.Add(sheet);

        // rapporttyp.Value is safe because null was excluded by the pattern check above.
        _plan.EgenRapportConfigBySheet[instanceId] = new EgenRapportConfig
        {
            Name = label,
            Rapporttyp = rapporttyp.Value
        };

        BuildTree();
        ReselectSheetById(instanceId);
        CommandManager.InvalidateRequerySuggested();
        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Removes an egen_rapport sheet and its config after confirmation; selection moves to a
    /// neighbouring egen_rapport sheet.
    /// </summary>
    private void RemoveEgenRapport(object parameter)
    {
        if (_plan == null || parameter is not SheetViewModel s || !string.Equals(s.SheetTypeId, "egen_rapport", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        if (!_dialogService.ShowYesNo($"Ta bort egen rapporten \"{s.Label}\"?", "Ta bort egen rapport"))
        {
            return;
        }

        var removedId = s.Sheet.Id;
        var nextSelectId = NextEgenRapportSelectionAfterRemove(_plan.Sheets.Where(x => x.SheetTypeId == "egen_rapport").Select(x => x.Id).ToList(), removedId);
        _plan.Sheets.Remove(s.Sheet);
        _plan.EgenRapportConfigBySheet.Remove(removedId);
        BuildTree();
        ReselectSheetById(nextSelectId);
        CommandManager.InvalidateRequerySuggested();
        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Renames an egen_rapport through its config Name, mirroring the projektrapport rename.
    /// </summary>
    private void RenameEgenRapport(object parameter)
    {
        if (_plan == null || parameter is not SheetViewModel s || !string.Equals(s.SheetTypeId, "egen_rapport", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        var cfg = GetOrCreateEgenRapportConfig(s.Sheet.Id);
        var next = _dialogService.PromptForText("Redigera rapportnamn", "Namn:", cfg.Name);
        if (next == null)
        {
            return;
        }

        next = next.Trim();
        if (string.IsNullOrEmpty(next))
        {
            _dialogService.ShowError("Namnet får inte vara tomt.", "Byt namn");
            return;
        }

        SyncEgenRapportSheetLabel(s.Sheet.Id, next, rebuildTree: true);
        CommandManager.InvalidateRequerySuggested();
    }

    private bool CanRemoveEgenRapport(object parameter)
    {
        return _plan != null
               && parameter is SheetViewModel s
               && string.Equals(s.SheetTypeId, "egen_rapport", StringComparison.OrdinalIgnoreCase)
               && !IsReadOnly;
    }

    private bool CanRenameEgenRapport(object parameter)
    {
        return _plan != null
               && parameter is SheetViewModel s
               && string.Equals(s.SheetTypeId, "egen_rapport", StringComparison.OrdinalIgnoreCase)
               && !IsReadOnly;
    }

    /// <summary>
    /// Adds an own-notes sheet stored as a "user_tab" instance, with its own id and label
    /// numbering.
    /// </summary>
    private void AddEgnaAnteckning()
    {
        if (_plan == null)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        var instanceId = NextEgnaAnteckningInstanceId(_plan);
        var label = NextEgnaAnteckningLabel(_plan);
        var sheet = new SheetInstance
        {
            Id = instanceId,
            // Reuses the "user_tab" (own sheet) instance kind rather than a dedicated type id.
            SheetTypeId = "user_tab",
            Label = label,
            Summera = false
        };

        // seed one "bottom" region so there's something in the block-editor to start from.
        UserBlockEditor.EnsureRegion(sheet, UserBlockRegionKind.Bottom, 5, 10);

        // Added to the plan only after the region is seeded, so the first BuildTree already sees a
        // non-empty sheet.
        _plan.Sheets.Add(sheet);

        BuildTree();
        ReselectSheetById(instanceId);
        CommandManager.InvalidateRequerySuggested();
        SetModelDirty(true);
        TryAutoSave();
    }

    /// <summary>
    /// Removes a "user_tab" sheet; there is no per-sheet config dictionary for this kind, so only
    /// the sheet itself is removed.
    /// </summary>
    private void RemoveEgnaAnteckning(object parameter)
    {
        if (_plan == null || parameter is not SheetViewModel s || !string.Equals(s.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        if (!_dialogService.ShowYesNo($"Ta bort egen anteckning \"{s.Label}\"?", "Ta bort egen anteckning"))
        {
            return;
        }

        var removedId = s.Sheet.Id;
        var nextSelectId = NextEgnaAnteckningSelectionAfterRemove(_plan.Sheets.Where(x => x.SheetTypeId == "user_tab").Select(x => x.Id).ToList(), removedId);
        _plan.Sheets.Remove(s.Sheet);
        BuildTree();
        ReselectSheetById(nextSelectId);
        CommandManager.InvalidateRequerySuggested();
        SetModelDirty(true);
        TryAutoSave();
    }

    private void RenameEgnaAnteckning(object parameter)
    {
        if (_plan == null || parameter is not SheetViewModel s || !string.Equals(s.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        var next = _dialogService.PromptForText("Redigera anteckningsnamn", "Namn:", s.Label);
        if (next == null)
        {
            return;
        }

        next = next.Trim();
        if (string.IsNullOrEmpty(next))
        {
            _dialogService.ShowError("Namnet får inte vara tomt.", "Byt namn");
            return;
        }

        var keepId = s.Sheet.Id;
        s.Sheet.Label = next;
        BuildTree();
        ReselectSheetById(keepId);
        // The label is read directly from the sheet here, so the title and pane headers are
        // refreshed explicitly.
        RefreshTitleAndPaneHeaderChrome();
        CommandManager.InvalidateRequerySuggested();
        SetModelDirty(true);
        TryAutoSave();
    }

    private bool CanRemoveEgnaAnteckning(object parameter)
    {
        return _plan != null
               && parameter is SheetViewModel s
               && string.Equals(s.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase)
               && !IsReadOnly;
    }

    private bool CanRenameEgnaAnteckning(object parameter)
    {
        return _plan != null
               && parameter is SheetViewModel s
               && string.Equals(s.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase)
               && !IsReadOnly;
    }

    /// <summary>
    /// Next unused <c>user_tab_&lt;n&gt;</c> id.
    /// </summary>
    private static string NextEgnaAnteckningInstanceId(PlanState plan)
    {
        // Counts up from 1 until no sheet of any type has that id, so gaps are reused: with
        // user_tab_1 and user_tab_3 present the result is user_tab_2.
        var n = 1;
        while (plan.Sheets.Any(x => string.Equals(x.Id, $"user_tab_{n}", StringComparison.Ordinal)))
        {
            n++;
        }

        return $"user_tab_{n}";
    }

    /// <summary>
    /// Uses the highest ordinal found in "user_tab" labels plus one, so gaps are not reused: labels
    /// "Egen anteckning 2", "Egen anteckning 5" and "Notes" give "Egen anteckning 6"; the id and
    /// label numbers can therefore differ.
    /// </summary>
    private static string NextEgnaAnteckningLabel(PlanState plan)
    {
        var max = 0;
        foreach (var s in plan.Sheets.Where(x => x.SheetTypeId == "user_tab"))
        {
            if (TryParseEgnaAnteckningOrdinal(s.Label, out var n))
            {
                max = Math.Max(max, n);
            }
        }

        return $"Egen anteckning {max + 1}";
    }

    /// <summary>
    /// The prefix match ignores case and includes the space; the rest is trimmed and must be a
    /// positive integer, so "egen anteckning 3" gives 3 while "Egen anteckning 0" or "Egen
    /// anteckning x" fail.
    /// </summary>
    private static bool TryParseEgnaAnteckningOrdinal(string label, out int n)
    {
        n = 0;
        const string prefix = "Egen anteckning ";
        if (!label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return int.TryParse(label[prefix.Length..].Trim(), out n) && n > 0;
    }

    /// <summary>
    /// Picks the id to select after a removal from the ids in their current order: for [a, b, c],
    /// removing b gives c, removing c gives b, and removing the only id gives null.
    /// </summary>
    private static string? NextEgnaAnteckningSelectionAfterRemove(List<string> idsInOrder, string removedId)
    {
        var idx = idsInOrder.IndexOf(removedId);
        if (idx < 0)
        {
            // The removed id is not in the list, so the first id is used, or null for an empty
            // list.
            return idsInOrder.FirstOrDefault();
        }

        if (idsInOrder.Count <= 1)
        {
            return null;
        }

        return idx < idsInOrder.Count - 1 ? idsInOrder[idx + 1] : idsInOrder[idx - 1];
    }

    /// <summary>
    /// Same get-or-create rule as the projektrapport config, with a detached instance when there is
    /// no plan.
    /// </summary>
    internal EgenRapportConfig GetOrCreateEgenRapportConfig(string sheetId)
    {
        if (_plan == null)
        {
            return new EgenRapportConfig();
        }

        if (!_plan.EgenRapportConfigBySheet.TryGetValue(sheetId, out var cfg))
        {
            cfg = new EgenRapportConfig();
            _plan.EgenRapportConfigBySheet[sheetId] = cfg;
        }

        return cfg;
    }

    /// <summary>
    /// Keeps the egen_rapport config Name and the sheet Label equal, with the same rebuild-or-patch
    /// choice as the projektrapport version.
    /// </summary>
    internal void SyncEgenRapportSheetLabel(string sheetId, string name, bool rebuildTree = false)
    {
        if (_plan == null)
        {
            return;
        }

        var cfg = GetOrCreateEgenRapportConfig(sheetId);
        cfg.Name = name;

        var sheet = _plan.Sheets.FirstOrDefault(x => string.Equals(x.Id, sheetId, StringComparison.Ordinal));
        if (sheet != null)
        {
            sheet.Label = name;
        }

        SetModelDirty(true);
        if (rebuildTree)
        {
            BuildTree();
            ReselectSheetById(sheetId);
            TryAutoSave();
        }
        else
        {
            UpdateSheetTreeNodeHeader(sheetId, name);
            ScheduleDebouncedAutoSave();
        }

        RefreshTitleAndPaneHeaderChrome();
        OnPropertyChanged(nameof(EgenRapportToolsPanelTitle));
    }

    /// <summary>
    /// Patches a tree node's header without rebuilding the tree; no change if no node holds that
    /// sheet id.
    /// </summary>
    private void UpdateSheetTreeNodeHeader(string sheetId, string name)
    {
        var node = FindSheetTreeNodeById(sheetId);
        if (node != null)
        {
            node.Header = name;
        }
    }

    private SheetTreeNode? FindSheetTreeNodeById(string sheetId)
    {
        foreach (var root in TreeNodes)
        {
            var found = FindSheetTreeNodeByIdRecursive(root, sheetId);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first search that returns the first node whose sheet id matches exactly; nodes without
    /// a sheet are searched only through their children.
    /// </summary>
    private static SheetTreeNode? FindSheetTreeNodeByIdRecursive(SheetTreeNode node, string sheetId)
    {
        if (node.Sheet != null && string.Equals(node.Sheet.Sheet.Id, sheetId, StringComparison.Ordinal))
        {
            return node;
        }

        foreach (var child in node.Children)
        {
            var found = FindSheetTreeNodeByIdRecursive(child, sheetId);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Selects the panel row item that a grid row belongs to: its id equals the row id, the row id
    /// starts with the item id plus "__", or the row id is the header form "__er_hdr_rad_" + id +
    /// "__". For example a row "r7__sum" selects item "r7".
    /// </summary>
    internal void SyncEgenRapportPanelSelectionFromRow(RowViewModel row)
    {
        var panel = ActiveEgenRapportPanel;
        if (panel == null || row == null)
        {
            return;
        }

        // The first item in Rader order that matches wins.
        var match = panel.Rader.FirstOrDefault(r =>
            string.Equals(r.Id, row.RowId, StringComparison.Ordinal)
            || row.RowId.StartsWith(r.Id + "__", StringComparison.Ordinal)
            || string.Equals(row.RowId, "__er_hdr_rad_" + r.Id + "__", StringComparison.Ordinal));

        if (match == null)
        {
            return;
        }

        panel.SelectedRad = match;

        // Only heading items are expanded when selected.
        if (match.Kind == EgenRapportRadKind.Rubrik)
        {
            match.IsExpanded = true;
        }
    }

    /// <summary>
    /// Raised with a concrete grid row id for the view to focus.
    /// </summary>
    public event Action<string>? EgenRapportRowFocusRequested;

    /// <summary>
    /// When the active pane shows an egen_rapport, the id is resolved to the first pane row that
    /// equals it or starts with it plus "__", for example "r7" resolves to "r7__sum"; otherwise the
    /// id is passed on unchanged.
    /// </summary>
    internal void RequestEgenRapportRowFocus(string rowId)
    {
        if (string.IsNullOrEmpty(rowId))
        {
            return;
        }

        if (ActivePane?.SelectedSheet?.Sheet.SheetTypeId == "egen_rapport")
        {
            var resolved = ActivePane.Rows.FirstOrDefault(r =>
                string.Equals(r.RowId, rowId, StringComparison.Ordinal)
                || r.RowId.StartsWith(rowId + "__", StringComparison.Ordinal));
            if (resolved != null)
            {
                EgenRapportRowFocusRequested?.Invoke(resolved.RowId);
                return;
            }
        }

        EgenRapportRowFocusRequested?.Invoke(rowId);
    }

    /// <summary>
    /// Maps a grid row to its projektrapport section through ResolveProjektrapportSektionIdForRow,
    /// selects that section and always expands it; rows with no section or an unknown id change
    /// nothing.
    /// </summary>
    internal void SyncProjektrapportPanelSelectionFromRow(RowViewModel row)
    {
        var panel = ActiveProjektrapportPanel;
        if (panel == null || row == null)
        {
            return;
        }

        var sektionId = ResolveProjektrapportSektionIdForRow(row);
        if (sektionId == null)
        {
            return;
        }

        var match = panel.Sektioner.FirstOrDefault(s => string.Equals(s.Id, sektionId, StringComparison.Ordinal));

        if (match == null)
        {
            return;
        }

        panel.SelectedSektion = match;
        match.IsExpanded = true;
    }

    public event Action<string>? ProjektrapportRowFocusRequested;

    /// <summary>
    /// Unlike the egen_rapport version, the id is passed to handlers as given, with no lookup
    /// against pane rows.
    /// </summary>
    internal void RequestProjektrapportRowFocus(string rowId)
    {
        if (string.IsNullOrEmpty(rowId))
        {
            return;
        }

        ProjektrapportRowFocusRequested?.Invoke(rowId);
    }
}
