/*
 * Tool panels and helpers for report and vagn sheets on the plan view model. It reads
 * projektrapport row ids to find a row's section, and refreshes open egen_rapport panes after
 * config, formatting or label edits. It raises events around each row reload. It creates or clears
 * the active side panel for egen rapport sheets, Dupont sheets and SingleValue or Combo charts,
 * tracked by sheet or chart id, and raises property changes only when the panel changes. Further
 * helpers choose ids and labels for new sheet instances, pick the sheet to select after one is
 * removed, and order, extend and select navigator tree nodes. The last helpers reload rows and the
 * vagn template list for the active pane.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the section id for a row. A section row or rad row yields its own id. A vagn row or
    /// row header walks upward through the active pane to the nearest rad or section row. Any other
    /// row, or no match, gives null.
    /// </summary>
    private string? ResolveProjektrapportSektionIdForRow(RowViewModel row)
    {
        // A section row such as "__pr_sektion_abc__" answers directly with "abc".
        if (TryParseProjektrapportSektionRowId(row.RowId, out var sid))
        {
            return sid;
        }

        // A rad row carries its section id inside its own id, so no search is needed.
        if (TryParseProjektrapportRadRowId(row.RowId, out sid, out _))
        {
            return sid;
        }

        // Only vagn rows and row headers inherit a section from the rows above them.
        if (!row.IsProjektrapportVagnRow && !row.IsProjektrapportRowHeader)
            return null;

        var pane = ActivePane;
        if (pane == null)
            return null;
        // A row not found in the pane gives -1, so the loop below starts at -2 and never runs, and
        // the method returns null.
        var idx = pane.Rows.IndexOf(row);
        // Scans backwards, so the closest rad or section row above wins. The two prefixes differ,
        // so a single id never matches both parsers.
        for (var i = idx - 1; i >= 0; i--)
        {
            var id = pane.Rows[i].RowId;
            if (TryParseProjektrapportRadRowId(id, out sid, out _))
            {
                return sid;
            }

            if (TryParseProjektrapportSektionRowId(id, out sid))
            {
                return sid;
            }
        }

        return null;
    }

    /// <summary>
    /// Expects "__pr_sektion_{id}__" and returns the text between prefix and suffix. An empty id
    /// between them yields false, and sektionId stays empty on every failure.
    /// </summary>
    private static bool TryParseProjektrapportSektionRowId(string rowId, out string sektionId)
    {
        sektionId = "";
        if (!rowId.StartsWith("__pr_sektion_", StringComparison.Ordinal)
            || !rowId.EndsWith("__", StringComparison.Ordinal))
        {
            return false;
        }

        sektionId = rowId["__pr_sektion_".Length..^"__".Length];
        return sektionId.Length > 0;
    }

    /// <summary>
    /// Expects "__pr_rad_{32-char section id}_{vagn row id}__". For example, an inner part of 32
    /// characters, then "_", then "v1" gives sektionId as the first 32 characters and vagnRowId
    /// "v1".
    /// </summary>
    private static bool TryParseProjektrapportRadRowId(string rowId, out string sektionId, out string vagnRowId)
    {
        sektionId = "";
        vagnRowId = "";
        if (!rowId.StartsWith("__pr_rad_", StringComparison.Ordinal)
            || !rowId.EndsWith("__", StringComparison.Ordinal))
        {
            return false;
        }

        var inner = rowId["__pr_rad_".Length..^"__".Length];
        // The inner part needs at least 34 characters: 32 for the section id, the '_' separator at
        // index 32, and one or more characters of vagn row id.
        if (inner.Length < 32 + 1 + 1 || inner[32] != '_')
            return false;
        sektionId = inner[..32];
        vagnRowId = inner[33..];
        return sektionId.Length == 32 && vagnRowId.Length > 0;
    }

    /// <summary>
    /// Reloads rows in every pane showing an egen_rapport sheet. A null sheetId reloads all of
    /// them, otherwise only panes showing that exact sheet id.
    /// </summary>
    internal void RefreshEgenRapportPaneIfShown(string? sheetId = null)
    {
        foreach (var pane in _panes)
        {
            if (pane.SelectedSheet?.SheetTypeId != "egen_rapport")
                continue;
            if (sheetId != null && !string.Equals(pane.SelectedSheet!.Sheet.Id, sheetId, StringComparison.Ordinal))
                continue;
            LoadEgenRapportRows(pane);
        }
    }

    /// <summary>Kallas innan panelens rader tas bort och byggs om (undviker korsreferens UI mot borttagen rad).</summary>
    public event Action? EgenRapportRowsAboutToReload;

    /// <summary>Kallas sedan panelens uppdaterade rader är på plats (återställer markerad cell m.m.).</summary>
    public event Action? EgenRapportRowsReloaded;

    /// <summary>Formelfält: rad/kolumn-fetstil och kursiv — uppdateras även vid ändring i rapportkonfigurationen (raskonfiguration / blad).</summary>
    public event Action? FormulaBarUiSyncRequested;

    /// <summary>
    /// Order matters here. The model is marked dirty and saved, then AboutToReload fires before
    /// rows are replaced, and Reloaded fires once new rows exist. With no selected sheet the id is
    /// null, and every egen_rapport pane reloads.
    /// </summary>
    internal void NotifyEgenRapportConfigChanged()
    {
        SetModelDirty(true);
        TryAutoSave();
        EgenRapportRowsAboutToReload?.Invoke();
        RefreshEgenRapportPaneIfShown(SelectedSheet?.Sheet.Id);
        EgenRapportRowsReloaded?.Invoke();
        RefreshTitleAndPaneHeaderChrome();
        OnPropertyChanged(nameof(EgenRapportToolsPanelTitle));
    }

    /// <summary>
    /// Copies font flags from the config rad onto the matching row view model in each egen_rapport
    /// pane, with no full reload. A pane is skipped when its sheet's config has no rad with this id
    /// or the pane has no such row.
    /// </summary>
    internal void NotifyEgenRapportRowFormattingChanged(string radId)
    {
        SetModelDirty(true);
        TryAutoSave();
        foreach (var pane in _panes)
        {
            if (pane.SelectedSheet?.SheetTypeId != "egen_rapport")
                continue;
            // Each pane looks in the config of the sheet it shows, so panes with different
            // egen_rapport sheets update independently.
            var r = GetOrCreateEgenRapportConfig(pane.SelectedSheet!.Sheet.Id).Rader.FirstOrDefault(
                x => string.Equals(x.Id, radId, StringComparison.Ordinal));
            if (r == null)
                continue;
            var otherRow = pane.Rows.FirstOrDefault(orr => string.Equals(orr.RowId, radId, StringComparison.Ordinal));
            if (otherRow == null)
                continue;
            otherRow.EgenRapportFontBold = r.FontBold;
            otherRow.EgenRapportFontItalic = r.FontItalic;
            otherRow.EgenRapportFontLarge = r.FontLarge;
            // Input rows also redraw their value, using the percent setting read from the config
            // rad.
            if (otherRow.IsEgenRapportInputRow)
                otherRow.SetEgenRapportIndataDisplayLive(IsEgenRapportPercentDisplay(r));
        }

        RefreshTitleAndPaneHeaderChrome();
        OnPropertyChanged(nameof(EgenRapportToolsPanelTitle));
    }

    /// <summary>Efter textändring i egen rapport: uppdatera celler i öppen rapport direkt (t.ex. rad-/kolumnrubrik som refereras i formler).</summary>
    internal void NotifyEgenRapportRowLabelChanged(string radId, string resolvedLabel)
    {
        // The save waits for the debounce timer rather than calling TryAutoSave at once, so a
        // burst of label changes ends in a single save.
        SetModelDirty(true);
        foreach (var pane in _panes)
        {
            if (pane.SelectedSheet?.SheetTypeId != "egen_rapport")
                continue;
            var vm = pane.Rows.FirstOrDefault(r => string.Equals(r.RowId, radId, StringComparison.Ordinal));
            vm?.SetEgenRapportLabelLive(resolvedLabel);
        }

        RefreshTitleAndPaneHeaderChrome();
        OnPropertyChanged(nameof(EgenRapportToolsPanelTitle));
        ScheduleDebouncedAutoSave();
        FormulaBarUiSyncRequested?.Invoke();
    }

    /// <summary>
    /// Redraws the formula bar only when its context row is an egen rapport input row and a context
    /// year is set; otherwise it does nothing.
    /// </summary>
    internal void RefreshFormulaBarAfterEgenRapportLabelChange()
    {
        var row = _formulaContextRow;
        if (row is not { IsEgenRapportInputRow: true })
            return;
        if (_formulaContextYear is not { } year)
            return;
        RefreshFormulaBarFromCell(year);
    }

    /// <summary>
    /// Restarts the debounce timer on each call. The Tick fires only once Interval passes with no
    /// further call, and the handler stops the timer before saving, so each burst saves once.
    /// </summary>
    private void ScheduleDebouncedAutoSave()
    {
        // The timer is created once, at ApplicationIdle priority, and reused, so the Tick handler
        // is attached only once.
        if (_debouncedAutoSaveTimer == null)
        {
            _debouncedAutoSaveTimer = new DispatcherTimer(DispatcherPriority.ApplicationIdle)
            {
                Interval = DebouncedAutoSaveInterval
            };
            _debouncedAutoSaveTimer.Tick += (_, _) =>
            {
                _debouncedAutoSaveTimer.Stop();
                TryAutoSave();
            };
        }

        _debouncedAutoSaveTimer.Stop();
        _debouncedAutoSaveTimer.Start();
    }

    /// <summary>
    /// Keeps one EgenRapportPanelViewModel per selected egen_rapport sheet. Reselecting the same
    /// sheet id keeps the current instance, while a different id builds a new one from that sheet's
    /// config.
    /// </summary>
    private void UpdateActiveEgenRapportPanel()
    {
        var selected = SelectedSheet;
        // Without a loaded plan this takes the else branch, so no egen rapport panel exists.
        if (selected?.SheetTypeId == "egen_rapport" && _plan != null)
        {
            var sheetId = selected.Sheet.Id;
            if (ActiveEgenRapportPanel != null
                && string.Equals(_activeEgenRapportPanelSheetId, sheetId, StringComparison.Ordinal))
            {
                return;
            }

            var config = GetOrCreateEgenRapportConfig(sheetId);
            ActiveEgenRapportPanel = new EgenRapportPanelViewModel(this, selected, config);
            _activeEgenRapportPanelSheetId = sheetId;
        }
        else
        {
            // Nothing changed, so no property notifications are raised.
            if (ActiveEgenRapportPanel == null && _activeEgenRapportPanelSheetId == null)
            {
                return;
            }

            ActiveEgenRapportPanel = null;
            _activeEgenRapportPanelSheetId = null;
        }

        OnPropertyChanged(nameof(ActiveEgenRapportPanel));
        OnPropertyChanged(nameof(IsEgenRapportPanelVisible));
        OnPropertyChanged(nameof(EgenRapportToolsPanelTitle));
    }

    /// <summary>
    /// Picks the lowest free n, so gaps are reused. For example, with egen_rapport_1 and
    /// egen_rapport_3 present the result is egen_rapport_2.
    /// </summary>
    private static string NextEgenRapportInstanceId(PlanState plan)
    {
        var n = 1;
        while (plan.Sheets.Any(s =>
                   string.Equals(s.Id, $"egen_rapport_{n}", StringComparison.Ordinal)))
            n++;
        return $"egen_rapport_{n}";
    }

    /// <summary>
    /// Looks at both the sheet labels and the config names, and returns one above the highest
    /// ordinal found. Unlike the id, gaps are not reused. For example, "Egen rapport 2" and a
    /// config name "Egen rapport 5" give "Egen rapport 6", and with none found the result is "Egen
    /// rapport 1".
    /// </summary>
    private static string NextEgenRapportLabel(PlanState plan)
    {
        var maxOrdinal = 0;
        foreach (var s in plan.Sheets.Where(x => x.SheetTypeId == "egen_rapport"))
        {
            if (TryParseEgenRapportOrdinal(s.Label, out var fromLabel))
                maxOrdinal = Math.Max(maxOrdinal, fromLabel);
            if (plan.EgenRapportConfigBySheet.TryGetValue(s.Id, out var cfg)
                && TryParseEgenRapportOrdinal(cfg.Name, out var fromName))
                maxOrdinal = Math.Max(maxOrdinal, fromName);
        }

        return $"Egen rapport {maxOrdinal + 1}";
    }

    /// <summary>
    /// The prefix match ignores case and the tail is trimmed. Only a positive integer counts, so
    /// "egen rapport 3 " gives 3, while "Egen rapport x" and "Egen rapport 0" give false.
    /// </summary>
    private static bool TryParseEgenRapportOrdinal(string label, out int n)
    {
        n = 0;
        if (!label.StartsWith("Egen rapport ", StringComparison.OrdinalIgnoreCase))
            return false;
        var tail = label[("Egen rapport ".Length)..].Trim();
        return int.TryParse(tail, out n) && n > 0;
    }

    /// <summary>
    /// Prefers the next id, else the previous one. An id not in the list yields the first id, or
    /// null for an empty list. For example, removing c from [a, b, c] gives b, removing a gives b,
    /// and removing from [a] gives null.
    /// </summary>
    private static string? NextEgenRapportSelectionAfterRemove(List<string> idsInOrder, string removedId)
    {
        var idx = idsInOrder.IndexOf(removedId);
        if (idx < 0)
            return idsInOrder.FirstOrDefault();
        if (idsInOrder.Count <= 1)
            return null;
        return idx < idsInOrder.Count - 1 ? idsInOrder[idx + 1] : idsInOrder[idx - 1];
    }

    /// <summary>
    /// The Dupont panel is not keyed by sheet id. One instance lives while any dupont_modellen
    /// sheet is selected and is disposed when the selection leaves that type.
    /// </summary>
    private void UpdateActiveDupontPanel()
    {
        if (SelectedSheet?.SheetTypeId == "dupont_modellen" && _plan != null)
        {
            if (ActiveDupontPanel != null)
            {
                return;
            }

            ActiveDupontPanel = new DupontPanelViewModel(this);
        }
        else
        {
            if (ActiveDupontPanel == null)
            {
                return;
            }

            ActiveDupontPanel.Dispose();
            ActiveDupontPanel = null;
        }

        OnPropertyChanged(nameof(ActiveDupontPanel));
        OnPropertyChanged(nameof(IsDupontPanelVisible));
        OnPropertyChanged(nameof(DupontToolsPanelTitle));
    }

    /// <summary>
    /// Keeps one panel per selected SingleValue chart and rebuilds it only when the chart id
    /// changes. Any other selection clears it.
    /// </summary>
    private void UpdateActiveSnabbdiagramPanel()
    {
        var chart = SelectedChart;
        if (chart != null && chart.Kind == ChartKind.SingleValue && _plan != null)
        {
            // Same chart still selected, so the existing panel and its state are kept.
            if (ActiveSnabbdiagramPanel != null
                && string.Equals(_activeSnabbdiagramChartId, chart.Id, StringComparison.Ordinal))
                return;
            ActiveSnabbdiagramPanel = new SnabbdiagramPanelViewModel(this, chart);
            _activeSnabbdiagramChartId = chart.Id;
        }
        else
        {
            if (ActiveSnabbdiagramPanel == null && _activeSnabbdiagramChartId == null)
                return;
            ActiveSnabbdiagramPanel = null;
            _activeSnabbdiagramChartId = null;
        }

        OnPropertyChanged(nameof(ActiveSnabbdiagramPanel));
        OnPropertyChanged(nameof(IsSnabbdiagramPanelVisible));
        OnPropertyChanged(nameof(SnabbdiagramToolsPanelTitle));
    }

    /// <summary>Titel/sidebar efter att diagrammets namn ändrats (samma instans som verktygspanelen).</summary>
    internal void NotifySnabbdiagramPanelTitleChanged()
    {
        OnPropertyChanged(nameof(SnabbdiagramToolsPanelTitle));
    }

    /// <summary>
    /// Mirrors the snabbdiagram logic for Combo charts, keyed by the selected chart id.
    /// </summary>
    private void UpdateActiveKombodiagramPanel()
    {
        var chart = SelectedChart;
        if (chart is { Kind: ChartKind.Combo } && _plan != null)
        {
            if (ActiveKombodiagramPanel != null
                && string.Equals(_activeKombodiagramChartId, chart.Id, StringComparison.Ordinal))
                return;
            ActiveKombodiagramPanel = new KombodiagramPanelViewModel(this, chart);
            _activeKombodiagramChartId = chart.Id;
        }
        else
        {
            if (ActiveKombodiagramPanel == null && _activeKombodiagramChartId == null)
                return;
            ActiveKombodiagramPanel = null;
            _activeKombodiagramChartId = null;
        }

        OnPropertyChanged(nameof(ActiveKombodiagramPanel));
        OnPropertyChanged(nameof(IsKombodiagramPanelVisible));
        OnPropertyChanged(nameof(KombodiagramToolsPanelTitle));
    }

    internal void NotifyKombodiagramPanelTitleChanged()
    {
        OnPropertyChanged(nameof(KombodiagramToolsPanelTitle));
    }

    /// <summary>
    /// Ignores years outside Settings.Years and unchanged values before it asks EnsureCanEditPlan,
    /// so a no-op never triggers the edit check. After a change it refreshes the title chrome and
    /// saves.
    /// </summary>
    public void SetDupontSelectedYear(int year)
    {
        if (_plan == null)
        {
            return;
        }

        if (!_plan.Settings.Years.Contains(year))
        {
            return;
        }

        if (_plan.Settings.DupontSelectedYear == year)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        _plan.Settings.DupontSelectedYear = year;
        RefreshTitleAndPaneHeaderChrome();
        OnPropertyChanged(nameof(DupontToolsPanelTitle));
        TryAutoSave();
    }

    /// <summary>
    /// Same guard order as the year setter. This flag does not touch the title, so it only saves.
    /// </summary>
    public void SetDupontUseMarknadsvarde(bool useMarknadsvarde)
    {
        if (_plan == null)
        {
            return;
        }

        if (_plan.Settings.DupontUseMarknadsvarde == useMarknadsvarde)
        {
            return;
        }

        if (!EnsureCanEditPlan())
        {
            return;
        }

        _plan.Settings.DupontUseMarknadsvarde = useMarknadsvarde;
        TryAutoSave();
    }

    /// <summary>
    /// Returns one above the highest numeric suffix among projektrapport sheets whose id starts
    /// with "projektrapport_". Both checks ignore case, and suffixes that do not parse are skipped.
    /// For example, projektrapport_2 and projektrapport_7 give projektrapport_8, and gaps are not
    /// reused.
    /// </summary>
    private static string NextProjektrapportInstanceId(PlanState plan)
    {
        var max = 0;
        foreach (var s in plan.Sheets)
        {
            if (!string.Equals(s.SheetTypeId, "projektrapport", StringComparison.OrdinalIgnoreCase)
                || !s.Id.StartsWith("projektrapport_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (int.TryParse(s.Id["projektrapport_".Length..], out var n) && n > max)
            {
                max = n;
            }
        }

        return $"projektrapport_{max + 1}";
    }

    /// <summary>
    /// Returns the smallest positive ordinal not used by any label or config name. For example,
    /// used ordinals {1, 3} give "Projektrapport 2".
    /// </summary>
    private static string NextProjektrapportLabel(PlanState plan)
    {
        var used = new HashSet<int>();
        foreach (var s in plan.Sheets.Where(x => x.SheetTypeId == "projektrapport"))
        {
            if (TryParseProjektrapportOrdinal(s.Label, out var fromLabel))
                used.Add(fromLabel);
            if (plan.ProjektrapportConfigBySheet.TryGetValue(s.Id, out var cfg)
                && TryParseProjektrapportOrdinal(cfg.Name, out var fromName))
                used.Add(fromName);
        }

        var n = 1;
        while (used.Contains(n))
            n++;
        return $"Projektrapport {n}";
    }

    /// <summary>
    /// Same parsing rule as the egen rapport ordinal: case-insensitive prefix, trimmed tail,
    /// positive integer only.
    /// </summary>
    private static bool TryParseProjektrapportOrdinal(string label, out int n)
    {
        n = 0;
        const string prefix = "Projektrapport ";
        if (!label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;
        var tail = label[prefix.Length..].Trim();
        return int.TryParse(tail, out n) && n > 0;
    }

    /// <summary>
    /// Prefers the previous id, and falls back to the second id when the first is removed. For
    /// example, removing b from [a, b, c] gives a, and removing a gives b.
    /// </summary>
    private static string? NextProjektrapportSelectionAfterRemove(List<string> idsInOrder, string removedId)
    {
        var idx = idsInOrder.IndexOf(removedId);
        if (idx < 0)
            return idsInOrder.FirstOrDefault();
        if (idx > 0)
            return idsInOrder[idx - 1];
        if (idsInOrder.Count <= 1)
            return null;
        return idsInOrder[1];
    }

    /// <summary>
    /// Clears selection on every child node first, so only one node ends up selected. An empty id,
    /// or an id not found among the clusters' direct children, falls back to SelectFirstSheet.
    /// </summary>
    private void ReselectSheetById(string sheetId)
    {
        foreach (var o in TreeNodes)
            foreach (var ch in o.Children)
                ch.IsSelected = false;

        if (string.IsNullOrEmpty(sheetId))
        {
            SelectFirstSheet();
            return;
        }

        foreach (var cluster in TreeNodes)
        {
            foreach (var node in cluster.Children)
            {
                if (node.Sheet?.Sheet.Id == sheetId)
                {
                    // The parent cluster is expanded so the selected node is visible in the tree.
                    cluster.IsExpanded = true;
                    node.IsExpanded = true;
                    node.IsSelected = true;
                    SelectedSheet = node.Sheet;
                    return;
                }
            }
        }

        SelectFirstSheet();
    }

    /// <summary>Nästa val efter borttagning: föregående i domänordning, annars nästa (av resterande vagn-blad).</summary>
    private static string? NextVagnSelectionAfterRemove(List<string> vagnIdsInPlanOrder, string removedId)
    {
        // For example, removing v1 from [v1, v2, v3] gives v2, and removing v3 gives v2.
        var idx = vagnIdsInPlanOrder.IndexOf(removedId);
        if (idx < 0)
            return vagnIdsInPlanOrder.FirstOrDefault();
        if (idx > 0)
            return vagnIdsInPlanOrder[idx - 1];
        if (vagnIdsInPlanOrder.Count <= 1)
            return null;
        return vagnIdsInPlanOrder[1];
    }

    /// <summary>
    /// A new vagn goes at the position of the summa_vagnar sheet, which puts it just before that
    /// sheet. Without one it goes after the last vagn, and with no vagn at all it goes at the end.
    /// </summary>
    private static int FindVagnInsertIndex(PlanState plan)
    {
        var after = plan.Sheets.FindIndex(s => s.SheetTypeId == "summa_vagnar");
        if (after >= 0)
            return after;
        var lastVagn = -1;
        for (var i = 0; i < plan.Sheets.Count; i++)
        {
            if (plan.Sheets[i].SheetTypeId == "vagn")
                lastVagn = i;
        }

        return lastVagn >= 0 ? lastVagn + 1 : plan.Sheets.Count;
    }

    /// <summary>
    /// Returns one above the highest numeric suffix among vagn sheets. For example, vagn_3 and
    /// vagn_10 give vagn_11.
    /// </summary>
    private static string NextVagnInstanceId(PlanState plan)
    {
        var max = 0;
        foreach (var s in plan.Sheets)
        {
            if (!string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
                || !s.Id.StartsWith("vagn_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // AsSpan(5) skips the five characters of "vagn_". NumberStyles.None accepts digits
            // only, so signs or spaces make the id be ignored.
            if (int.TryParse(s.Id.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out var n))
                max = Math.Max(max, n);
        }

        return $"vagn_{max + 1}";
    }

    /// <summary>
    /// Type match ignores case. Visibility depends on ShowDevTools, so the result can change when
    /// that setting changes.
    /// </summary>
    private SheetInstance? FindFirstVisibleSheetByTypeId(string typeId)
    {
        if (_plan == null)
            return null;
        return _plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.SheetTypeId, typeId, StringComparison.OrdinalIgnoreCase)
            && SheetNavigatorVisibility.IsVisibleInNavigator(s, ShowDevTools));
    }

    /// <summary>
    /// Like the general lookup for type "ao", but rows for which IsSummaAoTreeRow is true are
    /// skipped.
    /// </summary>
    private SheetInstance? FindFirstVisibleAoSheetInstanceForShortcut()
    {
        if (_plan == null)
            return null;
        return _plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
            && !SheetNavigatorVisibility.IsSummaAoTreeRow(s)
            && SheetNavigatorVisibility.IsVisibleInNavigator(s, ShowDevTools));
    }

    private string? FirstVisibleAoSheetIdForShortcut()
    {
        return FindFirstVisibleAoSheetInstanceForShortcut()?.Id;
    }

    /// <summary>
    /// Maps report sheet type ids, ignoring case, to their shortcut hint text. Any other type gives
    /// null.
    /// </summary>
    private static string? ShortcutHintForReportSheetTypeId(string sheetTypeId)
    {
        if (string.Equals(sheetTypeId, "overblick", StringComparison.OrdinalIgnoreCase))
            return "Alt+O";
        if (string.Equals(sheetTypeId, "overblick_valda_vagnar", StringComparison.OrdinalIgnoreCase))
            return "Alt+V";
        if (string.Equals(sheetTypeId, "resultatrakning", StringComparison.OrdinalIgnoreCase))
            return "Alt+R";
        if (string.Equals(sheetTypeId, "balansrakning", StringComparison.OrdinalIgnoreCase))
            return "Alt+B";
        if (string.Equals(sheetTypeId, "kassaflodesanalys", StringComparison.OrdinalIgnoreCase))
            return "Alt+K";
        if (string.Equals(sheetTypeId, "nyckeltal", StringComparison.OrdinalIgnoreCase))
            return "Alt+N";
        return null;
    }

    /// <summary>
    /// Marks the first resultatrakning node with ShowSkatteberakningToggle even when
    /// skatteberakning is inactive. A skatteberakning node is added only when the setting is active
    /// and that sheet has a view model.
    /// </summary>
    private void InsertSkatteberakningNavAfterResultatrakning(
        SheetTreeNode reportGroup,
        Dictionary<string, SheetViewModel> sheetVMs)
    {
        if (_plan == null)
            return;
        var idxRr = -1;
        for (var i = 0; i < reportGroup.Children.Count; i++)
        {
            if (!string.Equals(
                    reportGroup.Children[i].Sheet?.SheetTypeId,
                    "resultatrakning",
                    StringComparison.OrdinalIgnoreCase))
                continue;
            idxRr = i;
            reportGroup.Children[i].ShowSkatteberakningToggle = true;
            break;
        }

        // Nothing more is done without a resultatrakning node, or when the setting is off.
        if (idxRr < 0 || !_plan.Settings.SkatteberakningActive)
            return;
        var skat = _plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.SheetTypeId, "skatteberakning", StringComparison.OrdinalIgnoreCase));
        if (skat == null || !sheetVMs.TryGetValue(skat.Id, out var vm))
            return;
        var skatNode = new SheetTreeNode(
            vm.Label,
            vm,
            null,
            ResolveNavRowBackgroundBrush(vm),
            false,
            null,
            navIndentLevel: 1);
        // Inserted directly after the resultatrakning node at indent level 1, so it appears nested
        // under it.
        reportGroup.Children.Insert(idxRr + 1, skatNode);
    }

    /// <summary>
    /// Builds a fresh SheetViewModel for the first visible resultatrakning sheet. Nothing happens
    /// if no such sheet exists or its type is missing from the model.
    /// </summary>
    private void NavigateToResultatrakningSheet()
    {
        var rr = FindFirstVisibleSheetByTypeId("resultatrakning");
        if (rr == null)
            return;
        if (!_model.SheetTypes.TryGetValue(rr.SheetTypeId, out var st))
            return;
        SelectSheet(new SheetViewModel(rr, st));
    }

    /// <summary>
    /// Orders by the type's navigator rank, then by position in the plan. Every child must have a
    /// Sheet whose id is a key in sheetIndexInPlan.
    /// </summary>
    private static void SortClusterChildren(
        ObservableCollection<SheetTreeNode> children,
        IReadOnlyList<string> typeOrder,
        Dictionary<string, int> sheetIndexInPlan)
    {
        if (children.Count <= 1)
            return;
        var items = children.ToList();
        items.Sort((a, b) =>
        {
            var na = a.Sheet!.SheetTypeId;
            var nb = b.Sheet!.SheetTypeId;
            var ra = TableStructureLayoutCatalog.SheetTypeNavRank(na, typeOrder);
            var rb = TableStructureLayoutCatalog.SheetTypeNavRank(nb, typeOrder);
            var cmp = ra.CompareTo(rb);
            if (cmp != 0)
                return cmp;
            return sheetIndexInPlan[a.Sheet!.Sheet.Id].CompareTo(sheetIndexInPlan[b.Sheet!.Sheet.Id]);
        });
        // ObservableCollection has no in-place sort, so the collection is cleared and refilled in
        // sorted order.
        children.Clear();
        foreach (var x in items)
            children.Add(x);
    }

    /// <summary>
    /// The active pane's rows are loaded first, so the template list and vacancy curve reflect the
    /// newly loaded sheet.
    /// </summary>
    private void LoadSheetRows()
    {
        LoadSheetRowsForPane(ActivePane);

        RefreshVagnTemplateList();
        RefreshVacancyCurveDisplay();
    }

    /// <summary>
    /// Rebuilds the template list in SortOrder and selects the entry matching the active sheet's
    /// VagnTemplateId. Without a match it selects the first entry, or null if the list is empty.
    /// Without a plan the list is only cleared.
    /// </summary>
    private void RefreshVagnTemplateList()
    {
        // The flag stays true for the whole rebuild and is reset in finally, even if an exception
        // is thrown.
        _suppressVagnTemplateSelection = true;
        try
        {
            VagnTemplateEntries.Clear();
            if (_plan != null)
            {
                foreach (var t in _plan.VagnTemplates.OrderBy(x => x.SortOrder))
                {
                    VagnTemplateEntries.Add(new VagnTemplateListItem(t.Id, t.Name));
                }

                var selId = ActivePane.SelectedSheet?.Sheet.VagnTemplateId;
                var match = VagnTemplateEntries.FirstOrDefault(x => x.Id == selId);
                // Writes the backing field directly, then raises the change notification by hand.
                _selectedVagnTemplateEntry = match ?? VagnTemplateEntries.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedVagnTemplateEntry));
                // Asks WPF to re-evaluate command CanExecute, since the entries and selection have
                // changed.
                CommandManager.InvalidateRequerySuggested();
            }
        }
        finally
        {
            _suppressVagnTemplateSelection = false;
        }

        NotifyAllPaneHeaderLabels();

        // Runs only with the vagn side panel shown and a vagn sheet active in the pane.
        if (ShowVagnSidePanel && ActivePane.SelectedSheet != null
            && string.Equals(ActivePane.SelectedSheet.Sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
        {
            var vagnSheet = ActivePane.SelectedSheet!.Sheet;
            ApplyVagnMallTrioRespectingPrimarEtikett(vagnSheet, vagnSheet.VagnTemplateId, _plan!);
        }

        RefreshEtikettList();
    }
}
