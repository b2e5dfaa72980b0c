/*
 * Computes yearly values for the rows of a user-built report sheet and supplies the lists its row
 * pickers show. A Referens row reads a cell from a model result store, either the plan's own or
 * that of a user scenario. An EgnaIndata row parses text stored in the report sheet's own cells,
 * and every other kind yields null. ExpandRows turns configured rows into display rows, and in the
 * two scenario modes it crosses each Referens row with the chosen scenarios under group headers;
 * ResolveExpandedRowValue then evaluates those rows. The source-sheet helpers find row definitions
 * through the sheet-type model, falling back along Inherits and then the first AggregatesFrom
 * entry when a type has no sections of its own.
 */
using System.Globalization;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Egen-rapport-resolver.</summary>
public static class EgenRapportResolver
{
    /// <summary>
    /// Produces one entry per year in the plan settings; a year listed twice ends up as a single
    /// key holding the value from the later pass.
    /// </summary>
    public static IReadOnlyDictionary<int, decimal?> ResolveRowValues(
        PlanState plan,
        string reportSheetId,
        EgenRapportRadSpec rad)
    {
        var result = new Dictionary<int, decimal?>();
        foreach (var year in plan.Settings.Years)
        {
            result[year] = ResolveRowValue(plan, reportSheetId, rad, year);
        }

        return result;
    }

    public static decimal? ResolveRowValue(
        PlanState plan,
        string reportSheetId,
        EgenRapportRadSpec rad,
        int year)
    {
        // Referens reads plan.Results and EgnaIndata reads the report sheet's cell keyed by the
        // row's own Id, while Blankrad, Rubrik and any other kind give null.
        return rad.Kind switch
        {
            EgenRapportRadKind.Referens => ResolveReferensValue(plan, rad, year),
            EgenRapportRadKind.EgnaIndata => ResolveIndataValue(plan, reportSheetId, rad, year),
            _ => null,
        };
    }

    /// <summary>Bygger layoutrader; i läge per scenario behålls kind för VRM.</summary>
    public static IReadOnlyList<EgenRapportExpandedRow> ExpandRows(
        PlanState plan,
        EgenRapportConfig config)
    {
        // Both scenario modes resolve the same ordered scenario list; any other Rapporttyp maps
        // each configured row to exactly one display row.
        switch (config.Rapporttyp)
        {
            case EgenRapportRapporttyp.RadPerScenario:
            case EgenRapportRapporttyp.ScenarioPerRad:
            {
                var scenarios = ResolveOrderedUserScenarios(plan, config.ScenarioIds);
                // With no valid user scenarios these modes have nothing to show, so configured
                // rows are dropped entirely.
                if (scenarios.Count == 0)
                {
                    return Array.Empty<EgenRapportExpandedRow>();
                }

                var expanded = new List<EgenRapportExpandedRow>();
                if (config.Rapporttyp == EgenRapportRapporttyp.RadPerScenario)
                {
                    // Ordning: radkategori → scenarios efter ordning i plan (rad i major, scenario i minor)
                    foreach (var rad in config.Rader)
                    {
                        // Only Referens rows have per-scenario results, so blank, heading and
                        // own-input rows never appear in scenario modes.
                        if (rad.Kind != EgenRapportRadKind.Referens)
                        {
                            continue;
                        }

                        // Example: rows A and B with scenarios S1 and S2 give A, S1, S2, B, S1,
                        // S2, where each scenario line is an indented data row labelled with the
                        // scenario name.
                        var groupLabel = string.IsNullOrWhiteSpace(rad.Label)
                            ? ResolvePlaceholderLabel(rad)
                            : rad.Label;
                        expanded.Add(new EgenRapportExpandedRow
                        {
                            SourceRad = rad,
                            ScenarioId = null,
                            DisplayLabel = groupLabel,
                            IsGroupHeader = true,
                            LabelIndentLevel = 0,
                        });

                        foreach (var scen in scenarios)
                        {
                            expanded.Add(CreateScenarioDataRow(rad, scen, scen.Name));
                        }
                    }

                    return expanded;
                }

                // ScenarioPerRad: ordning scenario → radkategori (scenario i major, rad i minor)
                foreach (var scen in scenarios)
                {
                    // The scenario header has no SourceRad, so ResolveExpandedRowValue returns
                    // null for it, and the rows below are labelled with the row label instead of
                    // the scenario name.
                    expanded.Add(new EgenRapportExpandedRow
                    {
                        SourceRad = null,
                        ScenarioId = scen.Id,
                        DisplayLabel = scen.Name,
                        IsGroupHeader = true,
                        LabelIndentLevel = 0,
                    });

                    foreach (var rad in config.Rader)
                    {
                        if (rad.Kind != EgenRapportRadKind.Referens)
                        {
                            continue;
                        }

                        var rowLabel = string.IsNullOrWhiteSpace(rad.Label)
                            ? ResolvePlaceholderLabel(rad)
                            : rad.Label;
                        expanded.Add(CreateScenarioDataRow(rad, scen, rowLabel));
                    }
                }

                return expanded;
            }
            default:
                // ScenarioId is left null, so ResolveExpandedRowValue sends these rows to
                // ResolveRowValue against the plan's own results or cells, and all row kinds are
                // kept.
                return config.Rader.Select(rad => new EgenRapportExpandedRow
                    {
                        SourceRad = rad,
                        ScenarioId = null,
                        DisplayLabel = string.IsNullOrWhiteSpace(rad.Label)
                            ? ResolvePlaceholderLabel(rad)
                            : rad.Label,
                    })
                    .ToList();
        }
    }

    public static IReadOnlyDictionary<int, decimal?> ResolveExpandedRowValues(
        PlanState plan,
        string reportSheetId,
        EgenRapportExpandedRow row)
    {
        var result = new Dictionary<int, decimal?>();
        foreach (var year in plan.Settings.Years)
        {
            result[year] = ResolveExpandedRowValue(plan, reportSheetId, row, year);
        }

        return result;
    }

    public static decimal? ResolveExpandedRowValue(
        PlanState plan,
        string reportSheetId,
        EgenRapportExpandedRow row,
        int year)
    {
        // Header rows in both scenario layouts carry no values.
        if (row.IsGroupHeader || row.SourceRad is null)
        {
            return null;
        }

        // Rows without a scenario take the plain path, which handles every kind.
        if (string.IsNullOrEmpty(row.ScenarioId))
        {
            return ResolveRowValue(plan, reportSheetId, row.SourceRad, year);
        }

        // Rows tied to a scenario are evaluated only as references.
        if (row.SourceRad.Kind != EgenRapportRadKind.Referens)
        {
            return null;
        }

        // The scenario is looked up again by ordinal Id and the current-state scenario is
        // excluded; a scenario that no longer exists gives null rather than falling back to the
        // plan's results.
        var scen = plan.Scenarios.FirstOrDefault(s =>
            string.Equals(s.Id, row.ScenarioId, StringComparison.Ordinal) && !s.IsCurrentState);
        if (scen is null)
        {
            return null;
        }

        return ResolveReferensValueFromResults(scen.Results, row.SourceRad, year);
    }

    /// <summary>
    /// Data rows sit one indent level under their header and are never headers themselves.
    /// </summary>
    private static EgenRapportExpandedRow CreateScenarioDataRow(
        EgenRapportRadSpec rad,
        Scenario scen,
        string displayLabel)
        => new()
        {
            SourceRad = rad,
            ScenarioId = scen.Id,
            DisplayLabel = displayLabel,
            IsGroupHeader = false,
            LabelIndentLevel = 1,
        };

    public static IReadOnlyList<Scenario> ResolveOrderedUserScenarios(
        PlanState plan,
        IReadOnlyList<string> scenarioIds)
    {
        // Keyed by ordinal Id, so user scenarios must have distinct Ids, or ToDictionary throws.
        var map = ScenarioManager.GetUserScenarios(plan).ToDictionary(s => s.Id, StringComparer.Ordinal);
        var ordered = new List<Scenario>();
        // The output follows the order of scenarioIds, not the plan's order; blank or unknown ids
        // are skipped, and an id listed twice yields the scenario twice.
        foreach (var id in scenarioIds)
        {
            if (!string.IsNullOrWhiteSpace(id) && map.TryGetValue(id, out var s))
            {
                ordered.Add(s);
            }
        }

        return ordered;
    }

    public static IReadOnlyList<SheetInstance> SelectablePickerSheets(PlanState plan)
    {
        // Sheets are grouped by type in PickerSheetTypeOrder and keep plan order within a type;
        // sheets of any other type are left out.
        return PickerSheetTypeOrder
            .SelectMany(typeId => plan.Sheets.Where(s => string.Equals(s.SheetTypeId, typeId, StringComparison.Ordinal)))
            .ToList();
    }

    /// <summary>Fliken <c>egen_rapport</c> och <c>user_tab</c> exponeras inte som rubrikkälla.</summary>
    public static IReadOnlyList<SheetInstance> SelectableSourceSheets(PlanState plan)
        => plan.Sheets.Where(s => !IsExcludedSourceSheetType(s.SheetTypeId)).ToList();

    /// <summary>
    /// Sektioner för rubrikvalsdialogen. Sektionsrubrik = sektionens <c>heading</c> från mallen,
    /// eller om den saknas – det sista raden-labelns i sektionen. Tomma sektioner utelämnas.
    /// </summary>
    public static IReadOnlyList<SelectableSourceSection> SelectableSourceSections(
        PlanState plan,
        CoreModel model,
        SheetInstance sourceSheet)
    {
        if (IsExcludedSourceSheetType(sourceSheet.SheetTypeId))
        {
            return Array.Empty<SelectableSourceSection>();
        }

        // Sections come from the layout catalog here, whereas SelectableSourceRows and
        // FindSourceRowDefinition resolve them through GetSectionsDefinition.
        var sections = TableStructureLayoutCatalog.GetEffectiveSectionsForSheetType(model, sourceSheet.SheetTypeId);
        if (sections is null)
        {
            return Array.Empty<SelectableSourceSection>();
        }

        var names = NameRegistry.Build(model, plan);
        var result = new List<SelectableSourceSection>();
        foreach (var section in sections)
        {
            // Heading and spacer rows cannot be picked; a section left with no pickable rows is
            // omitted.
            var selectableRows = new List<(string Id, string Label)>();
            foreach (var row in section.Rows)
            {
                if (IsNonSelectableRowType(row.Type))
                {
                    continue;
                }

                selectableRows.Add((row.Id, ResolveRowDisplayLabel(row, names)));
            }

            if (selectableRows.Count == 0)
            {
                continue;
            }

            result.Add(new SelectableSourceSection(
                Heading: ResolveSectionHeading(section, names),
                Rows: selectableRows));
        }

        return result;
    }

    public static IReadOnlyList<(string Id, string Label)> SelectableSourceRows(
        PlanState plan,
        CoreModel model,
        SheetInstance sourceSheet)
    {
        if (IsExcludedSourceSheetType(sourceSheet.SheetTypeId))
        {
            return Array.Empty<(string, string)>();
        }

        // An unknown sheet type, or one with no resolvable sections, yields an empty list.
        if (!model.SheetTypes.TryGetValue(sourceSheet.SheetTypeId, out var sheetDef))
        {
            return Array.Empty<(string, string)>();
        }

        var resolved = GetSectionsDefinition(model, sheetDef);
        if (resolved?.Sections is null)
        {
            return Array.Empty<(string, string)>();
        }

        var names = NameRegistry.Build(model, plan);
        var result = new List<(string Id, string Label)>();
        foreach (var section in resolved.Sections)
        {
            foreach (var row in section.Rows)
            {
                if (IsNonSelectableRowType(row.Type))
                {
                    continue;
                }

                result.Add((row.Id, ResolveRowDisplayLabel(row, names)));
            }
        }

        // For ao and vagn sheets the plan's embedded rows are appended after the template rows.
        // Ids already in the result are skipped, which also drops repeats among the embedded rows,
        // and a blank label falls back to the Id.
        if (sourceSheet.SheetTypeId is "ao" or "vagn")
        {
            foreach (var embedded in plan.EmbeddedRows)
            {
                if (result.Any(r => r.Id == embedded.Id))
                {
                    continue;
                }

                result.Add((embedded.Id, string.IsNullOrWhiteSpace(embedded.Label)
                    ? embedded.Id
                    : embedded.Label));
            }
        }

        return result;
    }

    /// <summary>
    /// A trimmed template label wins; otherwise the label comes from the name registry built for
    /// this model and plan.
    /// </summary>
    private static string ResolveRowDisplayLabel(RowDefinition row, NameRegistry names)
    {
        if (!string.IsNullOrWhiteSpace(row.Label))
        {
            return row.Label.Trim();
        }

        return names.GetRowLabel(row.Id);
    }

    private static string ResolveSectionHeading(SectionDefinition section, NameRegistry names)
    {
        if (!string.IsNullOrWhiteSpace(section.Heading))
        {
            return section.Heading!;
        }

        var selectableRows = section.Rows
            .Where(r => !IsNonSelectableRowType(r.Type))
            .ToList();
        // A section made up only of heading or spacer rows gets a fixed placeholder heading.
        if (selectableRows.Count <= 0)
        {
            return "(utan rubrik)";
        }

        // Example: rows of type heading, "Intäkter" and "Summa" with no section heading give the
        // heading "Summa".
        var lastRow = selectableRows[^1];
        return ResolveRowDisplayLabel(lastRow, names);
    }

    /// <summary>
    /// Unlike the picker lists, this search also matches heading and spacer rows and does not
    /// exclude report or user-tab sheet types; the first match in section order wins.
    /// </summary>
    public static RowDefinition? FindSourceRowDefinition(
        CoreModel model,
        SheetInstance sourceSheet,
        string rowId)
    {
        if (!model.SheetTypes.TryGetValue(sourceSheet.SheetTypeId, out var sheetDef))
        {
            return null;
        }

        var resolved = GetSectionsDefinition(model, sheetDef);
        if (resolved?.Sections is null)
        {
            return null;
        }

        foreach (var section in resolved.Sections)
        {
            foreach (var row in section.Rows)
            {
                if (string.Equals(row.Id, rowId, StringComparison.Ordinal))
                {
                    return row;
                }
            }
        }

        return null;
    }

    private static decimal? ResolveReferensValue(PlanState plan, EgenRapportRadSpec rad, int year)
        => ResolveReferensValueFromResults(plan.Results, rad, year);

    private static decimal? ResolveReferensValueFromResults(
        ModelState results,
        EgenRapportRadSpec rad,
        int year)
    {
        // A row whose source sheet or source row is missing has no value.
        if (string.IsNullOrEmpty(rad.SourceSheetId) || string.IsNullOrEmpty(rad.SourceRowId))
        {
            return null;
        }

        // Has is checked first, so a cell missing from the result store yields null instead of
        // whatever GetValue returns.
        if (!results.Has(rad.SourceSheetId, rad.SourceRowId, year))
        {
            return null;
        }

        return ToNullableDecimal(results.GetValue(rad.SourceSheetId, rad.SourceRowId, year));
    }

    private static decimal? ResolveIndataValue(
        PlanState plan,
        string reportSheetId,
        EgenRapportRadSpec rad,
        int year)
    {
        // Own input is stored on the report sheet under the row spec's Id and year.
        var expression = plan.Cells.Get(reportSheetId, rad.Id, year);
        if (string.IsNullOrWhiteSpace(expression))
        {
            return null;
        }

        // Formel-celler (=...) ger inget värde.
        if (UserCellFormula.TryGetExpression(expression, out _))
        {
            return null;
        }

        var parsed = CellValue.FromInput(expression);
        // Text that does not parse as a cell value yields null instead of an error.
        if (parsed.Error != CellError.None)
        {
            return null;
        }

        return ToNullableDecimal(parsed.Value);
    }

    /// <summary>
    /// Placeholder labels for rows left unnamed; an unrecognised kind gets an empty label.
    /// </summary>
    public static string ResolvePlaceholderLabel(EgenRapportRadSpec spec) => spec.Kind switch
    {
        EgenRapportRadKind.Blankrad => "(blankrad)",
        EgenRapportRadKind.Rubrik => "(rubrik)",
        EgenRapportRadKind.EgnaIndata => "(egna indata)",
        EgenRapportRadKind.Referens => "(rad från tabell)",
        _ => "",
    };

    /// <summary>
    /// Report sheets and user tabs cannot serve as sources for picked rows.
    /// </summary>
    private static bool IsExcludedSourceSheetType(string sheetTypeId) =>
        string.Equals(sheetTypeId, "egen_rapport", StringComparison.Ordinal)
        || string.Equals(sheetTypeId, "user_tab", StringComparison.Ordinal);

    /// <summary>
    /// Row types are compared ignoring case.
    /// </summary>
    private static bool IsNonSelectableRowType(string type) =>
        string.Equals(type, "heading", StringComparison.OrdinalIgnoreCase)
        || string.Equals(type, "spacer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolution order is the type's own Sections, then the Inherits parent recursively, then only
    /// the first AggregatesFrom type; null if none applies.
    /// </summary>
    private static SheetTypeDefinition? GetSectionsDefinition(
        CoreModel model,
        SheetTypeDefinition sheetDef)
    {
        if (sheetDef.Sections is not null)
        {
            return sheetDef;
        }

        if (sheetDef.Inherits is not null
            && model.SheetTypes.TryGetValue(sheetDef.Inherits, out var parent))
        {
            return GetSectionsDefinition(model, parent);
        }

        if (sheetDef.AggregatesFrom is { Count: > 0 }
            && model.SheetTypes.TryGetValue(sheetDef.AggregatesFrom[0], out var base0))
        {
            return GetSectionsDefinition(model, base0);
        }

        return null;
    }

    private static decimal? ToNullableDecimal(double value)
    {
        // NaN and infinities map to null; a finite double beyond decimal's range, about 7.9e28 in
        // magnitude, makes Convert.ToDecimal throw OverflowException.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return null;
        }

        return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    /// <summary>Ordning i rubrikväljarens dropdown (Anvisningar §8.4).</summary>
    private static readonly string[] PickerSheetTypeOrder =
    [
        "resultatrakning",
        "balansrakning",
        "kassaflodesanalys",
        "nyckeltal",
        "summa_ao",
        "summa_vagnar",
    ];
}
