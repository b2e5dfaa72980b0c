/*
 * Builds the row view models a grid pane shows for its selected sheet. LoadSheetRowsForPane clears
 * the pane and then takes one of two paths. Special sheets go to a dedicated loader: the
 * rate-curve editor, the template editor, the report types and user tabs. Every other sheet type
 * has its definition's sections walked, adding one heading row plus data rows per section and
 * blank rows where the layout catalog asks. Each RowViewModel receives lambdas over this view
 * model's fields, so rows read those flags when they need them rather than at construction. After
 * building, dual-face section headings are synced to their data rows, then overridden by modes
 * stored in the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

public partial class PlanViewModel : ViewModelBase
{
    /// <summary>
    /// Rows are cleared before the null checks, so a missing plan or selected sheet leaves the pane
    /// empty rather than showing the previous sheet.
    /// </summary>
    internal void LoadSheetRowsForPane(GridPaneViewModel pane)
    {
        pane.Rows.Clear();
        var current = pane.SelectedSheet;
        if (_plan is null || current is null) return;

        // Block grids are reset on every load so a sheet that doesn't rebuild them shows no stale
        // grid; only the standard path below and the user_tab branch set them again.
        current.RightBlockGrid = null;
        current.BottomBlockGrid = null;
        current.EgnaAnteckningGrid = null;
        var sheet = current.Sheet;

        // The two navigation sheets are matched by exact Id, while the remaining special cases
        // match SheetTypeId ignoring case.
        if (string.Equals(sheet.Id, ProcentkurvorNavigationSheetId, StringComparison.Ordinal))
        {
            LoadProcentkurvorEditorRows(pane);
            return;
        }
        if (string.Equals(sheet.Id, KvmTemplateNavigationSheetId, StringComparison.Ordinal))
        {
            LoadKvmTemplateEditorRows(pane);
            return;
        }
        if (string.Equals(sheet.SheetTypeId, "overblick_valda_vagnar", StringComparison.OrdinalIgnoreCase))
        {
            LoadOverblickValdaVagnarRows(pane);
            return;
        }
        if (string.Equals(sheet.SheetTypeId, "projektrapport", StringComparison.OrdinalIgnoreCase))
        {
            LoadProjektrapportRows(pane);
            return;
        }
        if (string.Equals(sheet.SheetTypeId, "egen_rapport", StringComparison.OrdinalIgnoreCase))
        {
            LoadEgenRapportRows(pane);
            return;
        }
        // A dupont_modellen sheet ends with no rows at all.
        if (string.Equals(sheet.SheetTypeId, "dupont_modellen", StringComparison.OrdinalIgnoreCase))
            return;
        if (string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.OrdinalIgnoreCase))
        {
            LoadEgnaAnteckningGrid(current);
            return;
        }

        var sheetTypeId = sheet.SheetTypeId;
        // A summa AO tree row borrows the summa_ao layout, but sheetTypeId keeps the sheet's own
        // type for the pre-year and rate-curve column decisions below.
        var layoutSheetTypeId = SheetNavigatorVisibility.IsSummaAoTreeRow(sheet) ? "summa_ao" : sheetTypeId;
        var typeDef = ResolveTypeDef(layoutSheetTypeId);
        // Without sections nothing is added, and user block grids are not built either, since that
        // call comes after this check.
        if (typeDef?.Sections is null) return;

        BuildUserBlockGridsForPaneSheet(current);
        var names = NameRegistry.Build(_model, _plan);
        var rateCurveTypeLabels = BuildRateCurveTypeLabelMap(_model);
        var years = _plan.Settings.Years.ToArray();
        // The pre-year column appears only for balansrakning, compared case-sensitively; the
        // change notification is raised only when this pane is the active one.
        pane.ShowPreYearColumn = sheetTypeId == "balansrakning";
        if (ReferenceEquals(pane, ActivePane))
            OnPropertyChanged("ShowPreYearColumn");
        var isAggregatePresentation = IsAggregatePresentationSheet(layoutSheetTypeId);
        pane.IsAggregatePresentation = isAggregatePresentation;
        // The rate-curve actions column needs an ao or vagn sheet that is not a summa AO row, plus
        // at least one rate curve type in the model.
        pane.ShowAoRateCurveActionsColumn = (string.Equals(sheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(sheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
                                           && !SheetNavigatorVisibility.IsSummaAoTreeRow(sheet)
                                           && _model.RateCurveTypes.Count > 0;
        var layoutCatalog = _model.LayoutCatalog;
        // The counter restarts at zero on each load and is appended to heading row ids.
        _spacerSeq = 0;

        // Vagn and summa_vagnar sheets use a reordered section list; secIdx counts positions in
        // that reordered list, so section scope ids follow grid order.
        var gridSections = layoutSheetTypeId is "vagn" or "summa_vagnar"
            ? VagnSheetSectionOrder.ForGridPresentation(typeDef.Sections)
            : typeDef.Sections;
        VagnTemplateInstance? vagnLayoutTemplate = null;
        if (string.Equals(layoutSheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            vagnLayoutTemplate = ResolveVagnTemplateForSheet(sheet);
        var resultsSeenNettoresultat = false;
        for (var secIdx = 0; secIdx < gridSections.Count; secIdx++)
        {
            var section = gridSections[secIdx];
            // For sheet "v1" and the third section this gives "v1", unit separator, "sect", unit
            // separator, "2". This id groups a section's dual-face rows and keys the persisted
            // modes.
            var sectionScopeContextId =
                layoutSheetTypeId == "vagn" ? $"{sheet.Id}\u001Fsect\u001F{secIdx}" : null;
            var kvmTemplateSectionHeading = layoutSheetTypeId == "vagn" && RowViewModel.VagnHeadingSupportsDualFaceChrome(section.Heading)
                ? section.Heading
                : null;
            // A vagn section with no visible data row for the resolved template is skipped whole,
            // heading included.
            if (string.Equals(layoutSheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase) &&
                !VagnSectionHasVisibleDataRows(section, vagnLayoutTemplate))
                continue;

            if (!string.IsNullOrEmpty(section.Heading))
            {
                var showHeading = true;
                // On resultatrakning a heading is dropped when its section would show no data row,
                // which depends on whether nettoresultat has already been passed.
                if (string.Equals(layoutSheetTypeId, "resultatrakning", StringComparison.OrdinalIgnoreCase)
                    && !ResultatrakningSectionHasAnyVisibleDataRow(section, resultsSeenNettoresultat))
                    showHeading = false;
                if (showHeading)
                {
                    // This default layout applies unless the catalog has one for this sheet type
                    // and heading; its BlankAfter decides the spacer after the heading.
                    var layout = new HeadingLayout(true, 12.0, false);
                    if (layoutCatalog?.TryGetHeadingLayout(layoutSheetTypeId, section.Heading, out var catalogLayout) == true)
                        layout = catalogLayout;
                    var headingRow = new RowDefinition
                    {
                        Id = "__section_" + SlugHeadingId(section.Heading) + "_" + _spacerSeq,
                        Type = "heading",
                        Label = section.Heading
                    };
                    string? unifiedCurveTypeId = null;
                    IReadOnlyList<string>? unifiedRateCurveRowIds = null;
                    // On ao and vagn the heading gets a unified curve only when every
                    // input_formula row that has a rate curve type uses the same one. For example,
                    // rows A and B on "x" plus C on "y" give two distinct types, so both values
                    // stay null.
                    if (layoutSheetTypeId is "ao" or "vagn")
                    {
                        var inputRateRows = section.Rows.Where(r => r.Type == "input_formula" && !string.IsNullOrEmpty(r.RateCurveType)).ToList();
                        var curvesInSection = inputRateRows.Select(r => r.RateCurveType!).Distinct(StringComparer.Ordinal).ToList();
                        if (curvesInSection.Count == 1)
                        {
                            unifiedCurveTypeId = curvesInSection[0];
                            unifiedRateCurveRowIds = inputRateRows.Select(r => r.Id).ToList();
                        }
                    }
                    // Start-year-sensitive vagn sections take the sheet's own StartYear when it is
                    // set; otherwise the plan's first year is used.
                    var headingFirstYear = _plan.Settings.FirstYear;
                    if (layoutSheetTypeId == "vagn" && section.StartYearSensitive && sheet.StartYear is not null)
                        headingFirstYear = sheet.StartYear.Value;
                    // The lambdas are evaluated by the row later, so toggling these fields after
                    // load is seen without rebuilding rows.
                    pane.Rows.Add(new RowViewModel(sheet.Id, headingRow, _plan, names, years, pane.ShowPreYearColumn, layout,
                        false, layoutSheetTypeId, headingFirstYear, rateCurveTypeLabels,
                        unifiedCurveTypeId, unifiedRateCurveRowIds,
                        dualFaceSectionId: sectionScopeContextId,
                        vagnDualFaceHeadingChrome: layoutSheetTypeId == "vagn" && RowViewModel.VagnHeadingSupportsDualFaceChrome(section.Heading),
                        vagnSectionYearColumnHints: layoutSheetTypeId == "vagn" && RowViewModel.VagnSectionHeadingSupportsYearColumnHints(section.Heading),
                        getBeraknaVidVarjeForandring: () => _beraknaVidVarjeForandring,
                        getIsModelDirty: () => _isModelDirty,
                        getPendingManualUserFormulaCell: () => _pendingManualUserFormulaCell,
                        goldenMismatchLookup: GoldenMismatchCell,
                        goldenMismatchValuesLookup: GoldenMismatchValues,
                        kvmTemplateSectionHeading: kvmTemplateSectionHeading));
                    ApplyBlankRowsAfter(pane, layout.BlankAfter);
                }
            }
            foreach (var row in section.Rows)
            {
                // Heading-typed rows inside a section are skipped because the section heading was
                // already emitted above.
                if (row.Type == "heading") continue;
                // Once nettoresultat has been added, every later resultatrakning row in any
                // section is omitted. The flag is set only after that row is added, so
                // nettoresultat itself still shows.
                if (string.Equals(layoutSheetTypeId, "resultatrakning", StringComparison.OrdinalIgnoreCase) && resultsSeenNettoresultat) continue;
                if (string.Equals(layoutSheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase) &&
                    !ShouldShowVagnDataRow(row, vagnLayoutTemplate))
                    continue;
                var baseYear = GetInputBaseYear(_plan, sheet, typeDef, row);
                // Data rows pass a null heading layout and carry the aggregate-presentation flag,
                // unlike heading rows.
                pane.Rows.Add(new RowViewModel(sheet.Id, row, _plan, names, years, pane.ShowPreYearColumn, null, isAggregatePresentation, layoutSheetTypeId, baseYear, rateCurveTypeLabels,
                    dualFaceSectionId: sectionScopeContextId,
                    getBeraknaVidVarjeForandring: () => _beraknaVidVarjeForandring,
                    getIsModelDirty: () => _isModelDirty,
                    getPendingManualUserFormulaCell: () => _pendingManualUserFormulaCell,
                    goldenMismatchLookup: GoldenMismatchCell,
                    goldenMismatchValuesLookup: GoldenMismatchValues,
                    kvmTemplateSectionHeading: kvmTemplateSectionHeading));
                // With no layout catalog, no blank row follows a data row.
                ApplyBlankRowsAfter(pane, layoutCatalog?.GetBlankAfterForRow(layoutSheetTypeId, row.Id) ?? false);
                if (string.Equals(layoutSheetTypeId, "resultatrakning", StringComparison.OrdinalIgnoreCase) && string.Equals(row.Id, "nettoresultat", StringComparison.Ordinal))
                    resultsSeenNettoresultat = true;
            }
        }
        // Persisted modes are applied second so they win over the synced values; sections absent
        // from the plan's map keep the synced mode.
        SyncDualFaceHeadingInputMode(pane);
        ApplyPersistedVagnDualFaceModes(pane, _plan);
    }

    /// <summary>Dubbelsidig comboboxen (penna) visar samma läge för hela avsnittet; rubriken följer avsnittets första dubbelsidiga datarad.</summary>
    private static void SyncDualFaceHeadingInputMode(GridPaneViewModel pane)
    {
        // For each section id, the first dual-face data row in pane order supplies the mode that
        // is copied onto that section's pen-showing heading rows.
        var dualFaceRows = pane.Rows.Where(r => r.IsDualFace && !string.IsNullOrEmpty(r.DualFaceSectionId)).ToList();
        if (dualFaceRows.Count == 0) return;
        foreach (var sid in dualFaceRows.Select(r => r.DualFaceSectionId!).Distinct(StringComparer.Ordinal))
        {
            var mode = dualFaceRows.First(r => r.DualFaceSectionId == sid).IsInputMode;
            foreach (var r in pane.Rows.Where(r => r.ShowVagnDualFacePenOnSectionHeading && string.Equals(r.DualFaceSectionId, sid, StringComparison.Ordinal)))
            {
                // The assignment is skipped when the value already matches, avoiding a redundant
                // property set.
                if (r.IsInputMode != mode) r.IsInputMode = mode;
            }
        }
    }

    private static void ApplyPersistedVagnDualFaceModes(GridPaneViewModel pane, PlanState? plan)
    {
        // With no plan or an empty map, rows keep the modes set by the sync step.
        if (plan is null || plan.VagnDualFaceSectionIsInputMode.Count == 0) return;
        var map = plan.VagnDualFaceSectionIsInputMode;
        // The ids are gathered once from the dual-face data rows. For each id found in the map,
        // the stored mode is written to those data rows and to the pen-showing heading rows.
        foreach (var sid in pane.Rows.Where(r => r.IsDualFace && !string.IsNullOrEmpty(r.DualFaceSectionId)).ToList().Select(r => r.DualFaceSectionId!).Distinct(StringComparer.Ordinal))
        {
            if (!map.TryGetValue(sid, out var mode)) continue;
            foreach (var r in pane.Rows.Where(r => string.Equals(r.DualFaceSectionId, sid, StringComparison.Ordinal) && (r.IsDualFace || r.ShowVagnDualFacePenOnSectionHeading)))
                r.IsInputMode = mode;
        }
    }

    private void LoadProcentkurvorEditorRows(GridPaneViewModel pane)
    {
        // The label falls back to the type id when no model type matches or the matching type has
        // a null label.
        string? TypeLabel(string typeId) => _model.RateCurveTypes.FirstOrDefault(t => t.Id == typeId)?.Label ?? typeId;
        var names = NameRegistry.Build(_model, _plan);
        // The caller has already checked _plan for null, and this method relies on that.
        var years = _plan.Settings.Years.ToArray();
        var rateCurveTypeLabels = BuildRateCurveTypeLabelMap(_model);
        // The curve editor never shows a pre-year column.
        pane.ShowPreYearColumn = false;
        if (ReferenceEquals(pane, ActivePane))
            OnPropertyChanged("ShowPreYearColumn");
        // Curve rows are grouped by TypeId, with groups ordered by type id. Each group gets a
        // heading whose id is the prefix plus the type id, then its rows by SortOrder and then Id.
        foreach (var group in _plan.RateCurves.Rows.GroupBy(r => r.TypeId).OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            var heading = new RowDefinition
            {
                Id = "__procentkurvor_section_" + group.Key,
                Type = "heading",
                Label = TypeLabel(group.Key)
            };
            pane.Rows.Add(new RowViewModel("__procentkurvor__", heading, _plan, names, years, vagnDualFaceHeadingChrome: false, presentationSheetTypeId: "procentkurvor_editor",
                inputBaseYear: _plan.Settings.FirstYear, rateCurveTypeLabels: rateCurveTypeLabels,
                getBeraknaVidVarjeForandring: () => _beraknaVidVarjeForandring,
                getIsModelDirty: () => _isModelDirty,
                getPendingManualUserFormulaCell: () => _pendingManualUserFormulaCell,
                goldenMismatchLookup: GoldenMismatchCell,
                goldenMismatchValuesLookup: GoldenMismatchValues));
            foreach (var row in group.OrderBy(r => r.SortOrder).ThenBy(r => r.Id, StringComparer.Ordinal))
            {
                // Each curve becomes a percent-formatted input row, editable in every year and
                // tied to the plan's first year as base year.
                var inputRow = new RowDefinition
                {
                    Id = row.Id,
                    Type = "input",
                    Label = row.Label,
                    Display = "percent",
                    SubsequentInput = true,
                    BaseYearOnly = false
                };
                pane.Rows.Add(new RowViewModel("__procentkurvor__", inputRow, _plan, names, years,
                    presentationSheetTypeId: "procentkurvor_editor",
                    inputBaseYear: _plan.Settings.FirstYear,
                    rateCurveTypeLabels: rateCurveTypeLabels,
                    getBeraknaVidVarjeForandring: () => _beraknaVidVarjeForandring,
                    getIsModelDirty: () => _isModelDirty,
                    getPendingManualUserFormulaCell: () => _pendingManualUserFormulaCell,
                    goldenMismatchLookup: GoldenMismatchCell,
                    goldenMismatchValuesLookup: GoldenMismatchValues));
            }
        }
    }

    private void LoadKvmTemplateEditorRows(GridPaneViewModel pane)
    {
        pane.ShowPreYearColumn = false;
        if (ReferenceEquals(pane, ActivePane))
            OnPropertyChanged("ShowPreYearColumn");
        // The pre-year column is already turned off above, so a missing vagn type or missing
        // sections still leaves that setting applied while adding no rows.
        if (!_model.SheetTypes.TryGetValue("vagn", out var vagn) || vagn.Sections is null) return;
        var names = NameRegistry.Build(_model, _plan);
        var years = _plan.Settings.Years.ToArray();
        foreach (var section in vagn.Sections)
        {
            // Only sections whose heading supports dual-face chrome appear in the template editor.
            if (!RowViewModel.VagnHeadingSupportsDualFaceChrome(section.Heading)) continue;
            var heading = new RowDefinition
            {
                Id = "__kvm_section_" + section.Heading,
                Type = "heading",
                Label = section.Heading
            };
            pane.Rows.Add(new RowViewModel(KvmTemplateNavigationSheetId, heading, _plan, names, years, vagnDualFaceHeadingChrome: false, presentationSheetTypeId: "kvm_template_editor",
                inputBaseYear: _plan.Settings.FirstYear,
                getBeraknaVidVarjeForandring: () => _beraknaVidVarjeForandring,
                getIsModelDirty: () => _isModelDirty,
                getPendingManualUserFormulaCell: () => _pendingManualUserFormulaCell,
                goldenMismatchLookup: GoldenMismatchCell,
                goldenMismatchValuesLookup: GoldenMismatchValues));
            // Only input_formula rows marked SubsequentInput are listed, each turned into a plain
            // input row without rate curve labels.
            foreach (var row in section.Rows.Where(r => r.Type == "input_formula" && r.SubsequentInput))
            {
                var inputRow = new RowDefinition
                {
                    Id = row.Id,
                    Type = "input",
                    Label = row.Label
                };
                pane.Rows.Add(new RowViewModel(KvmTemplateNavigationSheetId, inputRow, _plan, names, years,
                    presentationSheetTypeId: "kvm_template_editor",
                    inputBaseYear: _plan.Settings.FirstYear,
                    rateCurveTypeLabels: null,
                    getBeraknaVidVarjeForandring: () => _beraknaVidVarjeForandring,
                    getIsModelDirty: () => _isModelDirty,
                    getPendingManualUserFormulaCell: () => _pendingManualUserFormulaCell,
                    goldenMismatchLookup: GoldenMismatchCell,
                    goldenMismatchValuesLookup: GoldenMismatchValues));
            }
        }
    }

    /// <summary>
    /// This is false with no selected sheet. It is true when the active sheet's type is aggregate
    /// or the sheet is a summa AO tree row.
    /// </summary>
    private bool IsSelectedSheetAggregatePresentation()
        => ActivePane.SelectedSheet is not null && (IsAggregatePresentationSheet(ActivePane.SelectedSheet.SheetTypeId)
        || SheetNavigatorVisibility.IsSummaAoTreeRow(ActivePane.SelectedSheet.Sheet));

    /// <summary>
    /// An unknown sheet type id gives false, and the category is compared ignoring case.
    /// </summary>
    private bool IsAggregatePresentationSheet(string sheetTypeId)
        => _model.SheetTypes.TryGetValue(sheetTypeId, out var sheetType) &&
           string.Equals(sheetType.Category, "aggregate", StringComparison.OrdinalIgnoreCase);
}
