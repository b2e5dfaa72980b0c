/*
 * Converts an older XML plan file into a new PlanState. The constructor builds a
 * legacy-id-to-row-id map for each sheet type, and every later step resolves rows through
 * ResolveRowId against those maps. ImportFile first reads the settings. It then adds the AO and
 * vagn sheets, each group followed by its summary sheet, and writes the plain input cells,
 * translating Excel formulas along the way. After that it runs a fixed chain of section importers
 * that share the warnings list. Dual-face cells are held back from the cell pass and handed to
 * their own importer later, and several importers depend on the ones before them having run.
 */
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Importerar en äldre <c>.valravan</c>-fil (XML) till en ny plan: inställningar, AO- och vagnblad och
/// celler via radernas <c>legacy_id</c> (Excel-formler översatta), därefter de särskilda avsnitten.
/// </summary>
public sealed class LegacyImporter
{
    /// <summary>
    /// Cells whose Year element holds this text carry an Excel row number rather than a yearly
    /// value. They feed the row map in ImportCells, and the main cell loop skips them because the
    /// text does not parse as a year.
    /// </summary>
    private const string RowNumberColumn = "Row Number";

    private readonly CoreModel _model;

    /// <summary>Bladtyp → legacy id → rad-id; summeringstyper utan egna sektioner använder sin källas rader.</summary>
    private readonly Dictionary<string, Dictionary<string, string>> _rowIdByLegacyId = new(StringComparer.OrdinalIgnoreCase);

    public LegacyImporter(CoreModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;
        foreach (var (typeId, type) in model.SheetTypes)
        {
            // A type without its own sections borrows the sections of its first AggregatesFrom
            // source. If it has neither, its map stays empty.
            var sections = type.Sections
                ?? (type.AggregatesFrom is [var source, ..] && model.SheetTypes.TryGetValue(source, out var src) ? src.Sections : null);
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var row in sections?.SelectMany(s => s.Rows) ?? [])
            {
                // Rows with no legacy id are left out, and for a repeated legacy id TryAdd keeps
                // the first row.
                if (!string.IsNullOrEmpty(row.LegacyId))
                    map.TryAdd(row.LegacyId, row.Id);
            }

            // Every known sheet type gets a map, even an empty one, so lookups for that type miss
            // on the legacy id rather than on the type.
            _rowIdByLegacyId[typeId] = map;
        }
    }

    /// <summary>Äldre sanningsvärde (t.ex. <c>Skatteberakning</c>): "-1", "1" och "True" i valfri skiftläge är på.</summary>
    public static bool IsLegacyTrue(string? raw) =>
        raw?.Trim() is "-1" or "1" || string.Equals(raw?.Trim(), "True", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Läser filen och bygger planen. Kastar <see cref="InvalidDataException"/> när roten saknar
    /// <c>Sheets</c> eller ett giltigt <c>FirstYear</c>.
    /// </summary>
    public PlanState ImportFile(
        string path,
        string? valuesCsvPath,
        string? userBlocksCsvPath,
        IList<string>? warnings,
        bool? replaceExistingFormulas)
    {
        var root = XDocument.Load(path).Root;
        var sheetsEl = root?.Element("Sheets");
        // A missing root, a missing Sheets element and a FirstYear that is not an invariant
        // integer all raise the same exception.
        if (root is null || sheetsEl is null
            || !int.TryParse(root.Element("FirstYear")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var firstYear))
            throw new InvalidDataException($"{Path.GetFileName(path)} är inte en äldre Valravan-fil.");

        // A null list is replaced by a local one, so messages are still collected but the caller
        // never sees them.
        warnings ??= new List<string>();
        // BLAuto also decides InkluderaVagnarIFinansiering as its negation. A missing or
        // non-positive NrOfYears falls back to 10.
        var blAuto = IsLegacyTrue(root.Element("BLAuto")?.Value);
        var plan = new PlanState
        {
            Settings = new PlanSettings
            {
                PlanName = Path.GetFileNameWithoutExtension(path),
                FirstYear = firstYear,
                NrOfYears = int.TryParse(root.Element("NrOfYears")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 10,
                BLAuto = blAuto,
                BLGoal = LegacyCsvNumber.Parse(root.Element("BLGoal")?.Value),
                InkluderaVagnarIFinansiering = !blAuto,
                SkatteberakningActive = IsLegacyTrue(root.Element("Skatteberakning")?.Value),
            },
        };

        // AO-blad följda av Summa AO, vagnblad följda av Summa vagnar, som i en ny plan.
        foreach (var (legacyType, typeId, summaTypeId) in new[] { ("AO", "ao", "summa_ao"), ("Vagn", "vagn", "summa_vagnar") })
        {
            // The counter restarts for each type. Three AO sheets give ao_1, ao_2 and ao_3,
            // followed by summa_ao_1.
            var index = 0;
            foreach (var sheetEl in sheetsEl.Elements("Sheet")
                         .Where(e => string.Equals(e.Element("Type")?.Value?.Trim(), legacyType, StringComparison.OrdinalIgnoreCase)))
            {
                // Only vagn sheets get a start year, and it is always the plan's FirstYear.
                plan.Sheets.Add(new SheetInstance
                {
                    Id = $"{typeId}_{++index}",
                    SheetTypeId = typeId,
                    Label = TabName(sheetEl.Element("Name")?.Value),
                    StartYear = typeId == "vagn" ? firstYear : null,
                });
            }

            // The summary sheet is added even when no source sheets were found. Its label falls
            // back to the type id.
            plan.Sheets.Add(new SheetInstance
            {
                Id = summaTypeId + "_1",
                SheetTypeId = summaTypeId,
                Label = _model.SheetTypes.TryGetValue(summaTypeId, out var def) && !string.IsNullOrWhiteSpace(def.Label) ? def.Label : summaTypeId,
            });
        }

        // The cells must come after the sheets above, because ImportCells finds each target sheet
        // by its label.
        var dualFaceBuffer = ImportCells(plan, root, warnings);

        LegacyInvesteringskalkylImport.Apply(plan, root, warnings);
        LegacyYtkostnadssraderImport.Apply(plan, _model, root, ResolveRowId);
        // Dubbelsidiga rader räknas om mot ytorna, så de skrivs efter de vanliga cellerna.
        LegacyDualFaceImport.Apply(plan, _model, dualFaceBuffer, ResolveRowId, warnings,
            LegacyYtkostnadssraderImport.ReadVisasByLegacyId(root));
        // A null replaceExistingFormulas is treated as false.
        LegacyMissingInputCellsFromValuesCsvBackfill.Apply(plan, _model, valuesCsvPath, ResolveRowId, warnings,
            replaceExistingFormulas == true);
        LegacyDualFaceRateCurveBinder.Apply(plan, _model);
        // Efter kurvbindningen: standardkurvan finns då och kan ersättas av importerade vakanskurvor.
        LegacyVacancyCurveImport.Apply(plan, root, warnings);
        LegacyVagnTemplateImport.Apply(plan, _model, root, ResolveRowId, warnings);
        LegacyInvestmentParametersImport.Apply(plan, root, warnings);
        LegacyUserBlockTextFormulaBackfill.Apply(plan, userBlocksCsvPath, warnings);
        // Finansieringen räknar om planen och läser kassaflödesanalysen, så rapportbladen behövs först.
        PlanFactory.EnsureRequiredSingletonSheets(plan, _model);
        LegacyFinansieringImport.Apply(plan, root, _model, valuesCsvPath);

        // The scan runs last, so it sees the plan after every importer has changed it.
        foreach (var message in LegacyCrossSheetRefScanner.FindUnsupportedInstanceNameRefs(plan, _model.SheetTypes.Keys))
            warnings.Add(message);

        return plan;
    }

    /// <summary>
    /// Skriver <c>Cells/Cell</c> på AO- och vagnbladens input-rader. Celler i kolumnen "Row Number"
    /// ger Excel-radnumret för formelöversättningen; dubbelsidiga legacy id returneras som buffert.
    /// </summary>
    private Dictionary<(string Sheet, string RowId, int Year), string> ImportCells(
        PlanState plan, XElement root, IList<string> warnings)
    {
        // A file without a Cells element gives an empty list. Every field is trimmed, and a
        // missing field becomes an empty string.
        var cells = root.Element("Cells")?.Elements("Cell")
            .Select(c => (
                Tab: TabName(c.Element("Sheet")?.Value),
                LegacyId: c.Element("Identifier")?.Value?.Trim() ?? "",
                Column: c.Element("Year")?.Value?.Trim() ?? "",
                Value: c.Element("Value")?.Value?.Trim() ?? ""))
            .ToList() ?? [];

        // This maps each tab, compared case-insensitively, to its Excel rows and their legacy ids.
        // A later cell for the same row overwrites an earlier one.
        var legacyIdByExcelRow = new Dictionary<string, Dictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cells.Where(c => c.Column == RowNumberColumn))
        {
            if (!int.TryParse(c.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var excelRow))
                continue;
            if (!legacyIdByExcelRow.TryGetValue(c.Tab, out var rows))
                legacyIdByExcelRow[c.Tab] = rows = new Dictionary<int, string>();
            rows[excelRow] = c.LegacyId;
        }

        var firstYear = plan.Settings.FirstYear;
        var firstColumn = LegacyFinansieringImport.LegacyExcelFirstDataColumn;
        // Only ao and vagn instances match. When two sheets share a label, the first one wins.
        SheetInstance? InstanceOf(string tab) => plan.Sheets.FirstOrDefault(s =>
            s.SheetTypeId is "ao" or "vagn" && string.Equals(s.Label, tab, StringComparison.OrdinalIgnoreCase));
        // Flikar med en bladtyps namn (t.ex. "Summa vagnar") blir typens id; andra namn lämnas som instansnamn.
        string SheetNameToTypeId(string tab) =>
            _model.SheetTypes.FirstOrDefault(t => string.Equals(t.Value.Label, tab, StringComparison.OrdinalIgnoreCase)).Key ?? tab;
        // A tab that is no instance is mapped by type name instead. An unknown row yields null,
        // and the translation context turns that into an empty id.
        string? RowOnTab(string tab, int excelRow) =>
            legacyIdByExcelRow.TryGetValue(tab, out var rows) && rows.TryGetValue(excelRow, out var legacyId)
                ? ResolveRowId(legacyId, InstanceOf(tab)?.SheetTypeId ?? SheetNameToTypeId(tab))
                : null;
        // With first data column f, column f+2 maps to FirstYear+2, and columns left of f give
        // null.
        int? ColumnToYear(int column) => column >= firstColumn ? firstYear + column - firstColumn : null;

        var translator = new ExcelFormulaTranslator();
        var dualFace = new Dictionary<(string Sheet, string RowId, int Year), string>();
        foreach (var c in cells)
        {
            var sheet = InstanceOf(c.Tab);
            // Cells on other tabs are skipped, along with empty values and cells whose column is
            // not an integer year. The Row Number cells fall out here too.
            if (sheet is null || c.Value.Length == 0
                || !int.TryParse(c.Column, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year))
                continue;

            // The buffer key holds the tab name and the raw legacy id, not the sheet id and
            // resolved row id. For a repeated key, the later value wins.
            if (LegacyDualFaceImport.IsDualFaceLegacyId(c.LegacyId))
            {
                dualFace[(c.Tab, c.LegacyId, year)] = c.Value;
                continue;
            }

            var rowId = ResolveRowId(c.LegacyId, sheet.SheetTypeId);
            // Only input and input_formula rows take values. Unknown legacy ids and computed rows
            // are dropped without a warning.
            if (rowId is null || CoreModelLookup.FindRow(_model, sheet.SheetTypeId, rowId)?.Type is not ("input" or "input_formula"))
                continue;

            var value = c.Value;
            // Only values that begin with '=' are translated. All other values are stored
            // verbatim.
            if (value.StartsWith('='))
            {
                // FormulaCellColumn inverts ColumnToYear. With FirstYear 2024, year 2026 gives
                // column f+2.
                var context = new ExcelFormulaTranslator.TranslationContext
                {
                    ResolveRowToValravanId = excelRow => RowOnTab(c.Tab, excelRow) ?? "",
                    ResolveColumnToYear = ColumnToYear,
                    FormulaCellColumn = year - firstYear + firstColumn,
                    ResolveSheetNameToTypeId = SheetNameToTypeId,
                    ResolveRowToValravanIdOnSheet = RowOnTab,
                    ResolveColumnToYearOnSheet = (_, column) => ColumnToYear(column),
                };
                if (!translator.TryTranslate(value, context, out value))
                {
                    warnings.Add($"«{c.Tab}» {c.LegacyId} år {year}: formeln {c.Value} kunde inte översättas och lämnas oförändrad.");
                    // The failed call may have written to value, so the original text is restored
                    // before it is stored.
                    value = c.Value;
                }
            }

            plan.Cells.Set(sheet.Id, rowId, year, value);
        }

        return dualFace;
    }

    /// <summary>
    /// Legacy ids are matched ordinally and case-sensitively, while the sheet type is matched
    /// case-insensitively. A null type id or an unmatched id returns null.
    /// </summary>
    private string? ResolveRowId(string legacyId, string? sheetTypeId) =>
        sheetTypeId is not null
        && _rowIdByLegacyId.TryGetValue(sheetTypeId, out var map)
        && map.TryGetValue(legacyId, out var rowId)
            ? rowId
            : null;

    /// <summary>
    /// Tildes and spaces are trimmed from both ends, so " ~Vagn 1~ " becomes "Vagn 1" and null
    /// becomes "".
    /// </summary>
    private static string TabName(string? raw) => (raw ?? "").Trim('~', ' ');
}
