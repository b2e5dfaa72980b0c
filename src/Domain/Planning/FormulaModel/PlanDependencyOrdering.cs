/*
 * Builds a dependency graph over plan cells, keyed by sheet, row and year, and derives an
 * evaluation order for each year. Build creates an empty instance and hands it to a private
 * GraphBuilder. For each configured year in turn, the builder collects nodes from sheet rows,
 * embedded subtotal rows and user-block cells. It records each node's same-year and cross-year
 * dependencies, taken from parsed formulas or from aggregation rules, and then sorts that year's
 * nodes with Kahn's algorithm. Only same-year edges affect the order, cycles are recorded instead
 * of thrown, and every accessor reads state that is filled only during Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Beroendegraf för planens celler.
/// Noder är (sheetId, rowId, year) snarare än bara (sheetId, rowId).
/// Beroenden inom samma år styr den topologiska ordningen per år; beroenden över år
/// registreras separat. Åren utvärderas i följd.
/// </summary>
public sealed class PlanDependencyOrdering
{
    /// <summary>
    /// Maps each dependent node to the nodes it reads in the same year, across all years. Lists may
    /// hold duplicates, self-references or nodes that never became graph nodes; TopologicalSort
    /// filters these out.
    /// </summary>
    private readonly Dictionary<CellNode, List<CellNode>> _sameYearDeps = new();
    /// <summary>
    /// Edges to other years, such as those from PREV, YEAR or SUM_YEARS. They are stored for lookup
    /// but never affect ordering.
    /// </summary>
    private readonly Dictionary<CellNode, List<CellNode>> _crossYearDeps = new();
    /// <summary>
    /// Filled once per BuildYear call. If Settings.Years lists a year twice, the later build
    /// overwrites the order, and _years then holds that year twice.
    /// </summary>
    private readonly Dictionary<int, List<CellNode>> _orderByYear = new();
    /// <summary>
    /// Kept in Settings.Years order, so FullOrder places earlier-listed years' cells before later
    /// ones.
    /// </summary>
    private readonly List<int> _years = new();
    /// <summary>
    /// At most one entry per year. It holds every node that Kahn's algorithm could not emit, which
    /// includes nodes that only depend on a cycle.
    /// </summary>
    private readonly List<IReadOnlyList<CellNode>> _cycles = new();

    /// <summary>
    /// The constructor is private, so instances exist only through Build, fully populated.
    /// </summary>
    private PlanDependencyOrdering() { }

    public IReadOnlyList<int> Years => _years;
    public IReadOnlyList<IReadOnlyList<CellNode>> Cycles => _cycles;

    /// <summary>Topologiskt sorterade celler för ett givet år.</summary>
    public IReadOnlyList<CellNode> OrderForYear(int year) =>
        _orderByYear.TryGetValue(year, out var order) ? order : Array.Empty<CellNode>();

    /// <summary>Alla års ordningar sammanfogade i årsföljd.</summary>
    public IReadOnlyList<CellNode> FullOrder()
    {
        var result = new List<CellNode>();
        // Prior-year cells come first when Settings.Years is ascending, which suits PREV-style
        // references. References to later years (YEAR with a later literal, or SUM_YEARS) point
        // forward in this list.
        foreach (var year in _years)
            result.AddRange(OrderForYear(year));
        return result;
    }

    /// <summary>Beroenden inom samma år för noden.</summary>
    public IReadOnlyCollection<CellNode> SameYearDependencies(CellNode node) =>
        _sameYearDeps.TryGetValue(node, out var deps) ? deps : Array.Empty<CellNode>();

    /// <summary>Beroenden till andra år. Används inte i ordningen inom året.</summary>
    public IReadOnlyCollection<CellNode> CrossYearDependencies(CellNode node) =>
        _crossYearDeps.TryGetValue(node, out var deps) ? deps : Array.Empty<CellNode>();

    /// <summary>Bygger beroendegrafen för hela planen (alla år).</summary>
    /// <param name="model">Statisk modell (bladtyper och regler).</param>
    /// <param name="plan">Planen.</param>
    public static PlanDependencyOrdering Build(CoreModel model, PlanState plan)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(plan);

        var ordering = new PlanDependencyOrdering();
        // The builder writes straight into the private collections of ordering, so the instance is
        // complete only once BuildAllYears returns.
        var builder = new GraphBuilder(model, plan, ordering);
        builder.BuildAllYears();
        return ordering;
    }

    // ═══ Internal builder (not exposed) ═══

    private sealed class GraphBuilder
    {
        private readonly CoreModel _model;
        private readonly PlanState _plan;
        private readonly PlanDependencyOrdering _result;

        public GraphBuilder(CoreModel model, PlanState plan, PlanDependencyOrdering result)
        {
            _model = model;
            _plan = plan;
            _result = result;
        }

        public void BuildAllYears()
        {
            // Each year is built completely, including its sort, before the next year starts.
            foreach (var year in _plan.Settings.Years)
            {
                _result._years.Add(year);
                BuildYear(year);
            }
        }

        private void BuildYear(int year)
        {
            // nodes keeps insertion order, which decides tie order in the sort. nodeSet removes
            // duplicates and later tells the sort which edge targets belong to this year.
            var nodes = new List<CellNode>();
            var nodeSet = new HashSet<CellNode>();

            void AddNode(CellNode n)
            {
                if (nodeSet.Add(n))
                    nodes.Add(n);
            }

            foreach (var sheet in _plan.Sheets)
            {
                // Sheets that IsSummaAoTreeRow matches are looked up under "summa_ao". A sheet
                // whose type is unknown contributes nothing, including its user-block cells,
                // because the continue skips the whole sheet.
                var sheetTypeId = SheetNavigatorVisibility.IsSummaAoTreeRow(sheet) ? "summa_ao" : sheet.SheetTypeId;
                if (!_model.SheetTypes.TryGetValue(sheetTypeId, out var sheetDef)) continue;

                // A sum sheet without its own sections borrows the row layout of its first
                // aggregated type. With no layout, the row loop is skipped, but user-block cells
                // are still added.
                var sectionsDef = GetSectionsDef(sheetDef);
                if (sectionsDef?.Sections is null) continue;

                foreach (var section in sectionsDef.Sections)
                {
                    var hasAggregates = sheetDef.AggregatesFrom is { Count: > 0 };
                    var isReport = sheetDef.Category == "report";
                    // Uses the sheet's own type id, even when the definition was looked up as
                    // "summa_ao".
                    var isNyckeltal = IsNyckeltal(sheet.SheetTypeId);

                    foreach (var row in section.Rows)
                    {
                        // Heading rows get no node at all.
                        if (row.Type == "heading") continue;
                        
                        var node = new CellNode(sheet.Id, row.Id, year);
                        AddNode(node);

                        // isNyckeltal is passed as the baseYearIsFirstYear parameter, so nyckeltal
                        // report sheets use the single-first-year rule.
                        var isBaseYear = IsBaseYear(sheet, section, year, isReport, isNyckeltal);

                        // A sheet whose AggregatesFrom is null or empty resolves its rows through
                        // formulas; any other sheet takes them from its aggregation rules.
                        if (!hasAggregates)
                        {
                            // Base sheet: resolve through AST
                            var (same, cross) = ComputeSheetRowDeps(sheet, sectionsDef, row, year, isBaseYear);
                            Record(node, same, cross);
                        }
                        else
                        {
                            // Sum sheet aggregate row
                            var (same, cross) = ComputeSummaRowDeps(sheet, sheetDef, row, year);
                            Record(node, same, cross);
                        }

                        // Inbäddade rader i radens delsummegrupp blir egna noder.
                        if (row.SubtotalGroup != null)
                        {
                            // The same embedded row can appear under several rows of one group.
                            // AddNode keeps a single node, but Record appends the edges again; the
                            // sort drops the duplicates.
                            foreach (var em in _plan.EmbeddedRowsInGroup(row.SubtotalGroup))
                            {
                                var emNode = new CellNode(sheet.Id, em.Id, year);
                                AddNode(emNode);
                                // På summablad aggregeras de från källbladen.
                                if (hasAggregates)
                                {
                                    // On sum sheets, an embedded row depends on the row with the
                                    // same id on every aggregable source sheet. On base sheets, it
                                    // gets a node but no edges here.
                                    Record(emNode, AggregateEdges(sheetDef, emNode.RowId, year), new List<CellNode>());
                                }
                            }
                        }
                    }
                }

                // User blocks need to be added per sheet.
                foreach (var cell in EnumerateUserBlockCells(sheet))
                {
                    // User-block cells become nodes on every sheet except user_tab sheets.
                    var cellNode = new CellNode(sheet.Id, cell.Id, year);
                    AddNode(cellNode);
                    // A non-formula cell, or a formula value of a single character, stays as a
                    // node without edges. Otherwise the first character is dropped before parsing.
                    if (!cell.IsFormula || cell.Value.Length <= 1) continue;
                    var formula = cell.Value[1..];
                    // IsSumma is false, so AGGREGATE in a user-block formula adds no edges.
                    // TypeDef is the sheet's own definition, which SUM_GROUP resolves again
                    // through GetSectionsDef.
                    var ctx = new WalkContext(sheet, cell.Id, year, false, sheetDef);
                    var (same, cross) = WalkFormula(formula, ctx);
                    Record(cellNode, same, cross);
                }
            }

            // === Topologisk sortering inom året ===
            var order = TopologicalSort(nodes, nodeSet, year);
            // Replaces any earlier order stored for this year.
            _result._orderByYear[year] = order;
        }

        /// <summary>
        /// The first non-empty list for a node is stored by reference and later lists are appended
        /// to it. Empty lists store nothing, so lookups fall back to empty arrays.
        /// </summary>
        private void Record(CellNode node, List<CellNode> same, List<CellNode> cross)
        {
            if (same.Count > 0)
            {
                if (_result._sameYearDeps.TryGetValue(node, out var existing))
                    existing.AddRange(same);
                else
                    _result._sameYearDeps[node] = same;
            }
            if (cross.Count > 0)
            {
                if (_result._crossYearDeps.TryGetValue(node, out var existing))
                    existing.AddRange(cross);
                else
                    _result._crossYearDeps[node] = cross;
            }
        }

        // ─── Grundblad ───

        private (List<CellNode> same, List<CellNode> cross) ComputeSheetRowDeps(
            SheetInstance sheet, SheetTypeDefinition sectionsDef, RowDefinition row, int year, bool isBaseYear)
        {
            // IsSumma false: AGGREGATE calls in base-sheet formulas produce no edges.
            var ctx = new WalkContext(sheet, row.Id, year, false, sectionsDef);
            var empty = (new List<CellNode>(), new List<CellNode>());

            // Systemrader: radens egen formel.
            if (row.Type == "system_formula")
            {
                // System rows ignore user cell formulas, get no default input formula and skip the
                // vacancy edge.
                var formula = ResolveFormula(row, sectionsDef, isBaseYear);
                return formula is null ? empty : WalkFormula(formula, ctx);
            }

            (List<CellNode> same, List<CellNode> cross) result;

            // Användarens formel i cellen har företräde.
            if (UserCellFormula.TryGetExpression(_plan.Cells.Get(sheet.Id, row.Id, year), out var userExpr))
            {
                // A user formula in this year's cell overrides the row definition, whatever the
                // row type.
                result = WalkFormula(userExpr, ctx);
            }
            // Inmatningsrader är konstanter; övriga rader följer sin formel.
            else if (row.Type == "input")
            {
                // An input row without a user formula has no formula edges, but the vacancy edge
                // below can still be added.
                result = empty;
            }
            else
            {
                // Passing true makes the sheet type's DefaultInputFormula the final fallback.
                var formula2 = ResolveFormula(row, sectionsDef, isBaseYear, true);
                result = formula2 is null ? empty : WalkFormula(formula2, ctx);
            }

            AddVacancyHyresbortfallDependency(sheet, row, year, result.same);
            return result;
        }

        private void AddVacancyHyresbortfallDependency(SheetInstance sheet, RowDefinition row, int year, List<CellNode> same)
        {
            // Adds an edge that no formula states: on ao or vagn sheets (matched
            // case-insensitively) with an active vacancy curve, this row reads the same sheet's
            // bostadsintakter in the same year.
            if (row.Id != "hyresbortfall_bostader") return;
            if (!string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase)) return;
            if (!_plan.IsVacancyCurveActive(sheet.Id)) return;

            same.Add(new CellNode(sheet.Id, "bostadsintakter", year));
        }

        private (List<CellNode> same, List<CellNode> cross) ComputeSummaRowDeps(
            SheetInstance sheet, SheetTypeDefinition aggregateDef, RowDefinition row, int year)
        {
            // IsSumma true, so an AGGREGATE call inside an override adds aggregate edges.
            var ctx = new WalkContext(sheet, row.Id, year, true, aggregateDef);

            // A formula override for the row id takes precedence over every aggregation rule.
            if (aggregateDef.FormulaOverrides is not null && aggregateDef.FormulaOverrides.TryGetValue(row.Id, out var fo))
            {
                return WalkFormula(fo.Formula, ctx);
            }

            // The rule is chosen by row type. Any other row type, or a missing AggregationRule,
            // gives no edges.
            var aggregationRule = aggregateDef.AggregationRule;
            var rule = aggregationRule is null
                ? null
                : row.Type switch
                {
                    "input" => aggregationRule.Input,
                    "input_formula" => aggregationRule.InputFormula,
                    "system_formula" => aggregationRule.SystemFormula,
                    _ => null,
                };

            // Any rule text starting with "AGGREGATE" (ordinal, case-sensitive) means aggregating
            // from source sheets. Nothing after that prefix is examined.
            if (rule is not null && rule.StartsWith("AGGREGATE", StringComparison.Ordinal))
            {
                return (AggregateEdges(aggregateDef, row.Id, year), new List<CellNode>());
            }

            if (rule == "local")
            {
                // Prefers the simple formula, then the by-year subsequent formula, then
                // FormulaSubsequent, then FormulaBaseYear. The base-year variant is used only when
                // nothing else exists, whatever the year.
                var formula = row.GetSimpleFormula() ?? row.GetFormulaByYear()?.SubsequentYear ?? row.FormulaSubsequent ?? row.FormulaBaseYear;
                if (formula is not null)
                    return WalkFormula(formula, ctx);
            }

            return (new List<CellNode>(), new List<CellNode>());
        }

        /// <summary>
        /// Gives one edge per aggregable sheet of each listed type, with the same row id and year.
        /// For example, AggregatesFrom [ao, vagn] with two ao sheets and one vagn sheet yields
        /// three edges. A type listed twice yields duplicate edges.
        /// </summary>
        private List<CellNode> AggregateEdges(SheetTypeDefinition aggregateDef, string rowId, int year)
        {
            var edges = new List<CellNode>();
            if (aggregateDef.AggregatesFrom is null) return edges;

            foreach (var sheetType in aggregateDef.AggregatesFrom)
            {
                foreach (var sd in _plan.AggregableSheetsOfType(sheetType))
                {
                    edges.Add(new CellNode(sd.Id, rowId, year));
                }
            }

            return edges;
        }

        // ─── Formelgenomgång (WalkFormula) ───

        private (List<CellNode> same, List<CellNode> cross) WalkFormula(string formula, WalkContext ctx)
        {
            // Lists are fresh per call, and the caller may keep them in _sameYearDeps through
            // Record.
            var same = new List<CellNode>();
            var cross = new List<CellNode>();

            try
            {
                // Only FormulaParseException is caught, and then the formula contributes no edges.
                // Any other exception propagates.
                var ast = FormulaParser.Parse(formula);
                Walk(ast, ctx, same, cross);
            }
            catch (FormulaParseException)
            {
                // Felaktig formel: inga beroenden.
            }

            return (same, cross);
        }

        /// <summary>
        /// Only row references, binary, unary-minus and function nodes are inspected. Any other
        /// node kind contributes nothing.
        /// </summary>
        private void Walk(AstNode node, WalkContext ctx, List<CellNode> same, List<CellNode> cross)
        {
            switch (node)
            {
                case RowRefNode rr:
                    {
                        // Row ids are passed through NormalizeCellId before nodes are built from
                        // them.
                        var canonical = UserBlockRegion.NormalizeCellId(rr.RowId);
                        // An unqualified reference means the current sheet.
                        if (rr.SheetId is null)
                        {
                            same.Add(new CellNode(ctx.Sheet.Id, canonical, ctx.Year));
                        }
                        else
                        {
                            // Bladreferens: alla blad av den typen.
                            foreach (var target in _plan.SheetsOfType(rr.SheetId))
                            {
                                // A qualified reference names a sheet type and fans out to every
                                // sheet of that type. If there is no such sheet, there is no edge.
                                same.Add(new CellNode(target.Id, canonical, ctx.Year));
                            }
                        }
                        break;
                    }
                case BinaryNode bn:
                    Walk(bn.Left, ctx, same, cross);
                    Walk(bn.Right, ctx, same, cross);
                    break;
                case UnaryMinusNode um:
                    Walk(um.Operand, ctx, same, cross);
                    break;
                case FuncCallNode fn:
                    WalkFunc(fn, ctx, same, cross);
                    break;
            }
        }

        private void WalkFunc(FuncCallNode f, WalkContext ctx, List<CellNode> same, List<CellNode> cross)
        {
            // Names are matched case-insensitively, and each Swedish alias shares the handling of
            // its English name.
            switch (f.Name.ToUpperInvariant())
            {
                case "PREV":
                case "FÖREGÅENDE":
                    // Defaults to self's prior year.
                    if (f.Args.Count == 0)
                    {
                        // PREV() without arguments points to the cell's own prior year: row x in
                        // 2025 gives (sheet, x, 2024). If the first argument is not a row
                        // reference, nothing is recorded and the arguments are not walked.
                        cross.Add(new CellNode(ctx.Sheet.Id, ctx.RowId, ctx.Year - 1));
                    }
                    else if (f.Args[0] is RowRefNode r)
                    {
                        cross.AddRange(CrossYearRefs(r, ctx, ctx.Year - 1));
                    }
                    break;

                case "YEAR":
                case "ÅR":
                    // Looks at the arguments.
                    if (f.Args.Count >= 2 && f.Args[1] is RowRefNode yr)
                    {
                        // The year must be a numeric literal; an expression gives no edge. An edge
                        // is cross-year even when the target equals the current year, so it never
                        // orders the cell.
                        var targetYear = TryConstantYear(f.Args[0]);
                        if (targetYear is int ty)
                            cross.AddRange(CrossYearRefs(yr, ctx, ty));
                    }
                    break;

                case "SUMMERA_ÅR":
                case "SUM_YEARS":
                    if (f.Args.Count >= 1 && f.Args[0] is RowRefNode syr)
                    {
                        // Every plan year is listed, including the current one. The current year
                        // is a same-year edge so it orders the cell; other years are cross-year.
                        foreach (var y in _plan.Settings.Years)
                        {
                            // Example: with years 2024–2026 and the cell evaluated in 2025, the
                            // 2025 reference is a same-year edge and the 2024 and 2026 references
                            // are cross-year.
                            if (y == ctx.Year)
                                same.AddRange(CrossYearRefs(syr, ctx, y));
                            else
                                cross.AddRange(CrossYearRefs(syr, ctx, y));
                        }
                    }
                    break;

                case "AGGREGATE":
                    // Only sum-sheet contexts aggregate; arguments are ignored. The edges use the
                    // context's own row id.
                    if (ctx.IsSumma)
                    {
                        same.AddRange(AggregateEdges(ctx.TypeDef, ctx.RowId, ctx.Year));
                    }
                    break;

                case "SUM_GROUP":
                    // The group id is the name of the function call in the first argument. Any
                    // other argument shape adds no edges.
                    if (f.Args.Count > 0 && f.Args[0] is FuncCallNode gf)
                    {
                        AddSumGroupDeps(gf.Name, ctx, same);
                    }
                    break;

                // The arguments of these functions are not walked, so row references inside them
                // create no edges.
                case "PREV_INPUT":
                case "PLAN_YEAR":
                case "SETTING":
                case "PLAN_ÅR":
                case "INPUT":
                case "START_INPUT":
                case "RATE_PCT":
                case "PLAN_FIRST_YEAR":
                case "PLAN_STARTÅR":
                    // Inga beroenden som kanter.
                    break;

                default:
                    // Any other function has all its arguments walked, so nested references still
                    // produce edges.
                    foreach (var arg in f.Args)
                        Walk(arg, ctx, same, cross);
                    break;
            }
        }

        /// <summary>
        /// Uses the same sheet fan-out as a RowRefNode in Walk, but at an explicit target year.
        /// </summary>
        private List<CellNode> CrossYearRefs(RowRefNode r, WalkContext ctx, int targetYear)
        {
            var refs = new List<CellNode>();
            var rowId = UserBlockRegion.NormalizeCellId(r.RowId);
            if (r.SheetId is null)
            {
                refs.Add(new CellNode(ctx.Sheet.Id, rowId, targetYear));
            }
            else
            {
                foreach (var target in _plan.SheetsOfType(r.SheetId))
                {
                    refs.Add(new CellNode(target.Id, rowId, targetYear));
                }
            }

            return refs;
        }

        /// <summary>
        /// Math.Round uses midpoint-to-even rounding, so 2024.5 becomes 2024 and 2025.5 becomes
        /// 2026.
        /// </summary>
        private static int? TryConstantYear(AstNode node) => node is NumberNode num ? (int)Math.Round(num.Value) : null;


        /// <summary>
        /// The calling row itself may belong to the group; that self-edge is dropped in the sort.
        /// Embedded rows from the plan are attached to the current sheet's id.
        /// </summary>
        private void AddSumGroupDeps(string groupId, WalkContext ctx, List<CellNode> same)
        {
            // Rad-SUM_GROUP aggregerar alla rader med samma subtotalGroup
            var sectionsDef = GetSectionsDef(ctx.TypeDef);
            if (sectionsDef?.Sections is not null)
            {
                foreach (var sec in sectionsDef.Sections)
                {
                    foreach (var r in sec.Rows)
                    {
                        if (r.SubtotalGroup == groupId)
                            same.Add(new CellNode(ctx.Sheet.Id, r.Id, ctx.Year));
                    }
                }
            }
            // Och eventuellt inbäddade rader
            foreach (var em in _plan.EmbeddedRowsInGroup(groupId))
                same.Add(new CellNode(ctx.Sheet.Id, em.Id, ctx.Year));
        }

        // ─── Cross-sheet enumerations ───

        private IEnumerable<UserBlockCell> EnumerateUserBlockCells(SheetInstance sheet)
        {
            // Blocks are read right first, then bottom; either block may be absent.
            if (string.Equals(sheet.SheetTypeId, "user_tab", StringComparison.Ordinal)) yield break;
            if (sheet.UserBlocks?.Right is not null)
                foreach (var c in sheet.UserBlocks.Right.Cells) yield return c;
            if (sheet.UserBlocks?.Bottom is not null)
                foreach (var c in sheet.UserBlocks.Bottom.Cells) yield return c;
        }

        // ─── Topologisk sortering ───

        private List<CellNode> TopologicalSort(
            List<CellNode> nodes, HashSet<CellNode> nodeSet, int year)
        {
            // Rebuilds local adjacency from the accumulated _sameYearDeps, keeping only edges that
            // are valid for this year.
            var sameDeps = new Dictionary<CellNode, List<CellNode>>();
            var reverseDeps = new Dictionary<CellNode, List<CellNode>>();
            var inDegree = new Dictionary<CellNode, int>();

            // Initiera för alla noder.
            foreach (var node in nodes)
            {
                sameDeps[node] = new List<CellNode>();
                inDegree[node] = 0;
            }

            // Kanter bara från beroenden inom samma år.
            foreach (var node in nodes)
            {
                if (_result._sameYearDeps.TryGetValue(node, out var deps))
                {
                    foreach (var dep in deps)
                    {
                        // Keeps an edge only if the target is a node this year, is not the node
                        // itself and is not already kept. For example, deps [B, B, A, X] on node
                        // A, where X is not a node, give an in-degree of 1.
                        if (nodeSet.Contains(dep) && !dep.Equals(node) && !sameDeps[node].Contains(dep))
                        {
                            sameDeps[node].Add(dep);
                            inDegree[node]++;
                            // The reverse map lets each emitted node release its dependents.
                            if (!reverseDeps.TryGetValue(dep, out var list))
                                reverseDeps[dep] = list = new List<CellNode>();
                            list.Add(node);
                        }
                    }
                }
            }

            // Kahns algoritm.
            var order = new List<CellNode>();
            // Seeds the queue in insertion order, and processing is FIFO, so the same plan always
            // yields the same order.
            var queue = new Queue<CellNode>(nodes.Where(n => inDegree[n] == 0));

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                order.Add(current);

                if (reverseDeps.TryGetValue(current, out var dependents))
                {
                    foreach (var dep in dependents)
                    {
                        inDegree[dep]--;
                        if (inDegree[dep] == 0)
                            queue.Enqueue(dep);
                    }
                }
            }

            // Cykler: återstående noder registreras och läggs sist, utan exception.
            if (order.Count < nodes.Count)
            {
                // The remainder keeps insertion order. Cycle members and their downstream nodes
                // all land in one Cycles entry for this year.
                var remainder = nodes.Where(n => !order.Contains(n)).ToList();
                _result._cycles.Add(remainder);
                order.AddRange(remainder);
            }

            return order;
        }

        // ─── Hjälpmetoder ───

        private SheetTypeDefinition? GetSectionsDef(SheetTypeDefinition sheetDef)
        {
            // A sheet type's own sections win. Otherwise the first aggregated type supplies the
            // layout, and null makes callers skip it.
            if (sheetDef.Sections is not null) return sheetDef;
            if (sheetDef.AggregatesFrom is { Count: > 0 })
            {
                var firstAg = sheetDef.AggregatesFrom[0];
                if (_model.SheetTypes.TryGetValue(firstAg, out var res))
                    return res;
            }

            return null;
        }

        private static string? ResolveFormula(RowDefinition row, SheetTypeDefinition sheetDef, bool isBaseYear, bool allowDefaultInputFormula = false)
        {
            // Precedence is the simple formula, then the by-year pair, then the separate base and
            // subsequent fields, then optionally the sheet default.
            var simple = row.GetSimpleFormula();
            if (simple is not null) return simple;

            var fby = row.GetFormulaByYear();
            if (fby is not null)
                return isBaseYear ? fby.BaseYear : fby.SubsequentYear;

            // Once either field is set, the other year's field is returned even if it is null.
            if (row.FormulaBaseYear is not null || row.FormulaSubsequent is not null)
                return isBaseYear ? row.FormulaBaseYear : row.FormulaSubsequent;

            if (!allowDefaultInputFormula) return null;

            var defaultInput = sheetDef.DefaultInputFormula;
            if (defaultInput is not null)
                return isBaseYear ? defaultInput.BaseYear : defaultInput.SubsequentYear;

            return null;
        }

        private bool IsBaseYear(SheetInstance sheet, SectionDefinition section, int year, bool isReport, bool baseYearIsFirstYear)
        {
            // Report sheets other than nyckeltal treat every year before FirstYear as base. With
            // FirstYear 2025, 2024 counts as base and 2025 does not.
            if (isReport && !baseYearIsFirstYear)
                return year < _plan.Settings.FirstYear;

            // In start-year-sensitive sections, only the sheet's StartYear counts as base. Without
            // a StartYear, the FirstYear rule applies.
            if (section.StartYearSensitive)
            {
                if (sheet.StartYear is int cy)
                    return year == cy;
            }

            return year == _plan.Settings.FirstYear;
        }

        /// <summary>
        /// Case-insensitive match, unlike the ordinal user_tab check.
        /// </summary>
        private static bool IsNyckeltal(string sheetTypeId) =>
            string.Equals(sheetTypeId, "nyckeltal", StringComparison.OrdinalIgnoreCase);

        // ─── Walk context ───

        private readonly record struct WalkContext(
            SheetInstance Sheet,
            string RowId,
            int Year,
            bool IsSumma,
            SheetTypeDefinition TypeDef);
    }
}
