/*
 * Moves a plan's fiscal horizon and keeps its stored cells consistent with the new years. Advance
 * recalculates the plan first and collects every seed into one list before it changes anything. It
 * then deletes the two oldest years, writes the seeds in list order so later entries for the same
 * cell win, slides bottom user-block columns, and moves the plan's FirstYear and NrOfYears last.
 * AddTrailingYears and RemoveTrailingYears only change the end of the horizon. AddTrailingYears
 * chains copies one year at a time, and RemoveTrailingYears deletes cells and comments for the
 * dropped years. All three finish with ClampYearSettings, so year-pointing settings stay inside
 * the new horizon.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Budget-year advance (byt redovisningsår): shift display years forward one fiscal year and seed
/// the new first year with prior-year values. Delete stranded table cells for years no longer on
/// the horizon. An optional trailing year copies the last year's inputs into a new forecast column
/// when the horizon had more than one year.
/// </summary>
public static partial class BudgetYearAdvancer
{
    /// <summary>
    /// Counts here are per write or removal. SeededCellCount rises for every collected entry, so
    /// two entries for one cell count twice. AddedTrailingYear is true only when the caller asked
    /// for a trailing year; a single-year plan that keeps its count without that request reports
    /// false.
    /// </summary>
    public sealed record Result(
        int OldFirstYear,
        int NewFirstYear,
        int NewNrOfYears,
        int DeletedCellCount,
        int DeletedCommentCount,
        int SeededCellCount,
        int ShiftedVagnBaseYears,
        bool AddedTrailingYear);

    /// <summary>
    /// AddTrailingYears always reports zero deletions and RemoveTrailingYears always reports zero
    /// seeded cells; only the opposite counters carry data.
    /// </summary>
    public sealed record HorizonChangeResult(
        int OldNrOfYears,
        int NewNrOfYears,
        int DeletedCellCount,
        int DeletedCommentCount,
        int SeededCellCount);

    /// <summary>Plans are limited to 200 years.</summary>
    public const int MaxPlanYears = 200;

    /// <summary>
    /// Sheet-type ids, matched case-insensitively, whose stored inputs are copied forward into a
    /// new trailing year. Sheets of any other type get no such copies, though rate curves are
    /// copied separately.
    /// </summary>
    private static readonly HashSet<string> TrailingYearTkrSheetTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "ao", "vagn", "balansrakning", "resultatrakning", "skatteberakning",
    };

    /// <summary>
    /// Detects an absolute <c>YEAR(yyyy,</c> formula reference in a value.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"YEAR\s*\(\s*(\d{4})\s*,", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex AbsoluteYearFormulaRegex();

    /// <summary>
    /// Counts plan cells and right/bottom user-block cells whose value embeds an absolute
    /// <c>YEAR(yyyy,</c> reference.
    /// </summary>
    public static int CountAbsoluteYearFormulaReferences(PlanState plan)
    {
        // The count is per cell, not per match, so a value holding two YEAR(yyyy, references adds
        // one. Only plan cells and the right and bottom user blocks are scanned.
        ArgumentNullException.ThrowIfNull(plan);
        var count = 0;

        foreach (var (_, _, _, value) in plan.Cells.GetAll())
        {
            if (ContainsAbsoluteYearFormula(value)) count++;
        }

        foreach (var sheet in plan.Sheets)
        {
            // A sheet without user blocks, or with only one of the two blocks, is skipped for the
            // missing parts rather than failing.
            if (sheet.UserBlocks is null) continue;
            foreach (var block in new[] { sheet.UserBlocks.Right, sheet.UserBlocks.Bottom })
            {
                if (block is null) continue;
                foreach (var cell in block.Cells)
                {
                    if (ContainsAbsoluteYearFormula(cell.Value)) count++;
                }
            }
        }

        return count;
    }

    public static bool ContainsAbsoluteYearFormula(string? value)
    {
        // The pattern needs YEAR, optional spaces, an opening parenthesis, exactly four digits and
        // a comma, in any letter case. For example "year( 2024 ," matches, while "YEAR(24," and
        // "YEAR(A1," do not.
        if (string.IsNullOrWhiteSpace(value)) return false;
        return AbsoluteYearFormulaRegex().IsMatch(value);
    }

    public static Result Advance(
        PlanState plan,
        CoreModel model,
        bool addTrailingYear,
        Action<string>? onProgress = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);

        // Zero or negative year counts are rejected before any state is touched, so a failed call
        // leaves the plan unchanged.
        if (plan.Settings.NrOfYears < 1)
            throw new InvalidOperationException("Planen har inga år att flytta.");

        var oldFirst = plan.Settings.FirstYear;
        var newFirst = oldFirst + 1;
        // Cells and comments are deleted for both oldFirst - 1 and oldFirst. With FirstYear 2024
        // that removes 2023 and 2024, while balance-sheet openings for 2024 are rewritten
        // afterwards from the seed list.
        var deleteStart = oldFirst - 1;
        // With two or more years the new first year's seeds come from the old second year's
        // values. For 2024 with 3 years, newFirst and valueSourceYear are both 2025. A single-year
        // plan has no second year, so it reads from 2024.
        var valueSourceYear = plan.Settings.NrOfYears >= 2 ? newFirst : oldFirst;
        var oldNrOfYears = plan.Settings.NrOfYears;

        // A single-year plan keeps its year count rather than shrinking to zero.
        var addBecauseSingle = oldNrOfYears <= 1;
        var effectiveAddTrailing = addTrailingYear || addBecauseSingle;
        // Without a trailing year the end year stays fixed. For 2024 with 3 years, the plan
        // becomes 2025 with 2 years. With one, the count stays 3 and the horizon becomes 2025 to
        // 2027.
        var newNrOfYears = effectiveAddTrailing ? oldNrOfYears : oldNrOfYears - 1;

        onProgress?.Invoke("Byter budgetår — beräknar före byte…");
        // Every collector below reads computed values from plan.Results, so the plan is
        // recalculated first while it still has its old FirstYear and cells.
        var engine = new FormulaEngine(model);
        engine.Recalculate(plan, year => onProgress?.Invoke($"Byter budgetår — beräknar {year}…"));

        onProgress?.Invoke("Byter budgetår — flyttar värden…");

        // All seeds are gathered from pre-change state before any delete or write. The order of
        // the collector calls matters: the skuld_ib adjustment drops skuld_ib entries already
        // collected for AO sheets, and on duplicates the entry written last wins.
        var desired = new List<(string sheetId, string rowId, int year, string value)>();
        CollectAoSeeds(plan, model, valueSourceYear, newFirst, desired);
        CollectVagnSeeds(plan, model, oldFirst, valueSourceYear, newFirst, desired);
        CollectBalansrakningSeeds(plan, model, oldFirst, valueSourceYear, newFirst, desired);
        AdjustAoSkuldIbToMatchBrClosingDebt(plan, oldFirst, newFirst, desired);
        CollectSkatteberakningPreservedInputs(plan, model, oldFirst, newFirst, desired);

        // Because effectiveAddTrailing includes addTrailingYear, this equals addTrailingYear. A
        // single-year plan without the request keeps its year count, but it gets no copies into a
        // new last year.
        var addTrailing = effectiveAddTrailing && addTrailingYear;
        var oldLast = 0;
        var newLast = 0;
        if (addTrailing)
        {
            // For 2024 with 3 years, oldLast is 2026 and newLast is 2027. For a single-year plan,
            // oldLast equals FirstYear, so the TKR copy returns at once and only rate curves are
            // copied.
            oldLast = oldFirst + oldNrOfYears - 1;
            newLast = oldLast + 1;
            CollectTrailingYearTkrCopies(plan, model, oldLast, newLast, desired);
            CollectTrailingYearRateCurveCopies(plan, oldLast, newLast, desired);
        }

        // Deletion must come after collection, because collectors read cells in these years. It
        // must also come before writing, or the balance-sheet openings seeded into oldFirst would
        // be erased again.
        var deletedCells = RemoveAllForYears(plan.Cells, deleteStart, oldFirst);
        var deletedComments = RemoveAllForYears(plan.CellComments, deleteStart, oldFirst);

        var seeded = 0;
        // Entries are written in list order through Set, so a later entry for the same sheet, row
        // and year overwrites an earlier one.
        foreach (var (sheetId, rowId, year, value) in desired)
        {
            plan.Cells.Set(sheetId, rowId, year, value);
            seeded++;
        }

        // Bottom blocks lose their second column. When the year count is kept, a column is
        // appended at the end; when the count shrinks by one, the block shrinks by one as well.
        SlideBottomUserBlocks(plan, restoreColumnAtEnd: effectiveAddTrailing);

        var shifted = 0;
        foreach (var sheet in plan.Sheets)
        {
            // Only vagn sheets that started at the old first year move their start. Sheets with a
            // later StartYear keep it, matching CollectVagnSeeds, which seeds only the same
            // sheets.
            if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
                || sheet.StartYear != oldFirst)
            {
                continue;
            }

            sheet.StartYear = newFirst;
            shifted++;

            // Investment-parameter sync runs after StartYear is changed, so an active provider
            // sees the new start year.
            if (plan.InvestmentParametersBySheet.TryGetValue(sheet.Id, out var ip) && ip.IsActive)
                InvestmentParametersProviderManager.SyncForSheet(plan, sheet.Id);
        }

        // Settings change last because CollectAoSeeds and CollectTrailingYearTkrCopies read
        // plan.Settings.FirstYear and expect the old value.
        plan.Settings.FirstYear = newFirst;
        plan.Settings.NrOfYears = newNrOfYears;
        ClampYearSettings(plan);

        return new Result(
            oldFirst,
            plan.Settings.FirstYear,
            plan.Settings.NrOfYears,
            deletedCells,
            deletedComments,
            seeded,
            shifted,
            addTrailing);
    }

    /// <summary>
    /// Tax input cells re-seeded one year forward: base-year-only inputs keep their stored value,
    /// and forecast <c>_ib</c> rows take the prior year's matching <c>_ub</c> result when available.
    /// </summary>
    private static void CollectSkatteberakningPreservedInputs(
        PlanState plan,
        CoreModel model,
        int oldFirst,
        int newFirst,
        List<(string sheetId, string rowId, int year, string value)> seeds)
    {
        // Seeds for new first year come from stored inputs at oldFirst or from oldFirst results;
        // nothing is read from valueSourceYear here.
        foreach (var sheet in plan.Sheets)
        {
            if (!string.Equals(sheet.SheetTypeId, "skatteberakning", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var row in EnumerateRows(model, "skatteberakning"))
            {
                if (!IsSeedableInputRow(row))
                {
                    continue;
                }

                // Base-year-only rows copy the raw stored text, which may be a formula, and do not
                // take the computed value.
                if (row.BaseYearOnly)
                {
                    var baseRaw = plan.Cells.Get(sheet.Id, row.Id, oldFirst);
                    if (!string.IsNullOrWhiteSpace(baseRaw))
                        seeds.Add((sheet.Id, row.Id, newFirst, baseRaw));
                    continue;
                }

                // After this filter, only input_formula rows without SubsequentInput reach the IB
                // handling.
                if (row.SubsequentInput || row.Type != "input_formula")
                    continue;

                // The last three characters are swapped, so a row "x_ib" pairs with "x_ub". Rows
                // without the _ib suffix skip straight to the raw copy.
                var counterpart = row.Id.EndsWith("_ib", StringComparison.Ordinal)
                    ? row.Id[..^3] + "_ub"
                    : null;
                // The old first year's closing result becomes the new opening. This happens when
                // that result has no error and either the closing row has stored or nonzero data,
                // or the opening row had its own stored input. Otherwise the stored opening text
                // is carried over as is.
                if (counterpart is not null
                    && TryFormatResult(plan, sheet.Id, counterpart, oldFirst, out var seed)
                    && (ShouldSeedFromResult(plan, sheet.Id, counterpart, oldFirst, oldFirst - 1)
                        || !string.IsNullOrWhiteSpace(plan.Cells.Get(sheet.Id, row.Id, oldFirst))))
                {
                    seeds.Add((sheet.Id, row.Id, newFirst, seed));
                    continue;
                }

                var raw = plan.Cells.Get(sheet.Id, row.Id, oldFirst);
                if (!string.IsNullOrWhiteSpace(raw))
                    seeds.Add((sheet.Id, row.Id, newFirst, raw));
            }
        }
    }

    /// <summary>
    /// Copy the outgoing last year's TKR sheet inputs into the new trailing year.
    /// </summary>
    private static void CollectTrailingYearTkrCopies(
        PlanState plan,
        CoreModel model,
        int oldLast,
        int newLast,
        List<(string sheetId, string rowId, int year, string value)> seeds)
    {
        // When the last year is also the first year, nothing is copied. This covers a single-year
        // Advance and the first step of AddTrailingYears on a single-year plan.
        if (oldLast == plan.Settings.FirstYear)
            return;

        foreach (var sheet in plan.Sheets)
        {
            if (!TrailingYearTkrSheetTypes.Contains(sheet.SheetTypeId))
                continue;

            foreach (var row in EnumerateRows(model, sheet.SheetTypeId))
            {
                // Stored text is copied, not results. Base-year-only rows and ao/vagn forecast
                // rows driven by a rate curve are left out, so those new-year cells stay empty.
                if (IsSeedableInputRow(row)
                    && !row.BaseYearOnly
                    && !IsCurveDrivenForecastRow(plan, sheet, row))
                {
                    var raw = plan.Cells.Get(sheet.Id, row.Id, oldLast);
                    if (!string.IsNullOrWhiteSpace(raw))
                        seeds.Add((sheet.Id, row.Id, newLast, raw));
                }
            }
        }
    }

    /// <summary>Copy the last year's rate-curve values into the new trailing year.</summary>
    private static void CollectTrailingYearRateCurveCopies(
        PlanState plan,
        int oldLast,
        int newLast,
        List<(string sheetId, string rowId, int year, string value)> seeds)
    {
        // Every rate-curve row is read from the fixed sheet id "__procentkurvor__". Empty or blank
        // values are not copied.
        foreach (var curve in plan.RateCurves.Rows)
        {
            var raw = plan.Cells.Get("__procentkurvor__", curve.Id, oldLast);
            if (!string.IsNullOrWhiteSpace(raw))
                seeds.Add(("__procentkurvor__", curve.Id, newLast, raw));
        }
    }

    private static bool IsCurveDrivenForecastRow(PlanState plan, SheetInstance sheet, RowDefinition row)
    {
        // This is true only for ao and vagn sheets, and only for input_formula rows with a
        // rate-curve type and SubsequentInput. A row the plan marks as plain input is excluded, so
        // its stored value is still copied.
        if (row.Type != "input_formula" || string.IsNullOrEmpty(row.RateCurveType) || !row.SubsequentInput)
            return false;
        if (string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
            && plan.IsAoRowPlainInput(sheet.Id, row.Id))
        {
            return false;
        }

        if (string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
            && plan.IsVagnRowPlainInput(sheet.Id, row.Id))
        {
            return false;
        }

        return string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase);
    }

    private static void CollectAoSeeds(
        PlanState plan,
        CoreModel model,
        int valueSourceYear,
        int newFirst,
        List<(string sheetId, string rowId, int year, string value)> seeds)
    {
        foreach (var sheet in plan.Sheets)
        {
            if (!string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var row in EnumerateRows(model, "ao"))
            {
                if (!IsSeedableInputRow(row))
                    continue;
                // skuld_ib is left to AdjustAoSkuldIbToMatchBrClosingDebt, which sets it for every
                // AO sheet.
                if (string.Equals(row.Id, "skuld_ib", StringComparison.Ordinal))
                    continue;

                // plan.Settings.FirstYear is still the old first year here. Base-year-only rows
                // therefore read oldFirst, and the others read valueSourceYear.
                var readYear = row.BaseYearOnly ? plan.Settings.FirstYear : valueSourceYear;
                if (!ShouldSeedFromResult(plan, sheet.Id, row.Id, readYear, plan.Settings.FirstYear))
                    continue;

                // The computed result is written as a number, so a formula in the source cell
                // becomes a fixed value in the new first year.
                if (TryFormatResult(plan, sheet.Id, row.Id, readYear, out var seed))
                    seeds.Add((sheet.Id, row.Id, newFirst, seed));
            }
        }
    }

    private static void CollectVagnSeeds(
        PlanState plan,
        CoreModel model,
        int oldFirst,
        int valueSourceYear,
        int newFirst,
        List<(string sheetId, string rowId, int year, string value)> seeds)
    {
        foreach (var sheet in plan.Sheets)
        {
            if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
                || sheet.StartYear != oldFirst)
            {
                continue;
            }

            foreach (var row in EnumerateRows(model, "vagn"))
            {
                if (!IsSeedableInputRow(row))
                    continue;

                // kr/m² is inflated from the stored old first-year value by the row's rate curve.
                if (IsVagnKrPerSqmRow(plan, sheet, row))
                {
                    // The stored text is tried first as invariant and then as current-culture
                    // number. Empty or unparsable text produces no seed, so the new first year's
                    // cell stays empty after the old year is deleted.
                    var rawKrPerSqm = plan.Cells.Get(sheet.Id, row.Id, oldFirst);
                    if (string.IsNullOrWhiteSpace(rawKrPerSqm)
                        || !(double.TryParse(rawKrPerSqm.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var kr)
                            || double.TryParse(rawKrPerSqm.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out kr)))
                    {
                        continue;
                    }

                    var inflation = 0d;
                    if (!string.IsNullOrEmpty(row.RateCurveType))
                    {
                        inflation = RateCurvePercent.GetPercentForRowYear(
                            plan,
                            sheet.Id,
                            row.Id,
                            row.RateCurveType!,
                            valueSourceYear);
                    }

                    // The percent is taken at valueSourceYear. For example, 1000 kr with a 2
                    // percent rate gives 1000 × 1.02 = 1020. With no rate-curve type, the
                    // inflation is 0 and the value is copied unchanged.
                    seeds.Add((sheet.Id, row.Id, newFirst, FormatNumber(kr * (1 + inflation / 100.0))));
                    continue;
                }

                // A stored input value wins outright over the computed result.
                if (row.Type == "input")
                {
                    var presetSeed = plan.Cells.Get(sheet.Id, row.Id, oldFirst);
                    if (!string.IsNullOrWhiteSpace(presetSeed))
                    {
                        seeds.Add((sheet.Id, row.Id, newFirst, presetSeed));
                        continue;
                    }
                }

                // Base-year-only rows read oldFirst results, and the others read valueSourceYear.
                // Both fall back to a stored oldFirst cell in ShouldSeedFromResult.
                var readYear = row.BaseYearOnly ? oldFirst : valueSourceYear;
                if (!ShouldSeedFromResult(plan, sheet.Id, row.Id, readYear, oldFirst))
                    continue;

                if (TryFormatResult(plan, sheet.Id, row.Id, readYear, out var seed))
                    seeds.Add((sheet.Id, row.Id, newFirst, seed));
            }
        }
    }

    /// <summary>
    /// Sets <c>skuld_ib</c> for the new first year so the AO opening debt matches the BR closing
    /// debt (<c>langfristiga_skulder</c>) of the old first year.
    /// </summary>
    private static void AdjustAoSkuldIbToMatchBrClosingDebt(
        PlanState plan,
        int oldFirst,
        int newFirst,
        List<(string sheetId, string rowId, int year, string value)> seeds)
    {
        // Only the first balance sheet found is used. Without one, no skuld_ib seeds are changed.
        var br = plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.SheetTypeId, "balansrakning", StringComparison.OrdinalIgnoreCase));
        if (br is null)
            return;

        var brClosingDebt = plan.Results.GetValue(br.Id, "langfristiga_skulder", oldFirst);
        var allAo = plan.Sheets
            .Where(s => string.Equals(s.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (allAo.Count == 0)
            return;

        // Any earlier skuld_ib seeds for AO sheets are superseded by the apportionment below.
        seeds.RemoveAll(s => string.Equals(s.rowId, "skuld_ib", StringComparison.Ordinal)
            && allAo.Any(a => string.Equals(a.Id, s.sheetId, StringComparison.Ordinal)));

        // Every AO that does not summera carries its old closing debt as IB.
        var summerandeAo = allAo.Where(a => a.Summera).ToList();
        // If no AO sheet is marked Summera, the first AO sheet takes the remainder role.
        if (summerandeAo.Count == 0)
        {
            summerandeAo = allAo.Take(1).ToList();
        }

        foreach (var ao in allAo)
        {
            if (summerandeAo.Any(a => ReferenceEquals(a, ao)))
                continue;

            // Each AO sheet not in the remainder group takes its own skuld_ub at oldFirst as its
            // new opening debt.
            var closingDebt = plan.Results.GetValue(ao.Id, "skuld_ub", oldFirst);
            seeds.Add((ao.Id, "skuld_ib", newFirst, FormatNumber(closingDebt)));
        }

        // The last summerande AO takes the remainder of the BR closing debt.
        var runningSum = 0d;
        // Example: BR closing debt 1000, with remainder-group sheets A (ub 300) and B last (ub
        // 500). A gets 300 and B gets 1000 − 300 = 700. Only earlier sheets in this group are
        // subtracted; debts given to the other AO sheets above are not.
        for (var i = 0; i < summerandeAo.Count; i++)
        {
            var ao = summerandeAo[i];
            double ibValue;
            if (i < summerandeAo.Count - 1)
            {
                ibValue = plan.Results.GetValue(ao.Id, "skuld_ub", oldFirst);
                runningSum += ibValue;
            }
            else
            {
                ibValue = brClosingDebt - runningSum;
            }

            seeds.Add((ao.Id, "skuld_ib", newFirst, FormatNumber(ibValue)));
        }
    }

    private static void CollectBalansrakningSeeds(
        PlanState plan,
        CoreModel model,
        int oldFirst,
        int valueSourceYear,
        int newFirst,
        List<(string sheetId, string rowId, int year, string value)> seeds)
    {
        // The old first year's result is kept in that year as the opening for the new horizon.
        var openingYear = oldFirst;

        foreach (var sheet in plan.Sheets)
        {
            if (!string.Equals(sheet.SheetTypeId, "balansrakning", StringComparison.OrdinalIgnoreCase))
                continue;

            foreach (var row in EnumerateRows(model, "balansrakning"))
            {
                if (!IsSeedableInputRow(row))
                    continue;

                // Rows with stored data or a nonzero result at oldFirst keep that computed value
                // in oldFirst as a fixed number. Advance writes it after the old-year deletion, so
                // it survives outside the new horizon.
                if (ShouldSeedFromResult(plan, sheet.Id, row.Id, oldFirst, oldFirst - 1)
                    && TryFormatResult(plan, sheet.Id, row.Id, oldFirst, out var openingSeed))
                {
                    seeds.Add((sheet.Id, row.Id, openingYear, openingSeed));
                }

                // Only pure input rows also get a value for the new first year. input_formula rows
                // get just the opening in oldFirst.
                if (row.Type != "input"
                    || !ShouldSeedFromResult(plan, sheet.Id, row.Id, valueSourceYear, oldFirst))
                {
                    continue;
                }

                if (TryFormatResult(plan, sheet.Id, row.Id, valueSourceYear, out var seed))
                    seeds.Add((sheet.Id, row.Id, newFirst, seed));
            }
        }
    }

    internal static bool IsVagnKrPerSqmRow(PlanState plan, SheetInstance sheet, RowDefinition row)
    {
        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return false;
        if (row.Type != "input_formula" || string.IsNullOrEmpty(row.RateCurveType) || !row.SubsequentInput)
            return false;
        // A row marked as plain input is copied as a stored value by the general path instead of
        // being inflated.
        if (plan.IsVagnRowPlainInput(sheet.Id, row.Id))
            return false;

        return true;
    }

    private static bool IsSeedableInputRow(RowDefinition row) =>
        row.Type is "input" or "input_formula";

    private static IEnumerable<RowDefinition> EnumerateRows(CoreModel model, string sheetTypeId)
    {
        // An unknown sheet type, or one with no sections, yields no rows, so the collectors skip
        // it silently.
        if (!model.SheetTypes.TryGetValue(sheetTypeId, out var sheetType))
            yield break;

        if (sheetType.Sections is null)
            yield break;

        foreach (var section in sheetType.Sections)
        {
            foreach (var row in section.Rows)
                yield return row;
        }
    }

    private static bool ShouldSeedFromResult(
        PlanState plan,
        string sheetId,
        string rowId,
        int primaryYear,
        int secondaryYear)
    {
        // A stored cell in either year makes the row seedable, even when the result is zero or an
        // error; TryFormatResult still rejects errors later.
        if (!string.IsNullOrWhiteSpace(plan.Cells.Get(sheetId, rowId, primaryYear)))
            return true;

        if (!string.IsNullOrWhiteSpace(plan.Cells.Get(sheetId, rowId, secondaryYear)))
            return true;

        // Without stored text, only an error-free result above 1e-12 in absolute value counts.
        // This keeps rows that were empty and computed to zero from being filled with "0".
        var cached = plan.Results.Get(sheetId, rowId, primaryYear);
        return cached.Error == CellError.None && Math.Abs(cached.Value) > 1e-12;
    }

    private static bool TryFormatResult(
        PlanState plan,
        string sheetId,
        string rowId,
        int year,
        out string text)
    {
        var cached = plan.Results.Get(sheetId, rowId, year);
        // On an error result, the out text is empty and callers add no seed.
        if (cached.Error != CellError.None)
        {
            text = "";
            return false;
        }

        text = FormatNumber(cached.Value);
        return true;
    }

    /// <summary>
    /// G15 with the invariant culture always uses a dot. It also trims binary noise: 0.1 + 0.2,
    /// stored as 0.30000000000000004, is written as "0.3".
    /// </summary>
    private static string FormatNumber(double value) =>
        value.ToString("G15", CultureInfo.InvariantCulture);

    private static void ClampYearSettings(PlanState plan)
    {
        var years = plan.Settings.Years.ToList();
        if (years.Count == 0)
            return;

        // A finance start year of zero, or one outside the horizon, is moved to the first year.
        // For Dupont, zero is left as is, and only a nonzero year outside the horizon is reset.
        if (plan.Settings.FinansieringStartYear == 0 || !years.Contains(plan.Settings.FinansieringStartYear))
            plan.Settings.FinansieringStartYear = years[0];

        if (plan.Settings.DupontSelectedYear != 0 && !years.Contains(plan.Settings.DupontSelectedYear))
            plan.Settings.DupontSelectedYear = years[0];
    }

    private static int RemoveAllForYears(CellStore store, params int[] years)
    {
        // Duplicate years collapse in the set. Enumeration runs over a list snapshot, so Remove
        // calls do not change the sequence being walked, and only removals that report true are
        // counted.
        var yearSet = years.ToHashSet();
        var removed = 0;
        foreach (var (sheetId, rowId, year, _) in store.GetAll().ToList())
        {
            if (!yearSet.Contains(year))
                continue;
            if (store.Remove(sheetId, rowId, year))
                removed++;
        }

        return removed;
    }

    private static int RemoveAllForYears(CellCommentStore store, params int[] years)
    {
        var yearSet = years.ToHashSet();
        var removed = 0;
        foreach (var (sheetId, rowId, year, _) in store.GetAll().ToList())
        {
            if (!yearSet.Contains(year))
                continue;
            if (store.Remove(sheetId, rowId, year))
                removed++;
        }

        return removed;
    }

    private static void SlideBottomUserBlocks(PlanState plan, bool restoreColumnAtEnd)
    {
        foreach (var sheet in plan.Sheets)
        {
            var bottom = sheet.UserBlocks?.Bottom;
            // Blocks with one column or fewer are left alone, so the first column is never removed
            // here.
            if (bottom is null || bottom.ColCount <= 1)
                continue;

            // If removal fails, no column is appended, so the block's column count stays
            // unchanged.
            if (!UserBlockEditor.RemoveColumn(bottom, 2) || !restoreColumnAtEnd)
                continue;

            UserBlockEditor.AddColumn(bottom);
        }
    }

    /// <summary>
    /// Grow the horizon: append trailing forecast years with TKR/curve carry-over
    /// (same column pattern as year advancement).
    /// </summary>
    public static HorizonChangeResult AddTrailingYears(PlanState plan, CoreModel model, int count)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);

        if (count < 1)
            throw new ArgumentOutOfRangeException(nameof(count), "Antal nya år måste vara minst 1.");

        if (plan.Settings.NrOfYears < 1)
            throw new InvalidOperationException("Planen har inga år att utöka.");

        var oldNrOfYears = plan.Settings.NrOfYears;
        // Example: with 198 years, adding 3 throws, and the message says at most 2 can be added.
        if (oldNrOfYears + count > MaxPlanYears)
        {
            throw new InvalidOperationException(
                $"Planen får högst {MaxPlanYears} år (nu {oldNrOfYears}, kan lägga till högst {MaxPlanYears - oldNrOfYears}).");
        }

        var oldLast = plan.Settings.FirstYear + oldNrOfYears - 1;
        var seeded = 0;

        // Each year's copies are written before the next iteration, so year n+1 reads the values
        // just written into year n. For a single-year plan, the first step copies only rate
        // curves, because oldLastBefore equals FirstYear.
        for (var i = 1; i <= count; i++)
        {
            var oldLastBefore = oldLast + i - 1;
            var newLast = oldLast + i;
            var tail = new List<(string sheetId, string rowId, int year, string value)>();
            CollectTrailingYearTkrCopies(plan, model, oldLastBefore, newLast, tail);
            CollectTrailingYearRateCurveCopies(plan, oldLastBefore, newLast, tail);
            foreach (var (sheetId, rowId, year, value) in tail)
            {
                plan.Cells.Set(sheetId, rowId, year, value);
                seeded++;
            }
        }

        plan.Settings.NrOfYears = oldNrOfYears + count;
        // One column is appended to each non-empty bottom block per added year, matching the new
        // year count.
        GrowBottomUserBlocks(plan, count);
        ClampYearSettings(plan);

        return new HorizonChangeResult(
            oldNrOfYears,
            plan.Settings.NrOfYears,
            DeletedCellCount: 0,
            DeletedCommentCount: 0,
            SeededCellCount: seeded);
    }

    /// <summary>
    /// Shrink the horizon: remove trailing forecast years and their cell storage.
    /// </summary>
    public static HorizonChangeResult RemoveTrailingYears(PlanState plan, int count)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (count < 1)
            throw new ArgumentOutOfRangeException(nameof(count), "Antal år att ta bort måste vara minst 1.");

        if (plan.Settings.NrOfYears < 1)
            throw new InvalidOperationException("Planen har inga år att ta bort.");

        var oldNrOfYears = plan.Settings.NrOfYears;
        if (oldNrOfYears - count < 1)
        {
            throw new InvalidOperationException(
                $"Minst ett år måste finnas kvar (nu {oldNrOfYears}, kan ta bort högst {oldNrOfYears - 1}).");
        }

        // Example: FirstYear 2024 with 5 years and count 2 gives first 2027, so 2027 and 2028 are
        // cleared.
        var first = plan.Settings.FirstYear + oldNrOfYears - count;
        var years = Enumerable.Range(first, count).ToArray();
        var deletedCells = RemoveAllForYears(plan.Cells, years);
        var deletedComments = RemoveAllForYears(plan.CellComments, years);

        plan.Settings.NrOfYears = oldNrOfYears - count;
        // Columns are removed from the end. At least one column is always kept, even when count is
        // larger than the columns that can be removed.
        ShrinkBottomUserBlocks(plan, count);
        ClampYearSettings(plan);

        return new HorizonChangeResult(
            oldNrOfYears,
            plan.Settings.NrOfYears,
            deletedCells,
            deletedComments,
            SeededCellCount: 0);
    }

    private static void GrowBottomUserBlocks(PlanState plan, int count)
    {
        if (count <= 0)
            return;

        foreach (var sheet in plan.Sheets)
        {
            var bottom = sheet.UserBlocks?.Bottom;
            if (bottom is null || bottom.ColCount <= 0)
                continue;

            for (var i = 0; i < count; i++)
                UserBlockEditor.AddColumn(bottom);
        }
    }

    private static void ShrinkBottomUserBlocks(PlanState plan, int count)
    {
        if (count <= 0)
            return;

        foreach (var sheet in plan.Sheets)
        {
            var bottom = sheet.UserBlocks?.Bottom;
            if (bottom is null || bottom.ColCount <= 1)
                continue;

            for (var i = 0; i < count; i++)
            {
                if (bottom.ColCount <= 1)
                    break;
                UserBlockEditor.RemoveColumn(bottom, bottom.ColCount);
            }
        }
    }
}
