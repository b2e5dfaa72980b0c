/*
 * Builds the rows for three report sheets and handles jumping from a report row to its vagn sheet.
 * The three sheets are the "overblick_valda_vagnar" overview, the project report and the custom
 * report. Each Load method first clears the pane's rows and stops if there is no plan or no
 * selected sheet. It then sets the pane's presentation flags and builds a fresh NameRegistry and
 * year array. Finally it appends made-up RowDefinitions (headings, spacers, headers) alongside
 * value rows that read from the plan's results. The overview's chosen row id is stored in the plan
 * settings, and every read checks it against the current choices before using it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel
{
    /// <summary>
    /// Matches vagnSheetId exactly (ordinal) against the plan's sheets. It returns without doing
    /// anything when there is no plan, no id, no matching sheet, or the sheet's SheetTypeId is
    /// missing from _model.SheetTypes.
    /// </summary>
    public void NavigateToVagnRow(string vagnSheetId, string rowId)
    {
        if (_plan is null)
            return;
        if (string.IsNullOrEmpty(vagnSheetId))
            return;

        var vagnSheet = _plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.Id, vagnSheetId, StringComparison.Ordinal));
        if (vagnSheet == null)
            return;

        if (!_model.SheetTypes.TryGetValue(vagnSheet.SheetTypeId, out var vagnType))
            return;

        // The back target is captured before SelectSheet changes the current view, so it records
        // where the user came from. A rowId adds a label-column snapshot for that row; without
        // one, null is passed.
        PaneBackRestoreSnapshot? trigger = string.IsNullOrEmpty(rowId)
            ? null
            : new PaneBackRestoreSnapshot(rowId, PaneBackRestoreKind.LabelColumn);
        CapturePaneBackTargetFromCurrentView(trigger);

        var target = new SheetViewModel(vagnSheet, vagnType);
        SelectSheet(target);

        // The focus request is raised only after the sheet has been selected, and only when a row
        // id was given.
        if (!string.IsNullOrEmpty(rowId))
            OverblickValdaVagnarRowFocusRequested?.Invoke(rowId);
    }

    /// <summary>
    /// Stores the row shown by the overview sheets. Empty ids and unchanged values are ignored, and
    /// a null saved value compares as "". An id missing from the current choices is replaced by
    /// "fastighet_dir_avk".
    /// </summary>
    public void SetOverblickValdaVagnarSelectedRowId(string rowId)
    {
        if (_plan is null)
            return;
        if (string.IsNullOrEmpty(rowId))
            return;

        if (string.Equals(_plan.Settings.OverblickValdaVagnarSelectedRowId ?? "", rowId, StringComparison.Ordinal))
            return;

        var registry = NameRegistry.Build(_model, _plan);
        var choices = OverblickValdaVagnarViewModel.BuildAvailableRowChoices(_model, registry);
        var resolved = choices.Any(c => c.Id == rowId)
            ? rowId
            : "fastighet_dir_avk";

        // When editing is refused, the setting stays as it was, but shown panes are still rebuilt
        // so they reload from the stored value.
        if (!EnsureCanEditPlan())
        {
            RebuildOverblickValdaVagnarPanesIfShown();
            return;
        }

        // The setting is written first because the rebuild reads it back. The auto-save comes
        // last.
        _plan.Settings.OverblickValdaVagnarSelectedRowId = resolved;
        RebuildOverblickValdaVagnarPanesIfShown();
        TryAutoSave();
    }

    /// <summary>
    /// Only panes whose selected sheet type is "overblick_valda_vagnar" (case-insensitive) are
    /// reloaded and have their header label refreshed. Other panes and panes with no selection are
    /// left alone.
    /// </summary>
    internal void RebuildOverblickValdaVagnarPanesIfShown()
    {
        foreach (var pane in _panes)
        {
            var sel = pane.SelectedSheet;
            if (sel == null)
                continue;
            if (!string.Equals(sel.SheetTypeId, "overblick_valda_vagnar", StringComparison.OrdinalIgnoreCase))
                continue;
            LoadOverblickValdaVagnarRows(pane);
            pane.RaisePaneHeaderLabelChanged();
        }
    }

    /// <summary>
    /// Shows one row per vagn sheet marked Summera, and every row uses the same selected row
    /// definition. If no vagn is marked, a single empty-state row is shown instead.
    /// </summary>
    internal void LoadOverblickValdaVagnarRows(GridPaneViewModel pane)
    {
        pane.Rows.Clear();
        if (_plan is null || pane.SelectedSheet is null)
            return;

        var presSheet = pane.SelectedSheet.Sheet;
        pane.ShowPreYearColumn = false;
        pane.IsAggregatePresentation = true;
        pane.ShowAoRateCurveActionsColumn = false;
        // The view model's ShowPreYearColumn change is announced only when this pane is the active
        // one.
        if (ReferenceEquals(pane, ActivePane))
            OnPropertyChanged(nameof(ShowPreYearColumn));

        var registry = NameRegistry.Build(_model, _plan);
        var years = _plan.Settings.Years.ToArray();
        var choices = OverblickValdaVagnarViewModel.BuildAvailableRowChoices(_model, registry);
        var saved = _plan.Settings.OverblickValdaVagnarSelectedRowId ?? "";
        // The fallback order is: the saved id if it is still a choice, else "fastighet_dir_avk" if
        // offered, else the first choice, else "". For example, saved "x" with choices [a,
        // fastighet_dir_avk] gives "fastighet_dir_avk".
        var selectedRowId = choices.Any(c => c.Id == saved)
            ? saved
            : (choices.Any(c => c.Id == "fastighet_dir_avk") ? "fastighet_dir_avk" : (choices.FirstOrDefault()?.Id ?? ""));

        // If no definition is found, which includes an empty id, a bare input definition carrying
        // that id is used so rows can still be built.
        var vagnRow =
            OverblickValdaVagnarViewModel.FindVagnRowDefinition(_model, selectedRowId) ??
            new RowDefinition { Id = selectedRowId, Type = "input" };

        var parent = new OverblickValdaVagnarViewModel(this, choices, selectedRowId, vagnRow);
        // The list follows the plan's own sheet order.
        var included = GetSummeraIncludedVagnarInNavOrder();

        if (included.Count == 0)
        {
            // The empty-state row uses the presentation sheet's id and an empty vagn id, because
            // there is no vagn to read from.
            var emptyDef = new RowDefinition
            {
                Id = "__overblick_valda_vagnar_empty__",
                Type = "input",
                Label = "Inga vagnar är markerade för summering",
            };
            pane.Rows.Add(new OverblickValdaVagnarRowViewModel(
                parent,
                OverblickValdaVagnarRowKind.EmptyState,
                presSheet.Id,
                emptyDef,
                _plan,
                registry,
                years,
                "Inga vagnar är markerade för summering",
                ""));
            return;
        }

        foreach (var vagn in included)
        {
            // Each projection row passes the vagn's id as its sheet id, so the shared row
            // definition is read separately for each vagn.
            pane.Rows.Add(new OverblickValdaVagnarRowViewModel(
                parent,
                OverblickValdaVagnarRowKind.VagnProjection,
                vagn.Id,
                vagnRow,
                _plan,
                registry,
                years,
                vagn.Label,
                vagn.Id));
        }
    }

    /// <summary>
    /// Keeps sheets whose type is "vagn" (case-insensitive) and whose Summera is true, in
    /// _plan.Sheets order. Without a plan it returns an empty array.
    /// </summary>
    private IReadOnlyList<SheetInstance> GetSummeraIncludedVagnarInNavOrder()
    {
        if (_plan is null)
            return Array.Empty<SheetInstance>();

        return _plan.Sheets
            .Where(s => string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            .Where(s => s.Summera)
            .ToList();
    }

    /// <summary>
    /// For each configured section it adds a heading row. Under it, each row gets a header followed
    /// by one row per vagn in the section. An AO result block can be added at the end.
    /// </summary>
    internal void LoadProjektrapportRows(GridPaneViewModel pane)
    {
        pane.Rows.Clear();
        if (_plan is null || pane.SelectedSheet is null)
            return;

        pane.ShowPreYearColumn = false;
        pane.IsAggregatePresentation = true;
        pane.ShowAoRateCurveActionsColumn = false;
        if (ReferenceEquals(pane, ActivePane))
            OnPropertyChanged(nameof(ShowPreYearColumn));

        var presSheet = pane.SelectedSheet.Sheet;
        var cfg = GetOrCreateProjektrapportConfig(presSheet.Id);
        var registry = NameRegistry.Build(_model, _plan);
        var years = _plan.Settings.Years.ToArray();
        var presSheetId = presSheet.Id;

        foreach (var sektion in cfg.Sektioner)
        {
            // With DoljTommaRaderOchSektioner off, empty sections and rows are still shown. With
            // it on, hiding happens at several levels: sections with no vagnar, vagn rows whose
            // filtered values are entirely empty, rows left with no vagn values, and sections
            // where nothing stayed visible.
            var vagnarISektion = ProjektrapportFilter.VagnarISektion(_plan, sektion, cfg.InkluderaBaraValdaVagnar);
            if (vagnarISektion.Count == 0 && cfg.DoljTommaRaderOchSektioner)
                continue;

            var radVmar = new List<RowViewModel>();
            var anyVisible = false;

            foreach (var rad in sektion.Rader)
            {
                // Rows whose VagnRowId has no definition are skipped whatever the hide setting is.
                var vagnRowDef = OverblickValdaVagnarViewModel.FindVagnRowDefinition(_model, rad.VagnRowId);
                if (vagnRowDef is null)
                    continue;

                var perVagnValues = new List<RowViewModel>();
                foreach (var vagn in vagnarISektion)
                {
                    // Values are read per year and then narrowed by the row's KolumnLage before
                    // the emptiness test. Because of this, a row can be hidden even when it has
                    // values in columns that are filtered out.
                    var raw = ReadProjektrapportRawValues(vagn.Id, rad.VagnRowId, years);
                    var filtered = ProjektrapportFilter.FiltreraKolumner(raw, rad.KolumnLage);
                    if (ProjektrapportFilter.ArHeltTom(filtered) && cfg.DoljTommaRaderOchSektioner)
                        continue;

                    perVagnValues.Add(new ProjektrapportVagnRowViewModel(
                        vagn.Id,
                        vagn.Label,
                        vagnRowDef,
                        _plan,
                        registry,
                        years,
                        filtered));
                }

                // With hiding off, the header is still added even when no vagn row follows it.
                if (perVagnValues.Count == 0 && cfg.DoljTommaRaderOchSektioner)
                    continue;

                // The header id embeds both the section id and the row id, so the same vagn row
                // used in two sections gets two distinct ids. A blank label on the definition
                // falls back to the registry label.
                var radHeaderDef = new RowDefinition
                {
                    Id = $"__pr_rad_{sektion.Id}_{rad.VagnRowId}__",
                    Type = "input",
                    Label = string.IsNullOrWhiteSpace(vagnRowDef.Label)
                        ? registry.GetRowLabel(rad.VagnRowId)
                        : vagnRowDef.Label,
                };

                var radHeaderRow = new RowViewModel(
                    presSheetId,
                    radHeaderDef,
                    _plan,
                    registry,
                    years,
                    isPreYearVisible: false,
                    headingStyle: null,
                    aggregatePresentation: true,
                    presentationSheetTypeId: "projektrapport")
                {
                    IsProjektrapportRowHeader = true,
                    LabelIndentLevel = 1,
                };

                radVmar.Add(radHeaderRow);
                radVmar.AddRange(perVagnValues);
                anyVisible = true;
            }

            // With hiding off, a section whose rows all lacked definitions still gets its heading
            // with nothing under it.
            if (!anyVisible && cfg.DoljTommaRaderOchSektioner)
                continue;

            // Etikett ids become names, and an id with no matching etikett is kept as it stands.
            // Blank names are dropped. The rest are ordered by the SortOrder of the first etikett
            // with that name, with unmatched names last (int.MaxValue), and ties broken by current
            // culture. For example, names with SortOrder 2 and 1 come out in the order 1, 2.
            var sektionsRubrik = ProjektrapportFilter.FormateraSektionsRubrik(
                sektion.EtikettIds
                    .Select(id => _plan.Etiketter.FirstOrDefault(e => e.Id == id)?.Name ?? id)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .OrderBy(n => _plan.Etiketter.FirstOrDefault(e => e.Name == n)?.SortOrder ?? int.MaxValue)
                    .ThenBy(n => n, StringComparer.CurrentCulture)
                    .ToList());

            var rubrikDef = new RowDefinition
            {
                Id = "__pr_sektion_" + sektion.Id + "__",
                Type = "heading",
                Label = sektionsRubrik,
            };

            var rubrikRow = new RowViewModel(
                presSheetId,
                rubrikDef,
                _plan,
                registry,
                years,
                isPreYearVisible: false,
                headingStyle: null,
                aggregatePresentation: true,
                presentationSheetTypeId: "projektrapport")
            {
                LabelIndentLevel = 0,
            };

            // Rows are collected in radVmar first because whether the heading appears at all
            // depends on them. The heading is then added ahead of them.
            pane.Rows.Add(rubrikRow);

            foreach (var vm in radVmar)
                pane.Rows.Add(vm);
        }

        // The AO block appears only when the option is on and a "summa_ao" sheet exists. Its row
        // definition comes from that type's sections, or from the fixed system_formula definition
        // below if the row isn't there.
        if (cfg.InkluderaResultatForsaljningAo)
        {
            var aoSheet = _plan.Sheets.FirstOrDefault(s =>
                string.Equals(s.SheetTypeId, "summa_ao", StringComparison.OrdinalIgnoreCase));
            if (aoSheet != null)
            {
                var aoDef = ResolveTypeDef("summa_ao");
                var aoRowDef =
                    aoDef?.Sections?
                        .SelectMany(s => s.Rows)
                        .FirstOrDefault(r =>
                            string.Equals(r.Id, "resultat_forsaljning_fastigheter", StringComparison.Ordinal))
                    ?? new RowDefinition
                    {
                        Id = "resultat_forsaljning_fastigheter",
                        Type = "system_formula",
                        Label = "Resultat vid försäljning av fastigheter (AO)",
                    };

                var aoHeading = new RowDefinition
                {
                    Id = "__pr_ao_heading__",
                    Type = "heading",
                    Label = "RESULTAT VID FÖRSÄLJNING AV FASTIGHETER (AO)",
                };

                pane.Rows.Add(new RowViewModel(
                    presSheetId,
                    aoHeading,
                    _plan,
                    registry,
                    years,
                    isPreYearVisible: false,
                    headingStyle: null,
                    aggregatePresentation: true,
                    presentationSheetTypeId: "projektrapport"));

                // The heading uses the presentation sheet's id, while the value row uses
                // aoSheet.Id so its values come from the AO sheet.
                pane.Rows.Add(new RowViewModel(
                    aoSheet.Id,
                    aoRowDef,
                    _plan,
                    registry,
                    years,
                    isPreYearVisible: false,
                    headingStyle: null,
                    aggregatePresentation: true,
                    presentationSheetTypeId: "projektrapport"));
            }
        }
    }

    /// <summary>
    /// The pane is set to non-aggregate here, unlike the other two reports. EgnaIndata rows are the
    /// only rows built with aggregatePresentation false.
    /// </summary>
    internal void LoadEgenRapportRows(GridPaneViewModel pane)
    {
        pane.Rows.Clear();
        if (_plan is null || pane.SelectedSheet is null)
            return;

        pane.ShowPreYearColumn = false;
        pane.IsAggregatePresentation = false;
        pane.ShowAoRateCurveActionsColumn = false;
        if (ReferenceEquals(pane, ActivePane))
            OnPropertyChanged(nameof(ShowPreYearColumn));

        var presSheet = pane.SelectedSheet.Sheet;
        var cfg = GetOrCreateEgenRapportConfig(presSheet.Id);
        var registry = NameRegistry.Build(_model, _plan);
        var years = _plan.Settings.Years.ToArray();
        var presSheetId = presSheet.Id;

        // The config's input formulas are recalculated on every load, before any row is created.
        EgenRapportFormulaResolver.RecalculateIndataFormulas(_plan, presSheetId, cfg);

        // The two scenario report types are handled entirely by the expanded builder, and the
        // per-rad loop below is skipped.
        if (cfg.Rapporttyp is EgenRapportRapporttyp.RadPerScenario or EgenRapportRapporttyp.ScenarioPerRad)
        {
            LoadEgenRapportScenarioExpandedRows(pane, cfg, registry, years, presSheetId);
            return;
        }

        // Each kind maps to one row: Rubrik becomes a heading, Blankrad a spacer, Referens a
        // system_formula row with values resolved per year, and EgnaIndata an input row that can
        // show percent. Any other kind produces no row.
        foreach (var rad in cfg.Rader)
        {
            switch (rad.Kind)
            {
                case EgenRapportRadKind.Rubrik:
                {
                    var label = ResolveEgenRapportRadLabel(rad, registry);
                    var def = new RowDefinition
                    {
                        Id = rad.Id,
                        Type = "heading",
                        Label = label,
                    };
                    var vm = new RowViewModel(
                        presSheetId,
                        def,
                        _plan,
                        registry,
                        years,
                        isPreYearVisible: false,
                        headingStyle: null,
                        aggregatePresentation: true,
                        presentationSheetTypeId: "egen_rapport");
                    ApplyEgenRapportRowFormatting(vm, rad, isHeading: true, isInput: false);
                    pane.Rows.Add(vm);
                    break;
                }
                case EgenRapportRadKind.Blankrad:
                {
                    var def = new RowDefinition
                    {
                        Id = rad.Id,
                        Type = "spacer",
                        Label = "",
                    };
                    pane.Rows.Add(new RowViewModel(
                        presSheetId,
                        def,
                        _plan,
                        registry,
                        years,
                        isPreYearVisible: false,
                        headingStyle: null,
                        aggregatePresentation: true,
                        presentationSheetTypeId: "egen_rapport"));
                    break;
                }
                case EgenRapportRadKind.Referens:
                {
                    var label = ResolveEgenRapportRadLabel(rad, registry);
                    var def = new RowDefinition
                    {
                        Id = rad.Id,
                        Type = "system_formula",
                        Label = label,
                    };
                    // Copying _plan to a local makes the value lambda hold the plan seen at load
                    // time rather than reading the field when it runs.
                    var plan = _plan;
                    pane.Rows.Add(new EgenRapportReferensRowViewModel(
                        presSheetId,
                        def,
                        plan,
                        registry,
                        years,
                        year => EgenRapportResolver.ResolveRowValue(plan, presSheetId, rad, year),
                        rad));
                    break;
                }
                case EgenRapportRadKind.EgnaIndata:
                {
                    var def = new RowDefinition
                    {
                        Id = rad.Id,
                        Type = "input",
                        Label = ResolveEgenRapportRadLabel(rad, registry),
                        Display = IsEgenRapportPercentDisplay(rad) ? "percent" : null,
                    };
                    var vm = new RowViewModel(
                        presSheetId,
                        def,
                        _plan,
                        registry,
                        years,
                        isPreYearVisible: false,
                        headingStyle: null,
                        aggregatePresentation: false,
                        presentationSheetTypeId: "egen_rapport");
                    ApplyEgenRapportRowFormatting(vm, rad, isHeading: false, isInput: true);
                    pane.Rows.Add(vm);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Group headers become heading rows whose id is built from the source rad, or from the
    /// scenario when there is no rad. Only Referens rads produce value rows; other kinds are
    /// dropped.
    /// </summary>
    private void LoadEgenRapportScenarioExpandedRows(
        GridPaneViewModel pane,
        EgenRapportConfig cfg,
        NameRegistry names,
        int[] years,
        string presentationSheetId)
    {
        foreach (var expandedRow in EgenRapportResolver.ExpandRows(_plan, cfg))
        {
            if (expandedRow.IsGroupHeader)
            {
                var headingLabel = expandedRow.DisplayLabel;
                var headingId = expandedRow.SourceRad is not null
                    ? "__er_hdr_rad_" + expandedRow.SourceRad.Id + "__"
                    : "__er_hdr_scen_" + expandedRow.ScenarioId + "__";
                var headingDef = new RowDefinition
                {
                    Id = headingId,
                    Type = "heading",
                    Label = headingLabel,
                };
                var headingVm = new RowViewModel(
                    presentationSheetId,
                    headingDef,
                    _plan,
                    names,
                    years,
                    isPreYearVisible: false,
                    headingStyle: null,
                    aggregatePresentation: true,
                    presentationSheetTypeId: "egen_rapport")
                {
                    LabelIndentLevel = expandedRow.LabelIndentLevel,
                    IsEgenRapportHeadingRow = true,
                };
                pane.Rows.Add(headingVm);
                continue;
            }

            if (expandedRow.SourceRad is not { Kind: EgenRapportRadKind.Referens })
                continue;

            var rad = expandedRow.SourceRad;
            var displayLabel = expandedRow.DisplayLabel;
            // The scenario id is appended so one rad repeated per scenario gets a unique row id.
            // For example, rad "r1" with scenario "s2" gives "r1__s2"; with no scenario the id is
            // just "r1".
            var rowId = string.IsNullOrEmpty(expandedRow.ScenarioId)
                ? rad.Id
                : rad.Id + "__" + expandedRow.ScenarioId;

            var def = new RowDefinition
            {
                Id = rowId,
                Type = "system_formula",
                Label = displayLabel,
            };
            var plan = _plan;
            pane.Rows.Add(new EgenRapportReferensRowViewModel(
                presentationSheetId,
                def,
                plan,
                names,
                years,
                year => EgenRapportResolver.ResolveExpandedRowValue(
                    plan,
                    presentationSheetId,
                    expandedRow,
                    year),
                rad)
            {
                LabelIndentLevel = expandedRow.LabelIndentLevel,
            });
        }
    }

    /// <summary>
    /// Input rows are also the only formattable ones, since isInput sets both flags. The font flags
    /// are copied from the spec whatever the row kind is.
    /// </summary>
    private static void ApplyEgenRapportRowFormatting(
        RowViewModel row,
        EgenRapportRadSpec rad,
        bool isHeading,
        bool isInput)
    {
        row.IsEgenRapportHeadingRow = isHeading;
        row.IsEgenRapportInputRow = isInput;
        row.IsEgenRapportFormattableRow = isInput;
        row.EgenRapportFontBold = rad.FontBold;
        row.EgenRapportFontItalic = rad.FontItalic;
        row.EgenRapportFontLarge = rad.FontLarge;
    }

    private static bool IsEgenRapportPercentDisplay(EgenRapportRadSpec rad) =>
        string.Equals(rad.SourceDisplay, "percent", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The label is chosen in this order: the rad's own non-blank label, then the registry label of
    /// the source row (Referens only), then a placeholder from the resolver.
    /// </summary>
    private string ResolveEgenRapportRadLabel(EgenRapportRadSpec rad, NameRegistry names)
    {
        if (!string.IsNullOrWhiteSpace(rad.Label))
            return rad.Label;
        if (rad.Kind == EgenRapportRadKind.Referens &&
            !string.IsNullOrEmpty(rad.SourceRowId))
        {
            return names.GetRowLabel(rad.SourceRowId);
        }

        return EgenRapportResolver.ResolvePlaceholderLabel(rad);
    }

    /// <summary>
    /// Returns one entry for every year in years. A cell with an error is stored as 0, so it looks
    /// the same as a real zero to the emptiness check later. Callers check _plan before calling,
    /// which the null-forgiving access here depends on.
    /// </summary>
    private Dictionary<int, decimal> ReadProjektrapportRawValues(
        string sheetId,
        string rowId,
        int[] years)
    {
        var dict = new Dictionary<int, decimal>();
        foreach (var year in years)
        {
            var cell = _plan!.Results.Get(sheetId, rowId, year);
            dict[year] = cell.HasError ? 0m : (decimal)cell.Value;
        }

        return dict;
    }
}
