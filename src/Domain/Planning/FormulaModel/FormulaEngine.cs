/*
 * Rebuilds the plan's result table from its cell inputs, the model's sheet type definitions, user
 * block cells and rate curves. A full recalculation clears results, seeds the pre-year and
 * rate-curve values, and builds one ordered context: the dependency ordering, per-sheet row
 * lookups and embedded row ids. It then walks each forecast year in dependency order and evaluates
 * every node with EvaluateOrderedNode. The first year is split around the pre-year calculation.
 * Later passes re-evaluate sheets with SUM_YEARS or absolute-year formulas and the
 * skatteberakning-linked rows. Every step writes into plan.Results and reads earlier values back
 * through the shared eval context factory, so call order decides what each formula sees.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Recalculation engine.
/// Iterates years and sheets, classifies base vs subsequent year, evaluates formulas.
/// </summary>
public class FormulaEngine
{
    /// <summary>
    /// Core model holding the sheet type definitions; it is read for definitions, row lookups and
    /// the dependency ordering, and is set only by the constructor.
    /// </summary>
    private readonly CoreModel _model;

    public FormulaEngine(CoreModel model)
    {
        _model = model;
    }

    /// <summary>
    /// Recalculates all model states from the plan's cell inputs.
    /// When <paramref name="onYearStarted"/> is set, it is called with each forecast <c>year</c>
    /// right before that year’s formulas run, so the UI can update “Räknar …”.
    /// </summary>
    public void Recalculate(PlanState plan, Action<int>? onYearStarted = null)
    {
        // Clearing first means every value read later comes from this run. The two seeding calls
        // must come after the clear, or their values would be wiped.
        plan.Results.Clear();
        // Puts stored cells for FirstYear - 1 into results before any formula runs, so references
        // to the opening year find the entered values; CalculatePreYear may later overwrite some
        // of them.
        SeedPreYearInput(plan);
        // Copies the "__procentkurvor__" cells for each forecast year into results, so formulas
        // can read the curves like any other sheet.
        SeedRateCurveCellsIntoResults(plan);

        // One factory serves the whole run; each context it builds reads plan.Results, so an
        // evaluation sees the values set by steps before it.
        var factory = new PlanEvalContextFactory(plan, _model);
        // The context is built after seeding; ordering, sheet info and embedded ids are reused
        // unchanged by every year and by the later passes.
        var ctx = BuildOrderedContext(plan);
        var ordering = ctx.Ordering;
        var sheetInfo = ctx.SheetInfo;
        var embeddedRowIds = ctx.EmbeddedRowIds;

        foreach (var year in plan.Settings.Years)
        {
            // The callback fires before any node of the year runs, and for the first year before
            // the deferral split.
            onYearStarted?.Invoke(year);
            // The first year runs in three steps: non-deferred nodes, then CalculatePreYear, then
            // the deferred nodes. For example, a row on a report sheet and a non-report row that
            // reads it in the same year both wait until the pre-year reports exist.
            if (year == plan.Settings.FirstYear)
            {
                // Wider formulas (e.g. resultat före bokslut) need base-year inputs that only
                // exist after skatteberäkning. Defer rows that depend on report sheet refs.
                var deferredForBaseYear = ComputeBaseYearDeferredNodes(ordering, sheetInfo, year);
                // Both loops walk the same dependency order and only filter it, so the deferred
                // nodes still run in dependency order among themselves.
                foreach (var node in ordering.OrderForYear(year))
                {
                    if (!deferredForBaseYear.Contains(node))
                        EvaluateOrderedNode(plan, factory, sheetInfo, embeddedRowIds, node);
                }

                // This must follow the non-deferred first-year nodes, because
                // CopyCrossSheetResultsToPreYear copies first-year results into the pre-year; run
                // earlier, it would find those rows not yet computed.
                CalculatePreYear(plan, factory);

                foreach (var node in ordering.OrderForYear(year))
                {
                    if (deferredForBaseYear.Contains(node))
                        EvaluateOrderedNode(plan, factory, sheetInfo, embeddedRowIds, node);
                }
                // The continue keeps the first year's nodes from being evaluated a second time by
                // the general loop below.
                continue;
            }

            foreach (var node in ordering.OrderForYear(year))
                EvaluateOrderedNode(plan, factory, sheetInfo, embeddedRowIds, node);
        }

        // These passes run after every year is done, so formulas that span years or name a
        // specific year can see values of later years that did not exist when their node first
        // ran.
        ApplySumYearsPass(plan, factory, ctx);
        ApplyAbsoluteYearRefsPass(plan, factory, ctx);

        // This pass runs last because it overwrites uppskjuten_skatt and nettoresultat and then
        // refreshes the balance, nyckeltal and balanslikviditet sheets that read them.
        ApplySkatteberakningLinkedRowsPass(plan, factory, ctx);
    }

    private void ApplySumYearsPass(PlanState plan, PlanEvalContextFactory factory, OrderedRecalcContext ctx)
    {
        // Collects sheet ids, compared ordinally; a sheet is added as soon as any one of its rows
        // uses SUM_YEARS.
        var sheetsWithSumYears = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (sheetId, info) in ctx.SheetInfo)
        {
            // The break ends the row scan after the first hit, since the whole sheet is
            // re-evaluated anyway.
            foreach (var (_, (row, _)) in info.Rows)
            {
                // The simple, base-year and subsequent formulas are each checked.
                if (FormulaUsesSumYears(row.GetSimpleFormula())
                    || FormulaUsesSumYears(row.FormulaBaseYear)
                    || FormulaUsesSumYears(row.FormulaSubsequent))
                {
                    sheetsWithSumYears.Add(sheetId);
                    break;
                }
            }
        }

        // When no sheet uses SUM_YEARS, no extra evaluation is done.
        if (sheetsWithSumYears.Count == 0)
            return;

        // All nodes of the marked sheets are re-evaluated for every year, not only the rows that
        // contain SUM_YEARS.
        EvaluateOrderedNodesForSheets(plan, factory, ctx, sheetsWithSumYears);
    }

    private void ApplyAbsoluteYearRefsPass(PlanState plan, PlanEvalContextFactory factory, OrderedRecalcContext ctx)
    {
        var sheetsWithAbsoluteYearRefs = new HashSet<string>(StringComparer.Ordinal);
        // Scans every stored cell text in the plan regardless of year; one absolute-year formula
        // marks its whole sheet.
        foreach (var (sheetId, _, _, formula) in plan.Cells.GetAll())
        {
            if (BudgetYearAdvancer.ContainsAbsoluteYearFormula(formula))
                sheetsWithAbsoluteYearRefs.Add(sheetId);
        }

        // User block cells are scanned as well, because their text lives in the sheet's right and
        // bottom blocks rather than in plan.Cells.
        foreach (var sheet in plan.Sheets)
        {
            if (sheet.UserBlocks == null)
                continue;
            foreach (var region in new[] { sheet.UserBlocks.Right, sheet.UserBlocks.Bottom })
            {
                if (region == null)
                    continue;
                foreach (var cell in region.Cells)
                {
                    if (BudgetYearAdvancer.ContainsAbsoluteYearFormula(cell.Value))
                        sheetsWithAbsoluteYearRefs.Add(sheet.Id);
                }
            }
        }

        // No marked sheet means nothing is re-evaluated.
        if (sheetsWithAbsoluteYearRefs.Count == 0)
            return;

        EvaluateOrderedNodesForSheets(plan, factory, ctx, sheetsWithAbsoluteYearRefs);
    }

    /// <summary>
    /// Matches either spelling case-insensitively as a substring, so any formula text containing it
    /// counts; null or empty text is false.
    /// </summary>
    private static bool FormulaUsesSumYears(string? formula) =>
        !string.IsNullOrEmpty(formula)
        && (formula.Contains("SUM_YEARS", StringComparison.OrdinalIgnoreCase)
            || formula.Contains("SUMMERA_ÅR", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Re-run <c>uppskjuten_skatt</c> and <c>nettoresultat</c> after year-order calculation so
    /// resultaträkning / balansräkning cannot read <c>resultatrakning.nettoresultat</c> before
    /// skatteberäkning has evaluated it (see <see cref="ApplySumYearsPass"/>).
    /// </summary>
    private void ApplySkatteberakningLinkedRowsPass(PlanState plan, PlanEvalContextFactory factory, OrderedRecalcContext ctx)
    {
        var sheetInfo = ctx.SheetInfo;
        // When skatteberakning is inactive, the values from year-order evaluation stay as they
        // are.
        if (!plan.Settings.SkatteberakningActive)
            return;

        // FirstOrDefault means only the first resultatrakning sheet, and below the first
        // skatteberakning sheet, is handled when several exist.
        var rrSheet = plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.SheetTypeId, "resultatrakning", StringComparison.OrdinalIgnoreCase));
        var skSheet = plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.SheetTypeId, "skatteberakning", StringComparison.OrdinalIgnoreCase));
        // Both sheets are required; without either, nothing is overwritten and the nyckeltal and
        // balanslikviditet refresh at the end is skipped too.
        if (rrSheet == null || skSheet == null)
            return;

        // The resultatrakning sheet also needs sheet info, which exists only when its model type
        // has sections.
        if (!sheetInfo.TryGetValue(rrSheet.Id, out var rrInfo))
            return;

        var brSheet = plan.Sheets.FirstOrDefault(s =>
            string.Equals(s.SheetTypeId, "balansrakning", StringComparison.OrdinalIgnoreCase));
        // A missing balansrakning sheet makes the lookup key "", which finds nothing, leaves
        // brInfo null and skips the balance refresh below.
        sheetInfo.TryGetValue(brSheet?.Id ?? "", out var brInfo);

        foreach (var year in plan.Settings.Years)
        {
            // uppskjuten_skatt is set to the negated skatteberakning amount for every year, even
            // when nettoresultat is absent. Example: 1200 becomes -1200.
            var skAmount = plan.Results.GetValue(skSheet.Id, "arets_uppskjutna_skattekostnad", year);
            plan.Results.Set(rrSheet.Id, "uppskjuten_skatt", year, CellValue.FromNumber(-skAmount));

            // Without a nettoresultat row, the balance refresh for that year is skipped as well.
            if (!rrInfo.Rows.TryGetValue("nettoresultat", out var nettoEntry))
                continue;

            // The base-year test matches the one used in ordered evaluation, so the same base or
            // subsequent formula is picked for nettoresultat.
            var isBase = IsBaseYear(plan, rrSheet, nettoEntry.Section, year, rrInfo.IsReport,
                rrInfo.BaseYearIsFirstYear);
            var netResult = CalculateFormulaRow(
                plan, factory, rrSheet, rrInfo.SectionsDef, nettoEntry.Row, year, isBase);
            plan.Results.Set(rrSheet.Id, "nettoresultat", year, netResult);

            // The balance rows are refreshed for each year right after that year's nettoresultat
            // is written, before the next year is handled.
            if (brSheet != null && brInfo != null)
            {
                RecalculateBalansrakningAfterSkatteberakningLinkedRows(
                    plan, factory, brSheet, brInfo, year);
            }
        }

        // These run once after the year loop, so they see the values written above for all years.
        RecalculateNyckeltalSheets(plan, factory, ctx);
        RecalculateBalanslikviditetSheets(plan, factory, ctx);
    }

    private void RecalculateBalansrakningAfterSkatteberakningLinkedRows(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance brSheet,
        OrderedSheetInfo brInfo,
        int year)
    {
        // Rows are recalculated in this listed order, so a row that reads an earlier entry sees
        // its refreshed value for the same year.
        ReadOnlySpan<string> rowsToRefresh =
        [
            "uppskjuten_skatt_tillgang",
            "summa_anlaggningstillgangar",
            "summa_tillgangar",
            "uppskjuten_skatt_skuld",
            "summa_avsattningar",
            "ovrigt_eget_kapital",
            "summa_eget_kapital",
            "summa_skulder_och_ek"
        ];

        foreach (var rowId in rowsToRefresh)
        {
            // Rows the balansrakning type does not define are skipped.
            if (!brInfo.Rows.TryGetValue(rowId, out var entry))
                continue;

            var isBase = IsBaseYear(plan, brSheet, entry.Section, year, brInfo.IsReport,
                brInfo.BaseYearIsFirstYear);
            var value = CalculateFormulaRow(
                plan, factory, brSheet, brInfo.SectionsDef, entry.Row, year, isBase);
            plan.Results.Set(brSheet.Id, rowId, year, value);
        }
    }

    /// <summary>
    /// A node whose sheet is missing from sheetInfo counts as not a report.
    /// </summary>
    private static bool IsReportNode(Dictionary<string, OrderedSheetInfo> sheetInfo, CellNode node) =>
        sheetInfo.TryGetValue(node.SheetId, out var info) && info.IsReport;

    /// <summary>
    /// Rows that transitively depend on report sheets must wait until base-year report and
    /// skatteberäkning outputs exist (e.g. resultat före bokslut for first forecast year).
    /// </summary>
    private static HashSet<CellNode> ComputeBaseYearDeferredNodes(
        PlanDependencyOrdering ordering,
        Dictionary<string, OrderedSheetInfo> sheetInfo,
        int year)
    {
        // The set is built in one pass that relies on the ordering listing dependencies before
        // dependents. A dependency's status is therefore known when its dependent is checked.
        // Example: A on a report sheet is deferred, B depends on A in the same year and is
        // deferred, and C depending on B follows.
        var deferred = new HashSet<CellNode>();
        foreach (var node in ordering.OrderForYear(year))
        {
            if (IsReportNode(sheetInfo, node))
            {
                deferred.Add(node);
                continue;
            }

            // Only same-year dependencies spread deferral; reading a report node of another year
            // does not defer a node.
            foreach (var dep in ordering.SameYearDependencies(node))
            {
                if (deferred.Contains(dep))
                {
                    deferred.Add(node);
                    break;
                }
            }
        }

        return deferred;
    }

    /// <summary>
    /// Used by RecalculateReportsOnly: report sheets are selected, but nyckeltal sheets are left
    /// out.
    /// </summary>
    private static bool IsReportButNotNyckeltalNode(Dictionary<string, OrderedSheetInfo> sheetInfo, CellNode node) =>
        sheetInfo.TryGetValue(node.SheetId, out var info)
        && info.IsReport
        && !IsNyckeltal(info.Sheet.SheetTypeId);

    /// <summary>
    /// Bundles what BuildOrderedContext computes once per run so the year loop, the extra passes
    /// and the local recalculations share it.
    /// </summary>
    internal sealed class OrderedRecalcContext
    {
        public required PlanDependencyOrdering Ordering { get; init; }
        public required Dictionary<string, OrderedSheetInfo> SheetInfo { get; init; }
        public required HashSet<string> EmbeddedRowIds { get; init; }
    }

    /// <summary>
    /// Per-sheet data prepared by BuildOrderedSheetInfo so EvaluateOrderedNode needs no model
    /// lookups per node.
    /// </summary>
    internal sealed class OrderedSheetInfo
    {
        public required SheetInstance Sheet { get; init; }
        /// <summary>
        /// True when the sheet's model type aggregates from other types; such sheets compute rows
        /// through CalculateAggregateRow.
        /// </summary>
        public required bool IsSumma { get; init; }
        public required bool IsReport { get; init; }
        /// <summary>
        /// Taken from the sheet's own SheetTypeId via UsesFirstYearAsInputBaseYear, and passed to
        /// IsBaseYear.
        /// </summary>
        public required bool BaseYearIsFirstYear { get; init; }
        /// <summary>
        /// Model type id used for definitions and aggregation; it is "summa_ao" for AO sheets that
        /// are summa tree rows, otherwise the sheet's type.
        /// </summary>
        public required string AggSheetTypeId { get; init; }
        /// <summary>
        /// Definition that supplies the sections and rows; for an aggregate type without sections,
        /// this is its first source type's definition.
        /// </summary>
        public required SheetTypeDefinition SectionsDef { get; init; }
        /// <summary>
        /// The sheet's own definition, holding the aggregation rule and formula overrides.
        /// </summary>
        public required SheetTypeDefinition AggregateDef { get; init; }
        /// <summary>
        /// Row id to row and section for every non-heading row; used to find a node's row and its
        /// section for the base-year test.
        /// </summary>
        public required Dictionary<string, (RowDefinition Row, SectionDefinition Section)> Rows { get; init; }
        public required Dictionary<string, UserBlockCell> UserBlockCells { get; init; }
        /// <summary>
        /// Ids of user block cells found in a cycle; these get a CircularRef error instead of being
        /// evaluated.
        /// </summary>
        public required HashSet<string> UserBlockCyclic { get; init; }
    }

    internal OrderedRecalcContext BuildOrderedContext(PlanState plan)
    {
        // Throws on a null plan.
        ArgumentNullException.ThrowIfNull(plan);

        return new OrderedRecalcContext
        {
            Ordering = PlanDependencyOrdering.Build(_model, plan),
            SheetInfo = BuildOrderedSheetInfo(plan),
            EmbeddedRowIds = new HashSet<string>(plan.EmbeddedRows.Select(e => e.Id), StringComparer.Ordinal)
        };
    }

    private Dictionary<string, OrderedSheetInfo> BuildOrderedSheetInfo(PlanState plan)
    {
        var dict = new Dictionary<string, OrderedSheetInfo>(StringComparer.Ordinal);

        foreach (var sheet in plan.Sheets)
        {
            // AO sheets that are summa tree rows use the "summa_ao" definition, so an AO sheet can
            // be evaluated as an aggregate.
            var sheetTypeId = SheetNavigatorVisibility.IsSummaAoTreeRow(sheet) ? "summa_ao" : sheet.SheetTypeId;
            // Sheets whose type is not in the model get no entry, and EvaluateOrderedNode ignores
            // their nodes.
            if (!_model.SheetTypes.TryGetValue(sheetTypeId, out var sheetDef))
                continue;

            // For aggregate types without their own sections, this returns the first source type's
            // definition.
            var sectionsDef = GetSectionsDef(sheetDef);
            if (sectionsDef?.Sections == null)
                continue;

            var rowLookup = new Dictionary<string, (RowDefinition Row, SectionDefinition Section)>(StringComparer.Ordinal);
            foreach (var section in sectionsDef.Sections)
            {
                foreach (var row in section.Rows)
                {
                    // Headings are excluded; when a row id appears in more than one section, the
                    // last section seen wins.
                    if (row.Type != "heading")
                        rowLookup[row.Id] = (row, section);
                }
            }

            var userBlockCells = new Dictionary<string, UserBlockCell>(StringComparer.Ordinal);
            // A repeated cell id keeps the last cell; user_tab sheets contribute none.
            foreach (var cell in EnumerateUserBlockCells(sheet))
                userBlockCells[cell.Id] = cell;

            // Cycle detection runs only when the sheet has user block cells.
            var userBlockCyclic = userBlockCells.Count == 0
                ? new HashSet<string>(StringComparer.Ordinal)
                : UserBlockCycleDetector.FindCyclicCellIds(userBlockCells.Values.ToList());

            dict[sheet.Id] = new OrderedSheetInfo
            {
                Sheet = sheet,
                IsSumma = sheetDef.AggregatesFrom is { Count: > 0 },
                IsReport = sheetDef.Category == "report",
                BaseYearIsFirstYear = UsesFirstYearAsInputBaseYear(sheet.SheetTypeId),
                AggSheetTypeId = sheetTypeId,
                SectionsDef = sectionsDef,
                AggregateDef = sheetDef,
                Rows = rowLookup,
                UserBlockCells = userBlockCells,
                UserBlockCyclic = userBlockCyclic
            };
        }

        return dict;
    }

    private void EvaluateOrderedNode(
        PlanState plan,
        PlanEvalContextFactory factory,
        Dictionary<string, OrderedSheetInfo> sheetInfo,
        HashSet<string> embeddedRowIds,
        CellNode node)
    {
        // Nodes of sheets without sheet info are ignored.
        if (!sheetInfo.TryGetValue(node.SheetId, out var info))
            return;

        var sheet = info.Sheet;
        var year = node.Year;

        // Lookup order is user block cell, then model row, then embedded row; a user block cell
        // with the same id as a model row takes precedence.
        if (info.UserBlockCells.TryGetValue(node.RowId, out var userCell))
        {
            // Cells found in a cycle get a CircularRef error and are not evaluated.
            if (info.UserBlockCyclic.Contains(userCell.Id))
            {
                plan.Results.Set(sheet.Id, userCell.Id, year, CellValue.WithError(CellError.CircularRef));
                return;
            }

            // Cells without a formula are parsed as plain input.
            if (!userCell.IsFormula)
            {
                plan.Results.Set(sheet.Id, userCell.Id, year,
                    CellValue.FromInput(userCell.Value));
                return;
            }

            var ctx = factory.Build(sheet.Id, sheet.SheetTypeId, userCell.Id, year);
            // The first character of the cell text is dropped, and the rest is evaluated as the
            // expression.
            var expr = userCell.Value[1..];
            plan.Results.Set(sheet.Id, userCell.Id, year,
                FormulaEvaluator.EvalFormula(expr, ctx));
            return;
        }

        if (info.Rows.TryGetValue(node.RowId, out var rowEntry))
        {
            var row = rowEntry.Row;
            var section = rowEntry.Section;
            var isBase = IsBaseYear(plan, sheet, section, year, info.IsReport, info.BaseYearIsFirstYear);

            // Aggregate sheets ignore the input/formula split: every model row goes through
            // CalculateAggregateRow with formula overrides allowed.
            if (info.IsSumma)
            {
                var aggregated = CalculateAggregateRow(factory, sheet, info.AggregateDef, row, year, info.AggSheetTypeId, skipOverrides: false);
                plan.Results.Set(sheet.Id, row.Id, year, aggregated);
                return;
            }

            // Every row type other than "input" goes to CalculateFormulaRow, which returns zero
            // for types other than input_formula and system_formula.
            var result = row.Type == "input"
                ? CalculateInputRow(plan, factory, sheet, row, year, isBase)
                : CalculateFormulaRow(plan, factory, sheet, info.SectionsDef, row, year, isBase);
            plan.Results.Set(sheet.Id, row.Id, year, result);
            return;
        }

        // Embedded rows on aggregate sheets are summed from their sources; on other sheets, the
        // stored cell text is parsed.
        if (embeddedRowIds.Contains(node.RowId))
        {
            if (info.IsSumma)
            {
                var aggregated = factory.Aggregate(info.AggSheetTypeId, node.RowId, year);
                plan.Results.Set(sheet.Id, node.RowId, year, CellValue.FromNumber(aggregated));
            }
            else
            {
                var raw = plan.Cells.Get(sheet.Id, node.RowId, year);
                plan.Results.Set(sheet.Id, node.RowId, year, CellValue.FromInput(raw));
            }
        }
    }

    /// <summary>
    /// This overload builds a fresh context; callers that already have one use the internal
    /// overload.
    /// </summary>
    public void RecalculateReportsOnly(PlanState plan)
    {
        var ctx = BuildOrderedContext(plan);
        RecalculateReportsOnly(plan, ctx);
    }

    /// <summary>
    /// Re-evaluates only report rows other than nyckeltal, for every year; other sheets' results
    /// must already be current, since they are read but not recomputed.
    /// </summary>
    internal void RecalculateReportsOnly(PlanState plan, OrderedRecalcContext ctx)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(ctx);

        var factory = new PlanEvalContextFactory(plan, _model);

        // The pre-year report values are recomputed before the forecast years, which read them.
        CalculatePreYear(plan, factory);

        foreach (var year in plan.Settings.Years)
        {
            foreach (var node in ctx.Ordering.OrderForYear(year))
            {
                if (IsReportButNotNyckeltalNode(ctx.SheetInfo, node))
                    EvaluateOrderedNode(plan, factory, ctx.SheetInfo, ctx.EmbeddedRowIds, node);
            }
        }
    }

    /// <summary>
    /// Re-evaluates only the formulas needed to show <paramref name="activeSheet"/> plus its
    /// aggregate rollup — not the whole plan. For full model sync use <see cref="Recalculate"/>.
    /// </summary>
    public void RecalculateVisibleSheetLocal(PlanState plan, SheetInstance activeSheet, bool recalculateAggregateSources = true)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(activeSheet);

        // Results are seeded but not cleared, so sheets outside the local set keep their
        // previously computed values.
        SeedPreYearInput(plan);
        SeedRateCurveCellsIntoResults(plan);

        var modelSheetTypeId = SheetNavigatorVisibility.IsSummaAoTreeRow(activeSheet) ? "summa_ao" : activeSheet.SheetTypeId;
        // The same model type choice as BuildOrderedSheetInfo; an unknown type means nothing is
        // recalculated.
        if (!_model.SheetTypes.TryGetValue(modelSheetTypeId, out var activeDef))
            return;

        var factory = new PlanEvalContextFactory(plan, _model);
        var ctx = BuildOrderedContext(plan);

        // For reports, a nyckeltal sheet refreshes only nyckeltal sheets, and any other report
        // reruns all report sheets except nyckeltal.
        if (activeDef.Category == "report")
        {
            if (string.Equals(modelSheetTypeId, "nyckeltal", StringComparison.OrdinalIgnoreCase))
            {
                RecalculateNyckeltalSheets(plan, factory, ctx);
                return;
            }

            RecalculateReportsOnly(plan, ctx);
            return;
        }

        // An aggregate type recalculates its aggregate group, optionally with its source sheets.
        if (activeDef.AggregatesFrom is { Count: > 0 })
        {
            RecalculateAggregateGroupLocal(plan, factory, ctx, modelSheetTypeId, recalculateAggregateSources);
            return;
        }

        // Any other sheet recalculates itself plus, for vagn and ao, the aggregate sheets fed by
        // it.
        RecalculateSingleSheetLocal(plan, factory, ctx, activeSheet, modelSheetTypeId);
    }

    private void EvaluateOrderedNodesForSheets(
        PlanState plan,
        PlanEvalContextFactory factory,
        OrderedRecalcContext ctx,
        HashSet<string> targetSheetIds)
    {
        // Years form the outer loop and dependency order the inner one; nodes of other sheets are
        // skipped, so references to them read existing results.
        foreach (var year in plan.Settings.Years)
        {
            foreach (var node in ctx.Ordering.OrderForYear(year))
            {
                if (!targetSheetIds.Contains(node.SheetId))
                    continue;

                EvaluateOrderedNode(plan, factory, ctx.SheetInfo, ctx.EmbeddedRowIds, node);
            }
        }
    }

    /// <summary>
    /// Yields the aggregate sheet ids whose type aggregates from sourceType, plus, for "ao", the AO
    /// sheets that are summa tree rows. Callers collect these into a set, so repeated ids have no
    /// effect.
    /// </summary>
    private IEnumerable<string> SummaSheetIdsForSource(PlanState plan, string sourceType)
    {
        foreach (var (summaTypeId, summaDef) in _model.SheetTypes)
        {
            if (summaDef.AggregatesFrom is not { Count: > 0 })
                continue;
            if (!summaDef.AggregatesFrom.Contains(sourceType))
                continue;

            foreach (var sheet in plan.SheetsOfType(summaTypeId))
                yield return sheet.Id;
        }

        if (string.Equals(sourceType, "ao", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var sheet in plan.SheetsOfType("ao").Where(SheetNavigatorVisibility.IsSummaAoTreeRow))
                yield return sheet.Id;
        }
    }

    private void RecalculateSingleSheetLocal(
        PlanState plan,
        PlanEvalContextFactory factory,
        OrderedRecalcContext ctx,
        SheetInstance sheet,
        string modelSheetTypeId)
    {
        // The active sheet is always a target.
        var targets = new HashSet<string>(StringComparer.Ordinal) { sheet.Id };

        // Only vagn and ao sheets pull in the aggregate sheets fed by them, so those totals
        // reflect the edited source.
        if (string.Equals(modelSheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
            || string.Equals(modelSheetTypeId, "ao", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var summaId in SummaSheetIdsForSource(plan, modelSheetTypeId))
                targets.Add(summaId);
        }

        EvaluateOrderedNodesForSheets(plan, factory, ctx, targets);
        // The absolute-year pass scans the whole plan, so any sheet with absolute-year references
        // is re-evaluated, not only the targets.
        ApplyAbsoluteYearRefsPass(plan, factory, ctx);
    }

    private void RecalculateAggregateGroupLocal(
        PlanState plan,
        PlanEvalContextFactory factory,
        OrderedRecalcContext ctx,
        string summaTypeId,
        bool recalculateSources)
    {
        if (!_model.SheetTypes.TryGetValue(summaTypeId, out var summaDef)
            || summaDef.AggregatesFrom is not { Count: > 0 })
            return;

        // Only the first listed source type is used to pick the source sheets.
        var sourceType = summaDef.AggregatesFrom[0];
        var targets = new HashSet<string>(StringComparer.Ordinal);

        foreach (var sheet in plan.SheetsOfType(summaTypeId))
            targets.Add(sheet.Id);

        if (string.Equals(sourceType, "ao", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var sheet in plan.SheetsOfType("ao").Where(SheetNavigatorVisibility.IsSummaAoTreeRow))
                targets.Add(sheet.Id);
        }

        // With recalculateSources, source sheets join the targets; all targets are evaluated in
        // one ordering walk, so sources and aggregates run in dependency order.
        if (recalculateSources)
        {
            foreach (var sheet in plan.AggregableSheetsOfType(sourceType))
                targets.Add(sheet.Id);
        }

        EvaluateOrderedNodesForSheets(plan, factory, ctx, targets);
    }

    private void RecalculateNyckeltalSheets(
        PlanState plan,
        PlanEvalContextFactory factory,
        OrderedRecalcContext ctx)
    {
        // Every nyckeltal sheet in the plan is a target.
        var targets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sheet in plan.SheetsOfType("nyckeltal"))
            targets.Add(sheet.Id);

        if (targets.Count == 0)
            return;

        EvaluateOrderedNodesForSheets(plan, factory, ctx, targets);
    }

    /// <summary>
    /// Re-evaluates Balanslikviditet rows after parent inputs change (e.g. Likviditet_risk before Balansräkning).
    /// </summary>
    private void RecalculateBalanslikviditetSheets(
        PlanState plan,
        PlanEvalContextFactory factory,
        OrderedRecalcContext ctx)
    {
        // Every balanslikviditet sheet in the plan is a target.
        var targets = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sheet in plan.SheetsOfType("balanslikviditet"))
            targets.Add(sheet.Id);

        if (targets.Count == 0)
            return;

        EvaluateOrderedNodesForSheets(plan, factory, ctx, targets);
    }

    private static IEnumerable<UserBlockCell> EnumerateUserBlockCells(SheetInstance sheet)
    {
        // The user_tab check is ordinal and case-sensitive; such sheets yield no user block cells.
        if (string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.Ordinal))
            yield break;

        if (sheet.UserBlocks?.Right != null)
        {
            foreach (var cell in sheet.UserBlocks.Right.Cells)
                yield return cell;
        }

        if (sheet.UserBlocks?.Bottom != null)
        {
            foreach (var cell in sheet.UserBlocks.Bottom.Cells)
                yield return cell;
        }
    }

    /// <summary>
    /// Re-evaluates the rows that depend on <c>rantekostnader</c> when the sheet type lists
    /// <c>rantekostnader</c> before the skuld rows (or when forced).
    /// </summary>
    private void RefreshRantekostnaderDependentRows(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        SheetTypeDefinition sectionsDef,
        string sheetTypeId,
        int year,
        bool isReport,
        bool baseYearIsFirstYear,
        bool regardlessOfYamlOrder = false)
    {
        // Unless forced, this runs only when rantekostnader comes before the skuld rows in the
        // definition. Recomputing the rows after the whole sheet lets them see the skuld values
        // computed later in the same pass.
        if (!regardlessOfYamlOrder && !SheetTypeHasRantekostnaderBeforeSkuldRows(sectionsDef))
            return;

        foreach (var section in sectionsDef.Sections)
        {
            // The base-year test is per section, so a start-year-sensitive section can differ from
            // the others.
            var isBase = IsBaseYear(plan, sheet, section, year, isReport, baseYearIsFirstYear);
            foreach (var rowId in RantekostnaderDependentRowIds)
            {
                // Takes the first row with that id in the section; missing rows or rows of other
                // types are skipped. Within a section the ids run in the fixed listed order.
                var row = section.Rows.FirstOrDefault(r => r.Id == rowId);
                if (row == null || row.Type is not ("system_formula" or "input_formula"))
                    continue;

                var result = CalculateFormulaRow(plan, factory, sheet, sectionsDef, row, year, isBase);
                plan.Results.Set(sheet.Id, row.Id, year, result);
            }
        }
    }

    private static bool SheetTypeHasRantekostnaderBeforeSkuldRows(SheetTypeDefinition sectionsDef)
    {
        // Positions count non-heading rows across all sections in order. Example: rantekostnader
        // at 3 and skuld_ub at 7 returns true. A missing rantekostnader returns false, and
        // skuldOrder keeps the last skuld_ub or skuldranteprocent seen.
        var rantekostnaderOrder = -1;
        var skuldOrder = -1;
        var order = 0;
        foreach (var section in sectionsDef.Sections)
        {
            foreach (var row in section.Rows)
            {
                if (row.Type == "heading")
                    continue;

                if (row.Id == "rantekostnader")
                    rantekostnaderOrder = order;
                if (row.Id is "skuld_ub" or "skuldranteprocent")
                    skuldOrder = order;
                order++;
            }
        }

        return rantekostnaderOrder >= 0 && skuldOrder > rantekostnaderOrder;
    }

    /// <summary>True när AO/vagn sparat snapshot ger en rantekostnad som avviker från formeln.</summary>
    public static bool HasStaleAoRantekostnaderResults(PlanState plan, double tolerance = 1.0) =>
        DetectStaleRantekostnaderResults(plan, ["ao", "vagn"], tolerance);

    private static bool DetectStaleRantekostnaderResults(
        PlanState plan,
        string[] sheetTypeIds,
        double tolerance = 1.0)
    {
        foreach (var sheetTypeId in sheetTypeIds)
        {
            // AO expects interest on the mean of the previous and current skuld_ub; other types
            // use the current skuld_ub only.
            var isAo = string.Equals(sheetTypeId, "ao", StringComparison.OrdinalIgnoreCase);
            foreach (var sheet in plan.SheetsOfType(sheetTypeId))
            {
                foreach (var year in plan.Settings.Years)
                {
                    var skuldUb = plan.Results.GetValue(sheet.Id, "skuld_ub", year);
                    var skuldRate = plan.Results.GetValue(sheet.Id, "skuldranteprocent", year);
                    var stored = plan.Results.GetValue(sheet.Id, "rantekostnader", year);
                    // Years with non-positive debt or rate are skipped, so zero stored interest
                    // there is never reported.
                    if (skuldUb <= 0 || skuldRate <= 0)
                        continue;

                    double expected;
                    if (isAo)
                    {
                        // The AO first year is skipped, since the formula needs the previous
                        // year's closing debt.
                        if (year == plan.Settings.FirstYear)
                            continue;
                        var ib = plan.Results.GetValue(sheet.Id, "skuld_ub", year - 1);
                        // Example: skuld_ub 1000, previous 800, rate 5 gives (1000 + 800) / 2 * 5
                        // / 100 = 45; a stored 47 differs by 2, which exceeds 1, so the result is
                        // true.
                        expected = (skuldUb + ib) / 2.0 * skuldRate / 100.0;
                    }
                    else
                    {
                        expected = skuldUb * skuldRate / 100.0;
                    }

                    // Returns on the first mismatch found.
                    if (Math.Abs(expected - stored) > tolerance)
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Rows recomputed by RefreshRantekostnaderDependentRows, in this order within each section.
    /// </summary>
    private static readonly string[] RantekostnaderDependentRowIds =
    {
        "rantekostnader",
        "summa_finansnetto",
        "resultat_fore_bokslut"
    };

    /// <summary>
    /// Iteration order for the pre-year report evaluation; CalculatePreYear uses only the report
    /// types here and skips nyckeltal.
    /// </summary>
    private static readonly string[] SheetTypeOrder =
    {
        "ao", "summa_ao", "vagn", "summa_vagnar", "balanslikviditet",
        "resultatrakning", "balansrakning", "skatteberakning", "kassaflodesanalys",
        "balansrakning", "balanslikviditet", "nyckeltal", "overblick"
    };

    /// <summary>
    /// Pre-year (pred) calculation: copies base-year results of the tab sheets into the pre-year
    /// and then evaluates the report sheets (except Nyckeltal) for that year.
    /// </summary>
    private void CalculatePreYear(PlanState plan, PlanEvalContextFactory factory)
    {
        var firstYear = plan.Settings.FirstYear;
        var preYear = firstYear - 1;
        // The copy must precede report evaluation so pre-year report formulas that reference
        // source rows find them.
        CopyCrossSheetResultsToPreYear(plan, firstYear, preYear);
        foreach (var sheetTypeId in SheetTypeOrder)
        {
            if (!_model.SheetTypes.TryGetValue(sheetTypeId, out var sectionsDef))
                continue;
            // Non-report types and nyckeltal are skipped here.
            if (sectionsDef.Category != "report" || IsNyckeltal(sheetTypeId))
                continue;
            var effectiveSectionsDef = GetSectionsDef(sectionsDef);
            if (effectiveSectionsDef?.Sections == null)
                continue;

            foreach (var sheet in plan.SheetsOfType(sheetTypeId))
            {
                // Report sheets at preYear are always treated as base year by IsBaseYear, because
                // preYear is below FirstYear.
                CalculateSheet(plan, factory, sheet, effectiveSectionsDef, sectionsDef,
                    sheetTypeId, preYear, isSummaSheet: false);
            }
        }
    }

    /// <summary>
    /// Copies base-year results from all source sheets (AO, Vagn, etc.) into the pre-year
    /// result table so that cross-sheet YAML formulas (e.g. balansräkning summa_tillgangar
    /// referencing ao.byggnader_ib) return correct values for the opening balance.
    /// </summary>
    private void CopyCrossSheetResultsToPreYear(PlanState plan, int firstYear, int preYear)
    {
        // Report types are skipped; aggregate types without sections copy the rows defined by
        // their first source type.
        foreach (var (sheetTypeId, sheetDef) in _model.SheetTypes)
        {
            if (sheetDef.Category == "report") continue;
            var secs = GetEffectiveSections(sheetTypeId);
            if (secs == null) continue;

            var sheets = plan.SheetsOfType(sheetTypeId);
            foreach (var sheet in sheets)
            {
                foreach (var section in secs)
                {
                    foreach (var row in section.Rows)
                    {
                        // Only non-zero or error values are copied, so a zero first-year result
                        // leaves any pre-year value seeded from cells in place.
                        var baseVal = plan.Results.Get(sheet.Id, row.Id, firstYear);
                        if (baseVal.Value != 0 || baseVal.HasError)
                            plan.Results.Set(sheet.Id, row.Id, preYear, baseVal);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the section list itself, falling back to the first source type's sections for
    /// aggregate types.
    /// </summary>
    private List<SectionDefinition>? GetEffectiveSections(string sheetTypeId)
    {
        if (!_model.SheetTypes.TryGetValue(sheetTypeId, out var def)) return null;
        if (def.Sections != null) return def.Sections;
        if (def.AggregatesFrom is { Count: > 0 })
        {
            var sourceType = def.AggregatesFrom[0];
            return _model.SheetTypes.TryGetValue(sourceType, out var src) ? src.Sections : null;
        }
        return null;
    }

    /// <summary>
    /// Same fallback as GetEffectiveSections, but returns the whole definition so formulas and
    /// defaults come along.
    /// </summary>
    private SheetTypeDefinition? GetSectionsDef(SheetTypeDefinition sheetDef)
    {
        if (sheetDef.Sections != null) return sheetDef;
        if (sheetDef.AggregatesFrom is { Count: > 0 })
        {
            var sourceTypeId = sheetDef.AggregatesFrom[0];
            return _model.SheetTypes.TryGetValue(sourceTypeId, out var src) ? src : null;
        }
        return null;
    }

    private void CalculateSheet(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        SheetTypeDefinition sectionsDef,
        SheetTypeDefinition aggregateDef,
        string sheetTypeId,
        int year,
        bool isSummaSheet)
    {
        // Feeds IsBaseYear: a report sheet that is not nyckeltal is base only for years before
        // FirstYear.
        var isReport = aggregateDef.Category == "report";
        var baseYearIsFirstYear = IsNyckeltal(sheetTypeId);

        foreach (var section in sectionsDef.Sections)
        {
            var isBase = IsBaseYear(plan, sheet, section, year, isReport, baseYearIsFirstYear);

            // Embedded rows of each section are set before that section's own rows.
            CalculateEmbeddedRows(plan, factory, sheet, section, year, isBase, isSummaSheet, sheetTypeId);

            if (!isSummaSheet)
            {
                foreach (var row in section.Rows)
                {
                    if (row.Type == "heading")
                        continue;

                    if (row.Type == "input")
                    {
                        var value = CalculateInputRow(plan, factory, sheet, row, year, isBase);
                        plan.Results.Set(sheet.Id, row.Id, year, value);
                    }
                    else
                    {
                        var result = CalculateFormulaRow(plan, factory, sheet, sectionsDef, row, year, isBase);
                        plan.Results.Set(sheet.Id, row.Id, year, result);
                    }
                }
            }
        }

        // The interest refresh runs only for non-aggregate sheets, after all sections.
        if (!isSummaSheet)
        {
            RefreshRantekostnaderDependentRows(
                plan, factory, sheet, sectionsDef, sheetTypeId, year, isReport, baseYearIsFirstYear,
                regardlessOfYamlOrder: false);
        }

        // Aggregate sheets first compute every row without overrides, then apply all overrides
        // afterwards, so an override can read aggregated rows of the same year.
        if (isSummaSheet)
        {
            foreach (var section in sectionsDef.Sections)
            {
                foreach (var row in section.Rows)
                {
                    if (row.Type == "heading")
                        continue;

                    var result = CalculateAggregateRow(factory, sheet, aggregateDef, row, year, sheetTypeId, skipOverrides: true);
                    plan.Results.Set(sheet.Id, row.Id, year, result);
                }
            }

            if (aggregateDef.FormulaOverrides is { Count: > 0 })
            {
                // Overrides are evaluated in dictionary order, and their row ids need not appear
                // in the sections.
                foreach (var (rowId, override_) in aggregateDef.FormulaOverrides)
                {
                    var ctx = factory.Build(sheet.Id, sheet.SheetTypeId, rowId, year);
                    plan.Results.Set(sheet.Id, rowId, year,
                        FormulaEvaluator.EvalFormula(override_.Formula, ctx));
                }
            }
        }
    }

    private CellValue CalculateFormulaRow(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        SheetTypeDefinition sheetDef,
        RowDefinition row,
        int year,
        bool isBaseYear)
    {
        // Any other row type yields zero.
        return row.Type switch
        {
            "input_formula" => CalculateInputFormulaRow(plan, factory, sheet, sheetDef, row, year, isBaseYear),
            "system_formula" => CalculateSystemFormulaRow(factory, sheet, sheetDef, row, year, isBaseYear),
            _ => CellValue.Zero
        };
    }

    private CellValue CalculateInputRow(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        RowDefinition row,
        int year,
        bool isBaseYear)
    {
        // The stored cell text is passed through raw; EvaluateInputRowValue does the trimming and
        // parsing.
        var raw = plan.Cells.Get(sheet.Id, row.Id, year);
        return EvaluateInputRowValue(plan, factory, sheet, row, year, isBaseYear, raw);
    }

    /// <summary>
    /// Input-cell evaluation for recalc.
    /// </summary>
    private static CellValue EvaluateInputRowValue(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        RowDefinition row,
        int year,
        bool isBaseYear,
        string? raw)
    {
        // Computed providers win over everything, including BaseYearOnly and any cell text.
        if (plan.ComputedRows.HasProviders
            && plan.ComputedRows.TryGetValue(sheet.Id, row.Id, year, out var computed))
        {
            return computed;
        }

        // BaseYearOnly rows are zero outside their base year, whatever the cell holds.
        if (row.BaseYearOnly && !isBaseYear)
            return CellValue.Zero;

        // A null cell becomes empty text before parsing.
        var trimmed = raw?.Trim() ?? "";
        var ctx = factory.Build(sheet.Id, sheet.SheetTypeId, row.Id, year);
        var inputVal = CellValue.FromInput(trimmed);
        // Input is the parsed number, or 0 when parsing reports an error.
        ctx.Input = inputVal.Error == CellError.None ? inputVal.Value : 0;
        if (!isBaseYear)
        {
            // PrevInput is the previous year's result; it is not set in the base year.
            ctx.PrevInput = plan.Results.GetValue(sheet.Id, row.Id, year - 1);
        }

        // Cell text with a formula is evaluated; otherwise the untrimmed raw text is parsed as
        // input.
        if (UserCellFormula.TryGetExpression(raw, out var expr))
            return FormulaEvaluator.EvalFormula(expr, ctx);

        return CellValue.FromInput(raw);
    }

    /// <summary>
    /// Input row with YAML system fallback when no cell text (typical first forecast year).
    /// </summary>
    private CellValue CalculateInputFormulaRow(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        SheetTypeDefinition sheetDef,
        RowDefinition row,
        int year,
        bool isBaseYear)
    {
        // Computed providers take precedence over every branch below.
        if (plan.ComputedRows.HasProviders
            && plan.ComputedRows.TryGetValue(sheet.Id, row.Id, year, out var computed))
        {
            return computed;
        }

        // Parsed once and reused as the fallback by several branches below.
        var raw = plan.Cells.Get(sheet.Id, row.Id, year);
        var trimmed = raw?.Trim() ?? "";
        var cellParse = CellValue.FromInput(trimmed);

        // With an active vacancy curve, hyresbortfall_bostader on ao or vagn ignores cell text.
        // Example: bostadsintakter 500000 at 2 percent gives -10000.
        if (row.Id == "hyresbortfall_bostader"
            && (string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            && plan.IsVacancyCurveActive(sheet.Id))
        {
            var bostadsintakter = GetBostadsintakterResultForVacancy(plan, factory, sheet, sheetDef, year, isBaseYear);
            var vacancyPercent = GetVacancyPercent(plan, sheet.Id, year);
            return new CellValue(-(bostadsintakter * vacancyPercent / 100), CellError.None);
        }

        // For vagn rows marked plain input, only the cell applies: a cell formula is evaluated,
        // otherwise the parsed value is returned, with no model formula fallback.
        if (string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
            && plan.IsVagnRowPlainInput(sheet.Id, row.Id))
        {
            if (UserCellFormula.TryGetExpression(raw, out var vagnExpr))
            {
                var vagnCtx = factory.Build(sheet.Id, sheet.SheetTypeId, row.Id, year);
                return FormulaEvaluator.EvalFormula(vagnExpr, vagnCtx);
            }
            return cellParse;
        }

        // The same plain-input rule applies to AO rate-curve rows that take subsequent input.
        if (string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
            && row.Type == "input_formula"
            && row.SubsequentInput
            && !string.IsNullOrEmpty(row.RateCurveType)
            && plan.IsAoRowPlainInput(sheet.Id, row.Id))
        {
            if (UserCellFormula.TryGetExpression(raw, out var aoExpr))
            {
                var aoCtx = factory.Build(sheet.Id, sheet.SheetTypeId, row.Id, year);
                return FormulaEvaluator.EvalFormula(aoExpr, aoCtx);
            }
            return cellParse;
        }

        var ctx = factory.Build(sheet.Id, sheet.SheetTypeId, row.Id, year);
        ctx.Input = cellParse.Error == CellError.None ? cellParse.Value : 0;
        var usedKvmTemplate = false;
        double kvmTemplateValue = 0;
        // In the base year a bound KVM template value replaces the cell value as Input.
        if (isBaseYear && TryGetKvmTemplateValue(plan, sheet, row, out kvmTemplateValue))
        {
            ctx.Input = kvmTemplateValue;
            usedKvmTemplate = true;
        }

        if (!isBaseYear)
        {
            ctx.PrevInput = plan.Results.GetValue(sheet.Id, row.Id, year - 1);
            // In forecast years of rate-curve-driven rows, Input is replaced by the context's
            // RatePercent.
            if (ForecastPercentComesFromRateCurve(plan, sheet, row))
                ctx.Input = ctx.RatePercent;
        }

        // Engine-only rows: ignore any stored user text (defensive; UI prevents editing).
        if (!row.SubsequentInput && !isBaseYear)
        {
            // With no engine formula, the parsed cell value is returned.
            var engineFormula = ResolveFormula(row, sheetDef, isBaseYear);
            return engineFormula == null ? cellParse : FormulaEvaluator.EvalFormula(engineFormula, ctx);
        }

        // A user formula in the cell wins over the model formula.
        if (UserCellFormula.TryGetExpression(raw, out var expr))
            return FormulaEvaluator.EvalFormula(expr, ctx);

        var formula = ResolveFormula(row, sheetDef, isBaseYear);
        // Without a model formula, the parsed cell value is the result.
        if (formula == null)
            return cellParse;
        var result = FormulaEvaluator.EvalFormula(formula, ctx);
        // For vagn rows that used a KVM template, the inputs and result are written to the
        // diagnostics log; the returned value is unchanged.
        if (usedKvmTemplate && sheet.SheetTypeId == "vagn")
        {
            // #region agent log
            var boaF = plan.Results.GetValue(sheet.Id, "boa_forandrad", year);
            var boaB = plan.Results.GetValue(sheet.Id, "boa_befintlig", year);
            var loaF = plan.Results.GetValue(sheet.Id, "loa_forandrad", year);
            var loaB = plan.Results.GetValue(sheet.Id, "loa_befintlig", year);
            Valravan.Welvoria.UI.Diagnostics.DebugAgentLog.Write("H5", "FormulaEngine.CalcInputFormula", "kvm_linked", new
            {
                sheet = sheet.Id,
                row = row.Id,
                year,
                isBaseYear,
                kvmTemplate = kvmTemplateValue,
                ctxInput = ctx.Input,
                boaFor = boaF,
                boaBef = boaB,
                loaFor = loaF,
                loaBef = loaB,
                formula,
                result = result.Value,
                error = result.Error.ToString()
            });
            // #endregion
        }

        return result;
    }

    /// <summary>True when <c>forandring</c> forecast years should READ-curve from <c>__procentkurvor__</c>.</summary>
    private static bool ForecastPercentComesFromRateCurve(PlanState plan, SheetInstance sheet, RowDefinition row)
    {
        // Only input_formula rows that take subsequent input and have a curve type qualify, and
        // only on vagn or ao sheets that are not marked plain input.
        if (string.IsNullOrEmpty(row.RateCurveType) || !row.SubsequentInput || row.Type != "input_formula")
            return false;
        if (string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return !plan.IsVagnRowPlainInput(sheet.Id, row.Id);
        if (string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase))
            return !plan.IsAoRowPlainInput(sheet.Id, row.Id);
        return false;
    }

    private double GetBostadsintakterResultForVacancy(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        SheetTypeDefinition sheetDef,
        int year,
        bool isBaseYear)
    {
        // bostadsintakter is computed directly rather than read from results, so the value does
        // not depend on evaluation order; a row of type input yields zero here.
        var bostad = CoreModelLookup.FindRow(_model, sheet.SheetTypeId, "bostadsintakter");
        if (bostad == null)
            return 0;
        return CalculateFormulaRow(plan, factory, sheet, sheetDef, bostad, year, isBaseYear).Value;
    }

    private static double GetVacancyPercent(PlanState plan, string sheetId, int year)
    {
        var curveId = plan.GetVacancyCurveId(sheetId);
        if (curveId == null)
            return 0;
        var raw = RateCurvePercent.EvaluateRateCurveRaw(
            plan.Cells.Get("__procentkurvor__", curveId, year));
        // Small values are read as fractions. Example: 0.03 becomes 3, 3 stays 3, and -0.5 becomes
        // -50; a value of exactly 1 stays 1 percent.
        return raw != 0 && Math.Abs(raw) < 1 ? raw * 100 : raw;
    }

    /// <summary>
    /// Each link must exist: an input_formula row taking subsequent input, its section heading, a
    /// template bound to the sheet and heading, the template, and a value for the row.
    /// </summary>
    private bool TryGetKvmTemplateValue(PlanState plan, SheetInstance sheet, RowDefinition row, out double value)
    {
        value = 0;
        if (!row.SubsequentInput || row.Type != "input_formula")
            return false;

        var sectionHeading = CoreModelLookup.FindSectionHeadingForRow(_model, sheet.SheetTypeId, row.Id);
        if (sectionHeading == null)
            return false;

        var templateId = plan.KvmTemplates.GetBoundTemplateId(sheet.Id, sectionHeading);
        if (templateId == null)
            return false;

        var template = plan.KvmTemplates.FindTemplate(templateId);
        if (template == null)
            return false;

        if (template.Values.TryGetValue(row.Id, out value))
            return true;
        // Reset because a failed TryGetValue leaves the default in value.
        value = 0;
        return false;
    }

    private CellValue CalculateSystemFormulaRow(
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        SheetTypeDefinition sheetDef,
        RowDefinition row,
        int year,
        bool isBaseYear)
    {
        var formula = ResolveFormula(row, sheetDef, isBaseYear);
        // A row with no resolvable formula yields zero.
        if (formula == null)
            return CellValue.Zero;

        var ctx = factory.Build(sheet.Id, sheet.SheetTypeId, row.Id, year);
        return FormulaEvaluator.EvalFormula(formula, ctx);
    }

    private CellValue CalculateAggregateRow(
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        SheetTypeDefinition aggregateDef,
        RowDefinition row,
        int year,
        string sheetTypeId,
        bool skipOverrides = false)
    {
        // An override is used first unless skipOverrides is set, as in CalculateSheet's aggregate
        // path.
        if (!skipOverrides
            && aggregateDef.FormulaOverrides != null
            && aggregateDef.FormulaOverrides.TryGetValue(row.Id, out var overrideDef))
        {
            var ctx = factory.Build(sheet.Id, sheet.SheetTypeId, row.Id, year);
            return FormulaEvaluator.EvalFormula(overrideDef.Formula, ctx);
        }

        var rule = aggregateDef.AggregationRule;
        if (rule == null)
            return CellValue.Zero;

        // The rule is chosen by row type; other types get null and end as zero.
        var ruleStr = row.Type switch
        {
            "input" => rule.Input,
            "input_formula" => rule.InputFormula,
            "system_formula" => rule.SystemFormula,
            _ => null
        };

        // A rule starting with AGGREGATE sums the row across source sheets through the factory;
        // the rest of the rule text is not read here.
        if (ruleStr?.StartsWith("AGGREGATE") == true)
        {
            var value = factory.Aggregate(sheetTypeId, row.Id, year);
            return CellValue.FromNumber(value);
        }

        if (ruleStr == "local")
        {
            // The first non-null of these formulas is used for every year, since the base-year
            // variants come last.
            var formula = row.GetSimpleFormula()
                          ?? row.GetFormulaByYear()?.SubsequentYear
                          ?? row.FormulaSubsequent
                          ?? row.FormulaBaseYear;
            if (formula != null)
            {
                var ctx = factory.Build(sheet.Id, sheet.SheetTypeId, row.Id, year);
                return FormulaEvaluator.EvalFormula(formula, ctx);
            }
        }

        // Any other rule, or a local row without a formula, yields zero.
        return CellValue.Zero;
    }

    private void CalculateEmbeddedRows(
        PlanState plan,
        PlanEvalContextFactory factory,
        SheetInstance sheet,
        SectionDefinition section,
        int year,
        bool isBaseYear,
        bool isSummaSheet,
        string sheetTypeId)
    {
        foreach (var row in section.Rows)
        {
            // Only rows with a SubtotalGroup pull in the embedded rows of that group.
            if (row.SubtotalGroup == null)
                continue;

            var embeddedRows = plan.EmbeddedRowsInGroup(row.SubtotalGroup);
            foreach (var embRow in embeddedRows)
            {
                if (isSummaSheet)
                {
                    // Aggregate sheets sum embedded rows across sources; other sheets parse the
                    // stored cell.
                    var aggValue = factory.Aggregate(sheetTypeId, embRow.Id, year);
                    plan.Results.Set(sheet.Id, embRow.Id, year, CellValue.FromNumber(aggValue));
                }
                else
                {
                    var raw = plan.Cells.Get(sheet.Id, embRow.Id, year);
                    plan.Results.Set(sheet.Id, embRow.Id, year, CellValue.FromInput(raw));
                }
            }
        }
    }

    /// <summary>
    /// Text shown in the shared Excel FormulaBar: which logic defines the active cell.
    /// </summary>
    public string GetFormulaBarText(
        PlanState plan,
        SheetInstance sheet,
        RowDefinition row,
        int year,
        bool preferRawInputForInputFormula)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(sheet);
        ArgumentNullException.ThrowIfNull(row);

        // Heading and spacer rows show no text.
        if (row.Type is "heading" or "spacer")
            return "";

        // Same model type choice as BuildOrderedSheetInfo, so the bar shows the definition that
        // evaluation uses.
        var modelSheetTypeId = SheetNavigatorVisibility.IsSummaAoTreeRow(sheet) ? "summa_ao" : sheet.SheetTypeId;
        if (!_model.SheetTypes.TryGetValue(modelSheetTypeId, out var sheetDef))
            return "";

        var sectionsDef = GetSectionsDef(sheetDef);
        if (sectionsDef?.Sections == null)
            return "";

        // Aggregate sheets show the override or aggregation rule text rather than the source row
        // formula.
        if (sheetDef.AggregatesFrom is { Count: > 0 })
            return GetAggregateFormulaBarText(sheetDef, row) ?? "";

        // Input rows show their raw cell text, or empty text when the cell is empty.
        if (row.Type == "input")
            return plan.Cells.Get(sheet.Id, row.Id, year) ?? "";

        // Vagnar/AO: with an active vacancy curve the row is the coupling formula on bostadsintakter.
        if (row.Id == "hyresbortfall_bostader"
            && (string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            && plan.IsVacancyCurveActive(sheet.Id))
        {
            // Fixed text describing the vacancy calculation done in CalculateInputFormulaRow.
            return "-[bostadsintakter] * vakans% / 100";
        }

        // Mirrors the vagn plain-input branch of CalculateInputFormulaRow by showing the cell
        // text.
        if (row.Type == "input_formula"
            && string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)
            && plan.IsVagnRowPlainInput(sheet.Id, row.Id))
        {
            return plan.Cells.Get(sheet.Id, row.Id, year) ?? "";
        }

        // Mirrors the AO rate-curve plain-input branch by showing the cell text.
        if (row.Type == "input_formula"
            && string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
            && row.SubsequentInput
            && !string.IsNullOrEmpty(row.RateCurveType)
            && plan.IsAoRowPlainInput(sheet.Id, row.Id))
        {
            return plan.Cells.Get(sheet.Id, row.Id, year) ?? "";
        }

        // Callers can ask for the raw cell text of any input_formula row instead of the model
        // formula.
        if (row.Type == "input_formula" && preferRawInputForInputFormula)
            return plan.Cells.Get(sheet.Id, row.Id, year) ?? "";

        var section = FindSectionForRow(sectionsDef, row.Id);
        if (section == null)
            return "";

        var isReport = sheetDef.Category == "report";
        // The base-year test uses the same rules as ordered evaluation, so the bar shows the
        // formula chosen for that year.
        var isBase = IsBaseYear(plan, sheet, section, year, isReport, UsesFirstYearAsInputBaseYear(modelSheetTypeId));

        if (row.Type is "input_formula" or "system_formula")
            return ResolveFormula(row, sectionsDef, isBase) ?? "";

        return "";
    }

    /// <summary>
    /// Returns the first section holding the row id.
    /// </summary>
    private static SectionDefinition? FindSectionForRow(SheetTypeDefinition sectionsDef, string rowId)
    {
        foreach (var section in sectionsDef.Sections)
        {
            foreach (var r in section.Rows)
            {
                if (r.Id == rowId)
                    return section;
            }
        }

        return null;
    }

    /// <summary>
    /// Mirrors CalculateAggregateRow's choice, but returns text: the override, the AGGREGATE rule
    /// itself, the local formula, or any other rule string as is.
    /// </summary>
    private static string? GetAggregateFormulaBarText(SheetTypeDefinition aggregateDef, RowDefinition row)
    {
        if (aggregateDef.FormulaOverrides != null
            && aggregateDef.FormulaOverrides.TryGetValue(row.Id, out var overrideDef))
        {
            return overrideDef.Formula;
        }

        var rule = aggregateDef.AggregationRule;
        if (rule == null)
            return null;

        var ruleStr = row.Type switch
        {
            "input" => rule.Input,
            "input_formula" => rule.InputFormula,
            "system_formula" => rule.SystemFormula,
            _ => null
        };

        if (string.IsNullOrEmpty(ruleStr))
            return null;

        if (ruleStr.StartsWith("AGGREGATE", StringComparison.Ordinal))
            return ruleStr;

        if (ruleStr == "local")
        {
            return row.GetSimpleFormula()
                   ?? row.GetFormulaByYear()?.SubsequentYear
                   ?? row.FormulaSubsequent
                   ?? row.FormulaBaseYear;
        }

        return ruleStr;
    }

    /// <summary>
    /// Precedence is simple formula, then the by-year pair, then the explicit base/subsequent pair,
    /// then the sheet default. Example: a row with only FormulaBaseYear returns null in a
    /// subsequent year and never reaches the default.
    /// </summary>
    private string? ResolveFormula(RowDefinition row, SheetTypeDefinition sheetDef, bool isBaseYear)
    {
        var simple = row.GetSimpleFormula();
        if (simple != null)
            return simple;

        var byYear = row.GetFormulaByYear();
        if (byYear != null)
            return isBaseYear ? byYear.BaseYear : byYear.SubsequentYear;

        if (row.FormulaBaseYear != null || row.FormulaSubsequent != null)
            return isBaseYear ? row.FormulaBaseYear : row.FormulaSubsequent;

        var sheetDefault = sheetDef.DefaultInputFormula;
        if (sheetDefault != null)
            return isBaseYear ? sheetDefault.BaseYear : sheetDefault.SubsequentYear;

        return null;
    }

    /// <summary>
    /// Each rate curve row gets a result for every forecast year; missing cells go through
    /// FromInput as empty text.
    /// </summary>
    private static void SeedRateCurveCellsIntoResults(PlanState plan)
    {
        foreach (var row in plan.RateCurves.Rows)
        {
            foreach (var year in plan.Settings.Years)
            {
                var raw = plan.Cells.Get("__procentkurvor__", row.Id, year);
                var value = CellValue.FromInput(raw ?? "");
                plan.Results.Set("__procentkurvor__", row.Id, year, value);
            }
        }
    }

    /// <summary>
    /// Scans every stored cell and keeps those whose year is FirstYear - 1.
    /// </summary>
    private void SeedPreYearInput(PlanState plan)
    {
        var preYear = plan.Settings.FirstYear - 1;
        foreach (var (sheetId, rowId, year, raw) in plan.Cells.GetAll())
        {
            if (year != preYear) continue;
            var value = CellValue.FromInput(raw);
            plan.Results.Set(sheetId, rowId, preYear, value);
        }
    }

    private static bool IsNyckeltal(string sheetTypeId) =>
        string.Equals(sheetTypeId, "nyckeltal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sheet types whose base year is the first forecast year even though they are reports.
    /// </summary>
    internal static bool UsesFirstYearAsInputBaseYear(string sheetTypeId) =>
        IsNyckeltal(sheetTypeId)
        || string.Equals(sheetTypeId, "skatteberakning", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reports other than first-year types are base in any year before FirstYear, so never in a
    /// forecast year. Otherwise a start-year-sensitive section uses the sheet's StartYear, and the
    /// rest use FirstYear. Example: with FirstYear 2025 and StartYear 2027, 2027 is base and 2025
    /// is not.
    /// </summary>
    private bool IsBaseYear(PlanState plan, SheetInstance sheet, SectionDefinition section, int year, bool isReport, bool baseYearIsFirstYear = false)
    {
        if (isReport && !baseYearIsFirstYear)
            return year < plan.Settings.FirstYear;

        if (section.StartYearSensitive && sheet.StartYear.HasValue)
            return year == sheet.StartYear.Value;

        return year == plan.Settings.FirstYear;
    }
}
