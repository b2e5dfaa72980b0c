/*
 * Compares a golden CSV of expected spreadsheet values (tab, legacy id, name, year, value) with
 * the engine results stored in a PlanState, and can also write engine values back into that CSV.
 * CompareDetailed loads the CSV rows and builds legacy-id and label lookup maps from the
 * CoreModel. It resolves each row to an engine row id through ResolveRowIdEx and files it as
 * compared, skipped or mismatched, using an absolute tolerance of 0.5. Scan reshapes that result
 * into sets keyed by sheet id, and WriteDiffCsv exports the mismatches. The two patch methods
 * reuse the same parsing, skip rules and resolution, rewrite the fifth column in place and save
 * the file as UTF-8 with a byte-order mark.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class GoldenCsvMismatchScanner
{
    /// <summary>
    /// Keys are (sheet instance id, resolved engine row id, year). Warnings are included alongside
    /// failures, and Actual is NaN where the engine has no cell.
    /// </summary>
    public sealed class ScanResult
    {
        public int Compared { get; init; }
        public int Skipped { get; init; }
        public HashSet<(string SheetId, string RowId, int Year)> MismatchedCells { get; init; } = [];
        public Dictionary<(string SheetId, string RowId, int Year), (double Expected, double Actual)> MismatchValues { get; init; } = [];
    }

    public sealed class DetailedMismatch
    {
        /// <summary>Blad i golden-CSV (t.ex. "Summa AO").</summary>
        public required string Tab { get; init; }
        /// <summary>
        /// Legacy id exactly as read from the CSV, before any dual-face mapping in ResolveRowIdEx.
        /// </summary>
        public required string LegacyId { get; init; }
        /// <summary>
        /// CSV row label as read. ResolveRowIdEx normalizes it for its label fallback.
        /// </summary>
        public required string Name { get; init; }
        /// <summary>Resolvted row-id i motorn. Kan skilja sig från LegacyId när fallback användes.</summary>
        public required string RowId { get; init; }
        /// <summary>"legacy_type" = LegacyId finns i målbladets egna typ. "label" = matchade via radetikett
        /// (sannolikt riktig bugg). "legacy_global" = LegacyId finns i annan typ men inte i vald typ
        /// (kollisionsrisk mellan AO och vagnar som delar LegacyId-sekvens).</summary>
        public required string ResolveVia { get; init; }
        public int Year { get; init; }
        public double Expected { get; init; }
        /// <summary>NaN om cellen saknas i motorns output.</summary>
        public double Actual { get; init; }
        /// <summary>Avvikelsen i kronor. För saknade celler lika med |Expected|.</summary>
        public double Diff { get; init; }
        /// <summary>True om avvikelsen förväntas och inte är en regression.</summary>
        public bool IsWarning { get; init; }
    }

    public sealed class DetailedComparisonResult
    {
        /// <summary>
        /// Both counts are recomputed over Mismatches on every access, and together they always
        /// equal Mismatches.Count.
        /// </summary>
        public int FailureCount => Mismatches.Count(m => !m.IsWarning);
        public int WarningCount => Mismatches.Count(m => m.IsWarning);
        public List<DetailedMismatch> Mismatches { get; init; } = [];
        public int Compared { get; init; }
        public int Skipped { get; init; }
    }

    /// <summary>
    /// One parsed CSV data line. Value has already been converted from decimal-comma text to a
    /// double.
    /// </summary>
    private record CsvRef(string Tab, string LegacyId, string Name, int Year, double Value);

    // ------------------------------------------------------------------------
    // Scan
    // ------------------------------------------------------------------------

    public static ScanResult Scan(
        PlanState plan,
        CoreModel model,
        string csvPath)
    {
        return Scan(plan, model, csvPath, knownDivergentRows: null);
    }

    public static ScanResult Scan(
        PlanState plan,
        CoreModel model,
        string csvPath,
        IReadOnlySet<string>? knownDivergentRows)
    {
        // All comparison happens in CompareDetailed; this overload only re-keys the result, and
        // Compared and Skipped pass through unchanged.
        var detailed = CompareDetailed(plan, model, csvPath, knownDivergentRows);

        // Konvertera tillbaka till det klassiska ScanResult-formatet.
        var sheetsByLabel = plan.Sheets.ToDictionary(s => s.Label, s => s, StringComparer.OrdinalIgnoreCase);

        var mismatched = new HashSet<(string, string, int)>();
        var values = new Dictionary<(string, string, int), (double, double)>();

        foreach (var m in detailed.Mismatches)
        {
            // Uses the same FindSheet lookup as CompareDetailed, so the tab resolves to the same
            // sheet instance; the null check only guards the conversion.
            var sheet = FindSheet(plan, sheetsByLabel, m.Tab);
            if (sheet is null) continue;

            // The key drops tab and legacy id, so two CSV lines resolving to the same sheet, row
            // and year collapse into one entry, and the later line's values overwrite
            // MismatchValues.
            var key = (sheet.Id, m.RowId, m.Year);
            mismatched.Add(key);
            values[key] = (m.Expected, m.Actual);
        }

        return new ScanResult
        {
            MismatchedCells = mismatched,
            MismatchValues = values,
            Compared = detailed.Compared,
            Skipped = detailed.Skipped,
        };
    }

    /// <summary>
    /// Every loaded reference increments exactly one of compared or skipped, so Compared + Skipped
    /// equals the number of usable CSV rows. Mismatches also count as compared. CSV lines rejected
    /// during loading (bad id, year or value) appear in neither count.
    /// </summary>
    public static DetailedComparisonResult CompareDetailed(
        PlanState plan,
        CoreModel model,
        string csvPath,
        IReadOnlySet<string>? knownDivergentRows = null)
    {
        var refs = LoadCsvReferences(csvPath);
        var (legacyPerType, legacyGlobal) = BuildLegacyIdMaps(model);
        var labelToRowPerType = BuildLabelMaps(model);
        var sheetsByLabel = plan.Sheets.ToDictionary(s => s.Label, s => s, StringComparer.OrdinalIgnoreCase);

        var mismatches = new List<DetailedMismatch>();
        var compared = 0;
        var skipped = 0;

        foreach (var r in refs)
        {
            // Rows from these tabs are dropped before any sheet lookup, even if the plan has a
            // sheet with that label.
            if (CsvTabsMergedVagnSources.Contains(r.Tab))
            {
                skipped++;
                continue;
            }

            var sheet = FindSheet(plan, sheetsByLabel, r.Tab);
            if (sheet is null) { skipped++; continue; }

            // Value157..Value181 on the listed sheet types are skipped before row resolution, so
            // they can never produce a mismatch.
            if (ShouldSkipExcelInputDuplicateCsvRow(r.LegacyId, sheet.SheetTypeId))
            {
                skipped++;
                continue;
            }

            if (ExcelDuplicateFormulaLegacyIds.Contains(r.LegacyId))
            {
                skipped++;
                continue;
            }

            // ResolveVia is carried into the mismatch, where a "label" resolution turns the
            // mismatch into a warning.
            var (rowId, resolveVia) = ResolveRowIdEx(model, legacyPerType, legacyGlobal, labelToRowPerType, r.LegacyId, r.Name, sheet.SheetTypeId);
            if (rowId is null) { skipped++; continue; }

            var rowDef = FindRowDef(model, sheet.SheetTypeId, rowId);

            // When the engine has no cell, a CSV magnitude above 0.5 counts as a mismatch with
            // Actual NaN. For example, 12 gives a mismatch with Diff 12, while 0.3 is treated as
            // empty and skipped.
            if (!plan.Results.Has(sheet.Id, rowId, r.Year))
            {
                if (Math.Abs(r.Value) > 0.5)
                {
                    mismatches.Add(BuildMismatch(r, rowId, resolveVia, actual: double.NaN, knownDivergentRows));
                    compared++;
                }
                else
                {
                    skipped++;
                }
                continue;
            }

            var actual = plan.Results.GetValue(sheet.Id, rowId, r.Year);
            // Absolute tolerance of 0.5: expected 100 passes with actual 100.4 but fails with
            // 100.6.
            if (Math.Abs(actual - r.Value) <= 0.5)
            {
                compared++;
                continue;
            }

            if (rowDef?.Type == "input_formula")
            {
                // The stored cell text is tried as a plain invariant-culture number. If that
                // literal matches the CSV within 0.5, the cell counts as compared even though the
                // computed result differs. Text that is not a bare number fails TryParse and falls
                // through.
                var cellExpr = plan.Cells.Get(sheet.Id, rowId, r.Year);
                if (cellExpr is not null
                    && double.TryParse(cellExpr, System.Globalization.NumberStyles.Float,
                                       System.Globalization.CultureInfo.InvariantCulture, out var exprValue)
                    && Math.Abs(exprValue - r.Value) <= 0.5)
                {
                    compared++;
                    continue;
                }
            }

            // Input rows with no stored cell and an engine value below 0.01 in magnitude are
            // skipped instead of failed. A null rowDef matches neither type, so such rows reach
            // the mismatch step.
            if ((rowDef?.Type is "input" or "input_formula") && Math.Abs(actual) < 0.01 && plan.Cells.Get(sheet.Id, rowId, r.Year) is null)
            {
                skipped++;
                continue;
            }

            mismatches.Add(BuildMismatch(r, rowId, resolveVia, actual, knownDivergentRows));
            compared++;
        }

        return new DetailedComparisonResult
        {
            Mismatches = mismatches,
            Compared = compared,
            Skipped = skipped,
        };
    }

    /// <summary>
    /// Skriver en CSV med alla avvikelser i kolumn-ordning som går att öppna i Excel.
    /// Sortering: Sheet → LegacyId → Year. Avvikelser med NaN i Actual = saknad cell i motorn.
    /// </summary>
    public static void WriteDiffCsv(string path, IEnumerable<DetailedMismatch> mismatches)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(mismatches);

        var rows = new List<string>();
        // The column order here must match the CsvField arguments below.
        rows.Add("Severity,Tab,LegacyId,Name,RowId,ResolveVia,Year,Expected,Actual,Diff");
        foreach (var m in mismatches.OrderBy(m => m.Tab, StringComparer.OrdinalIgnoreCase)
                                    .ThenBy(m => m.LegacyId, StringComparer.OrdinalIgnoreCase)
                                    .ThenBy(m => m.Year))
        {
            // Text fields are quoted, and the numbers are quoted as well because
            // FormatGoldenCsvNumber writes decimal commas. Year stays unquoted. When Actual is
            // NaN, the Actual and Diff columns are left empty rather than written as "0".
            rows.Add(string.Join(",",
                CsvField(m.IsWarning ? "WARN" : "FAIL"),
                CsvField(m.Tab),
                CsvField(m.LegacyId),
                CsvField(m.Name),
                CsvField(m.RowId),
                CsvField(m.ResolveVia),
                m.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CsvField(FormatGoldenCsvNumber(m.Expected)),
                double.IsNaN(m.Actual) ? "" : CsvField(FormatGoldenCsvNumber(m.Actual)),
                double.IsNaN(m.Actual) ? "" : CsvField(FormatGoldenCsvNumber(m.Diff))));
        }
        // Creates the target directory if it is missing, so a fresh output path does not make
        // WriteAllLines throw.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written with a UTF-8 byte-order mark so characters such as å/ä/ö in tab and row names
        // read back consistently.
        File.WriteAllLines(path, rows, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
    }

    private static DetailedMismatch BuildMismatch(
        CsvRef r,
        string rowId,
        string resolveVia,
        double actual,
        IReadOnlySet<string>? knownDivergentRows)
    {
        // A missing cell (NaN) is measured against zero. For example, expected -40 with no engine
        // value gives Diff 40.
        var diff = double.IsNaN(actual)
            ? Math.Abs(r.Value)
            : Math.Abs(actual - r.Value);

        // Only "label" resolutions or row ids in knownDivergentRows become warnings; "legacy_type"
        // and "legacy_global" mismatches are failures unless listed.
        var isWarning = resolveVia == "label" || (knownDivergentRows?.Contains(rowId) ?? false);

        return new DetailedMismatch
        {
            Tab = r.Tab,
            LegacyId = r.LegacyId,
            Name = r.Name,
            RowId = rowId,
            ResolveVia = resolveVia,
            Year = r.Year,
            Expected = r.Value,
            Actual = actual,
            Diff = diff,
            IsWarning = isWarning,
        };
    }

    /// <summary>
    /// Wraps the value in quotes and doubles any inner quote, so a"b becomes "a""b".
    /// </summary>
    private static string CsvField(string value)
        => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    // ------------------------------------------------------------------------
    // Patch — skriv motorns värden tillbaka till Golden CSV
    // ------------------------------------------------------------------------

    /// <summary>
    /// Patcha <c>summa_vagnar</c>-blad i golden-CSV:n: skriver om Value-kolumnen
    /// för rader vars <c>RowId</c> finns i <paramref name="plan"/> med värdet motorn räknat.
    /// </summary>
    public static int PatchSummaVagnarValuesFromPlan(string csvPath, PlanState plan, CoreModel model)
    {
        ArgumentException.ThrowIfNullOrEmpty(csvPath);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);

        // Only the first sheet of type summa_vagnar is patched; a plan without one throws before
        // the file is read.
        var summaVagnar = plan.Sheets.FirstOrDefault(s => s.SheetTypeId == "summa_vagnar")
            ?? throw new InvalidOperationException("Plan saknar bladet summa_vagnar.");

        var (legacyPerType, legacyGlobal) = BuildLegacyIdMaps(model);
        var labelToRowPerType = BuildLabelMaps(model);

        // The whole file is held in memory and rewritten at the end. Lines that are skipped keep
        // their original text byte for byte.
        var lines = File.ReadAllLines(csvPath);
        var patched = 0;

        for (var i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;

            var fields = ParseCsvLine(lines[i]);
            if (fields.Length < 5) continue;

            // Removes a leading U+FEFF so a byte-order mark left in the first field does not stop
            // the tab comparison.
            var tab = fields[0].TrimStart('\uFEFF');
            if (!string.Equals(tab, "Summa vagnar", StringComparison.OrdinalIgnoreCase)) continue;

            var legacyId = fields[1];
            var name = fields[2];
            if (!IsValidLegacyId(legacyId)) continue;

            if (!int.TryParse(fields[3], System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var year))
                continue;

            // Resolution always uses the summa_vagnar sheet type, independent of the tab text once
            // it matched.
            var (rowId, _) = ResolveRowIdEx(model, legacyPerType, legacyGlobal, labelToRowPerType,
                legacyId, name, "summa_vagnar");
            if (rowId is null) continue;
            if (!plan.Results.Has(summaVagnar.Id, rowId, year)) continue;

            // FormatGoldenCsvNumber writes a decimal comma, which LoadCsvReferences turns back
            // into a dot on the next comparison.
            fields[4] = FormatGoldenCsvNumber(plan.Results.GetValue(summaVagnar.Id, rowId, year));

            // Re-serializing quotes every field, so patched lines can differ in quoting from
            // untouched lines.
            lines[i] = FormatCsvLine(fields);
            patched++;
        }

        // The file is rewritten even when nothing was patched.
        File.WriteAllLines(csvPath, lines, new System.Text.UTF8Encoding(true));
        return patched;
    }

    /// <summary>
    /// Patchar gröna celler (där Excel stämde med motorn före ändringen) med nya motorvärden. Returnerar lista med
    /// "Sheet | LegacyId | RowId | År | excel→motor" per skriven cell.
    /// </summary>
    public static List<string> PatchGreenCascadeCellsFromPlan(
        string csvPath,
        PlanState plan,
        CoreModel model,
        string beforeBaselinePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(csvPath);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentException.ThrowIfNullOrEmpty(beforeBaselinePath);

        // Baseline keys are (sheet type id + "|" + sheet label, row id, year) and must match the
        // key built below.
        var baseline = LoadEngineBaseline(beforeBaselinePath);
        var (legacyPerType, legacyGlobal) = BuildLegacyIdMaps(model);
        var labelToRowPerType = BuildLabelMaps(model);
        var sheetsByLabel = plan.Sheets.ToDictionary(s => s.Label, s => s, StringComparer.OrdinalIgnoreCase);

        var lines = File.ReadAllLines(csvPath);
        var patchedLog = new List<string>();

        for (var i = 0; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;

            var fields = ParseCsvLine(lines[i]);
            if (fields.Length < 5) continue;

            var tab = fields[0].TrimStart('\uFEFF');
            var legacyId = fields[1];
            var name = fields[2];

            if (!IsValidLegacyId(legacyId)) continue;
            if (!int.TryParse(fields[3], System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var year))
                continue;

            var sheet = FindSheet(plan, sheetsByLabel, tab);
            if (sheet is null) continue;

            // Excel-dubblettrader ska aldrig skrivas tillbaka.
            if (ShouldSkipExcelInputDuplicateCsvRow(legacyId, sheet.SheetTypeId)) continue;
            if (ExcelDuplicateFormulaLegacyIds.Contains(legacyId)) continue;

            var (rowId, _) = ResolveRowIdEx(model, legacyPerType, legacyGlobal, labelToRowPerType,
                legacyId, name, sheet.SheetTypeId);
            if (rowId is null) continue;
            if (!plan.Results.Has(sheet.Id, rowId, year)) continue;

            // The key format must match the first column of the baseline file: the sheet type id,
            // a pipe, then the sheet label.
            var beforeKey = (sheet.SheetTypeId + "|" + sheet.Label, rowId, year);
            if (!baseline.TryGetValue(beforeKey, out var engineBefore)) continue;

            if (!double.TryParse(fields[4].Replace(",", "."),
                                 System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out var excelBefore))
                continue;
            // A cell is a candidate only if the CSV value agreed with the baseline engine value
            // within 0.5.
            if (Math.Abs(excelBefore - engineBefore) > 0.5) continue;

            var actual = plan.Results.GetValue(sheet.Id, rowId, year);
            // Among candidates, only cells whose engine value has since moved by more than 0.5 are
            // written. For example, CSV 100, baseline 100.2 and current 130 gives a patch to
            // "130", while a current 100.6 is left alone.
            if (Math.Abs(actual - engineBefore) <= 0.5) continue;

            var oldValue = fields[4];
            fields[4] = FormatGoldenCsvNumber(actual);
            lines[i] = FormatCsvLine(fields);
            // The log keeps the original CSV text of the value, not a reformatted number.
            patchedLog.Add($"{tab} | {legacyId} | {rowId} | {year} | {oldValue} → {fields[4]}");
        }

        File.WriteAllLines(csvPath, lines, new System.Text.UTF8Encoding(true));
        return patchedLog;
    }

    /// <summary>
    /// Reads a tab-separated file with columns sheet key, row id, year and value. Blank lines,
    /// lines starting with '#', and lines with fewer than four columns or unparsable numbers are
    /// ignored, and a repeated key keeps the last value.
    /// </summary>
    private static Dictionary<(string, string, int), double> LoadEngineBaseline(string path)
    {
        var dict = new Dictionary<(string, string, int), double>();
        foreach (var line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;
            var parts = line.Split('\t');
            if (parts.Length < 4) continue;
            if (!int.TryParse(parts[2],
                              System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out var year)) continue;
            if (!double.TryParse(parts[3],
                                 System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out var value)) continue;
            dict[(parts[0], parts[1], year)] = value;
        }
        return dict;
    }

    /// <summary>
    /// NaN and infinities become "0". Other values use 15 significant digits in invariant culture
    /// with the dot swapped for a comma, so 1234.5 becomes "1234,5". Exponent forms such as "1E+20"
    /// are returned unchanged, dot included.
    /// </summary>
    private static string FormatGoldenCsvNumber(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return "0";
        var s = v.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
        if (s.Contains('E', StringComparison.OrdinalIgnoreCase)) return s;
        return s.Replace('.', ',');
    }

    private static string FormatCsvLine(string[] fields)
    {
        // Uses the same quoting as CsvField; every field is quoted, including empty ones.
        return string.Join(",", fields.Select(f => "\"" + f.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""));
    }

    // ------------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------------

    private static readonly Dictionary<string, string> TabToSheetType = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Summa AO"] = "summa_ao",
        ["Summa vagnar"] = "summa_vagnar",
    };

    /// <summary>
    /// Sheet types whose Value157..Value181 rows in the golden CSV are skipped
    /// when comparing and patching.
    /// </summary>
    private static readonly HashSet<string> SheetTypesWithExcelInputDuplicateLayer = new(StringComparer.Ordinal)
    {
        "ao", "vagn", "summa_ao", "summa_vagnar", "resultatrakning"
    };

    /// <summary>
    /// Excel-side formula rows that are skipped when comparing and patching.
    /// </summary>
    private static readonly HashSet<string> ExcelDuplicateFormulaLegacyIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "Formula90", "Formula91", "Formula92",
    };

    /// <summary>
    /// Only applies to the listed sheet types and to ids "Value" followed by an integer. Value157
    /// and Value181 are skipped, while Value156, Value182, a bare "Value" or "ValueX" are kept.
    /// </summary>
    private static bool ShouldSkipExcelInputDuplicateCsvRow(string legacyId, string sheetTypeId)
    {
        if (!SheetTypesWithExcelInputDuplicateLayer.Contains(sheetTypeId)) return false;
        if (!legacyId.StartsWith("Value", StringComparison.Ordinal)) return false;
        var numPart = legacyId.AsSpan("Value".Length);
        if (numPart.IsEmpty) return false;
        if (!int.TryParse(numPart, System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out var num)) return false;
        return num >= 157 && num <= 181;
    }

    /// <summary>
    /// Sheet-label i golden CSV:n (Nybyggnation + Underhåll + Avyttring) vars rader
    /// inte jämförs mot motorn.
    /// </summary>
    private static readonly HashSet<string> CsvTabsMergedVagnSources =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Nybyggnation", "Underhåll", "Avyttring"
        };

    /// <summary>
    /// Tabs listed in TabToSheetType resolve to the first plan sheet of that type; any other tab is
    /// looked up by sheet label, ignoring case.
    /// </summary>
    private static SheetInstance? FindSheet(
        PlanState plan,
        Dictionary<string, SheetInstance> sheetsByLabel,
        string csvTab)
    {
        if (TabToSheetType.TryGetValue(csvTab, out var typeId))
            return plan.Sheets.FirstOrDefault(s => s.SheetTypeId == typeId);
        return sheetsByLabel.TryGetValue(csvTab, out var s) ? s : null;
    }

    /// <summary>
    /// Skip(1) drops the header line. The year is parsed with the current culture, and the value
    /// has its comma replaced by a dot, so "1234,5" becomes 1234.5. Blank values and "#ERROR" are
    /// dropped.
    /// </summary>
    private static List<CsvRef> LoadCsvReferences(string csvPath)
    {
        var list = new List<CsvRef>();
        var lines = File.ReadLines(csvPath).Skip(1);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = ParseCsvLine(line);
            if (fields.Length < 5) continue;

            var tab = fields[0];
            var legacyId = fields[1];
            var name = fields[2];
            var yearStr = fields[3];
            var valueStr = fields[4];

            if (!IsValidLegacyId(legacyId)) continue;
            if (!int.TryParse(yearStr, out var year)) continue;

            var normalized = valueStr.Replace(",", ".");
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "#ERROR") continue;
            if (!double.TryParse(normalized, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out var value))
                continue;

            list.Add(new CsvRef(tab, legacyId, name, year, value));
        }
        return list;
    }

    /// <summary>
    /// The prefix checks are case-sensitive, so "value12" is rejected.
    /// </summary>
    private static bool IsValidLegacyId(string id)
        => id.StartsWith("Value", StringComparison.Ordinal)
        || id.StartsWith("Formula", StringComparison.Ordinal)
        || id.StartsWith("Heading", StringComparison.Ordinal);

    /// <summary>
    /// Splits on commas outside quotes and turns doubled quotes inside a quoted field into one
    /// quote. For example, "Summa AO",Value1,"x ""y""",2024,"1,5" gives Summa AO | Value1 | x "y" |
    /// 2024 | 1,5, so a quoted decimal comma stays inside its field.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var i = 0;
        while (i < line.Length)
        {
            if (line[i] == '"')
            {
                i++;
                var sb = new System.Text.StringBuilder();
                while (i < line.Length)
                {
                    if (line[i] == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            sb.Append('"');
                            i += 2;
                        }
                        else
                        {
                            i++;
                            break;
                        }
                    }
                    else
                    {
                        sb.Append(line[i]);
                        i++;
                    }
                }
                fields.Add(sb.ToString());
                if (i < line.Length && line[i] == ',') i++;
            }
            else
            {
                var start = i;
                while (i < line.Length && line[i] != ',') i++;
                fields.Add(line[start..i]);
                if (i < line.Length) i++;
            }
        }
        return [.. fields];
    }

    /// <summary>
    /// Bygg LegacyId → RowId per sheetTypeId, plus en global fallback.
    /// Per-typ ska alltid försökas först i ResolveRowIdEx eftersom samma LegacyId-nummer kan
    /// betyda helt olika rader i AO vs vagnar.
    /// </summary>
    private static (Dictionary<string, Dictionary<string, string>> PerType, Dictionary<string, string> Global)
        BuildLegacyIdMaps(CoreModel model)
    {
        var perType = new Dictionary<string, Dictionary<string, string>>();
        var global = new Dictionary<string, string>();

        foreach (var (sheetTypeId, st) in model.SheetTypes)
        {
            if (st.Sections is null) continue;
            var localMap = new Dictionary<string, string>();
            foreach (var section in st.Sections)
            foreach (var row in section.Rows)
            {
                if (string.IsNullOrEmpty(row.LegacyId)) continue;
                localMap.TryAdd(row.LegacyId, row.Id);
                global.TryAdd(row.LegacyId, row.Id);
            }
            if (localMap.Count > 0) perType[sheetTypeId] = localMap;
        }
        return (perType, global);
    }

    /// <summary>
    /// Sheet types without their own sections borrow the sections of their first AggregatesFrom
    /// type. Heading rows are left out, and a row without a label is keyed by its id.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> BuildLabelMaps(CoreModel model)
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        foreach (var (sheetTypeId, st) in model.SheetTypes)
        {
            var sections = st.Sections;
            if (sections is null && st.AggregatesFrom is { Count: > 0 })
            {
                var parentId = st.AggregatesFrom[0];
                if (model.SheetTypes.TryGetValue(parentId, out var parent))
                    sections = parent.Sections;
            }
            if (sections is null) continue;

            var localMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Första rad med matchande normaliserad etikett vinner alltid.
            foreach (var section in sections)
            foreach (var row in section.Rows)
            {
                if (row.Type == "heading") continue;
                var key = NormalizeLabel(row.Label ?? row.Id);
                localMap.TryAdd(key, row.Id);
            }
            if (localMap.Count > 0) result[sheetTypeId] = localMap;
        }
        return result;
    }

    /// <summary>
    /// Trims, strips trailing brackets, signs and spaces, then lowercases, so " Total (+) " becomes
    /// "total".
    /// </summary>
    private static string NormalizeLabel(string s)
        => s.Trim().TrimEnd('(', ')', '-', '+', ' ').Trim().ToLowerInvariant();

    /// <summary>
    /// Söker raden först i aggregat-källans sektioner och därefter i
    /// <paramref name="sheetTypeId"/>:s egna.
    /// </summary>
    private static RowDefinition? FindRowDef(CoreModel model, string sheetTypeId, string rowId)
    {
        // Returns the first matching row in the source type, then in the type itself. It returns
        // null when neither has the row, in which case the input-type checks in CompareDetailed do
        // not apply.
        var searchType = GetEffectiveSourceType(model, sheetTypeId);

        if (model.SheetTypes.TryGetValue(searchType, out var st) && st.Sections is not null)
        {
            foreach (var section in st.Sections)
            foreach (var row in section.Rows)
            {
                if (row.Id == rowId) return row;
            }
        }

        if (searchType != sheetTypeId
            && model.SheetTypes.TryGetValue(sheetTypeId, out var stCurrent)
            && stCurrent.Sections is not null)
        {
            foreach (var section in stCurrent.Sections)
            foreach (var row in section.Rows)
            {
                if (row.Id == rowId) return row;
            }
        }

        return null;
    }

    /// <summary>
    /// Slår upp RowId för en legacy-ref: först per-typ LegacyId (med dual-face-korrigering
    /// för ao/vagn), sedan radetikett och sist global LegacyId.
    /// </summary>
    private static (string? RowId, string ResolveVia) ResolveRowIdEx(
        CoreModel model,
        Dictionary<string, Dictionary<string, string>> legacyPerType,
        Dictionary<string, string> legacyGlobal,
        Dictionary<string, Dictionary<string, string>> labelToRowPerType,
        string legacyId,
        string csvName,
        string sheetTypeId)
    {
        // ResolveVia is "legacy_type", "label", "legacy_global" or "none", and "none" always comes
        // with a null row id. The global step uses the original legacyId, not the dual-face mapped
        // one.
        var dataSourceType = GetEffectiveSourceType(model, sheetTypeId);

        // ---- 0. Dual-face korrigering för AO/vagn ----
        // För ao/vagn slås den kanoniska LegacyId:n upp. Detta måste ske före legacyPerType-uppslag.
        var lookupLegacyId = legacyId;
        // The mapping only applies when the effective source type is ao or vagn, compared without
        // case; for other types the CSV id is used unchanged.
        if (LegacyDualFaceImport.CompactToCanonicalLegacyId.TryGetValue(legacyId, out var faceTarget))
        {
            if (string.Equals(dataSourceType, "ao", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dataSourceType, "vagn", StringComparison.OrdinalIgnoreCase))
            {
                lookupLegacyId = faceTarget;
            }
        }

        // 1. Per-typ LegacyId-uppslag — sätts primärt eftersom samma nummer kan vara olika rader
        //    per sheetTypeId (AO vs vagnar).
        if (legacyPerType.TryGetValue(sheetTypeId, out var typeMap)
            && typeMap.TryGetValue(lookupLegacyId, out var typedRowId))
            return (typedRowId, "legacy_type");

        // Försök även aggregat-källans egen typ om sheetTypeId skilde sig (Summa AO → ao, etc.)
        if (!string.Equals(dataSourceType, sheetTypeId, StringComparison.OrdinalIgnoreCase)
            && legacyPerType.TryGetValue(dataSourceType, out var aggTypeMap)
            && aggTypeMap.TryGetValue(lookupLegacyId, out var aggRowId))
            return (aggRowId, "legacy_type");

        // 2. Etikett-baserad per-typ — handlar om Excel och motor delar etikett men inte LegacyId.
        var norm = NormalizeLabel(csvName);
        // An empty normalized name skips the label step entirely, so it cannot match an empty key.
        if (norm.Length > 0)
        {
            if (labelToRowPerType.TryGetValue(dataSourceType, out var lt)
                && lt.TryGetValue(norm, out var byLabelType))
                return (byLabelType, "label");
            if (!string.Equals(dataSourceType, sheetTypeId, StringComparison.OrdinalIgnoreCase)
                && labelToRowPerType.TryGetValue(sheetTypeId, out var ltself)
                && ltself.TryGetValue(norm, out var byLabelSelf))
                return (byLabelSelf, "label");
        }

        // 3. Global LegacyId-fallback för LegacyId som bara finns i annan typ.
        if (legacyGlobal.TryGetValue(legacyId, out var globalRowId))
            return (globalRowId, "legacy_global");

        return (null, "none");
    }

    /// <summary>
    /// Returns the first AggregatesFrom entry if there is one. An unknown or non-aggregating type
    /// id is returned unchanged.
    /// </summary>
    private static string GetEffectiveSourceType(CoreModel model, string sheetTypeId)
    {
        if (model.SheetTypes.TryGetValue(sheetTypeId, out var st)
            && st.AggregatesFrom is { Count: > 0 } agg)
            return agg[0];
        return sheetTypeId;
    }
}
