/*
 * Builds a directed graph of same-sheet, same-year row dependencies from a CoreModel's formulas
 * and looks for circular references in it. Build walks the sections of each non-aggregator sheet
 * type and adds every non-heading row as a node. It then parses each of the row's formula strings
 * and walks the syntax tree to collect the rows it reads. Sheet-qualified references and anything
 * inside PREV add no edges. FindCycles runs a depth-first search that tracks which nodes are on
 * the current path, and Validate turns the first cycle it finds into a message.
 */
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public class DependencyGraph
{
    /// <summary>
    /// Maps a row id to the ids its formulas read. Rows without references get no entry, so a node
    /// can exist in _allNodes without being a key here.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _edges = new();
    /// <summary>
    /// Holds every non-heading row Build visited, including rows with no formulas, so the cycle
    /// search starts from all of them.
    /// </summary>
    private readonly HashSet<string> _allNodes = new();

    public IReadOnlyDictionary<string, HashSet<string>> Edges => _edges;
    public IReadOnlyCollection<string> Nodes => _allNodes;

    public static DependencyGraph Build(CoreModel model)
    {
        var graph = new DependencyGraph();

        foreach (var (sheetTypeId, sheetDef) in model.SheetTypes)
        {
            if (sheetDef.Sections == null) continue;

            // Sheet types with a non-empty AggregatesFrom are skipped entirely, so their rows are
            // neither nodes nor edge sources.
            bool isAggregator = sheetDef.AggregatesFrom != null && sheetDef.AggregatesFrom.Count > 0;
            if (isAggregator) continue;

            foreach (var section in sheetDef.Sections)
            {
                foreach (var row in section.Rows)
                {
                    if (row.Type == "heading") continue;
                    graph._allNodes.Add(row.Id);

                    var deps = new HashSet<string>();
                    CollectDependencies(row, sheetDef, deps);

                    // Only non-empty sets are stored, which is why GetDependencies must fall back
                    // to an empty array for unknown or formula-free rows.
                    if (deps.Count > 0)
                        graph._edges[row.Id] = deps;
                }
            }
        }

        return graph;
    }

    // Find all cycles — returns list of paths
    public List<List<string>> FindCycles()
    {
        var cycles = new List<List<string>>();
        // visited marks nodes already explored from any root. inStack and path both describe the
        // current recursion chain; path keeps its order so a cycle can be sliced out of it.
        var visited = new HashSet<string>();
        var inStack = new HashSet<string>();
        var path = new List<string>();

        // Each node not reached from an earlier root starts a new search, so disconnected parts of
        // the graph are also checked.
        foreach (var node in _allNodes)
            if (!visited.Contains(node))
                Dfs(node, visited, inStack, path, cycles);

        return cycles;
    }

    // Returns a user-friendly cycle path string or null if no cycles
    public string Validate()
    {
        var cycles = FindCycles();
        if (cycles.Count == 0) return null;
        // Only the first cycle found is reported, and which one comes first depends on HashSet
        // enumeration order.
        var first = cycles[0];
        return $"Circular reference detected: {string.Join(" → ", first)}";
    }

    public IReadOnlyCollection<string> GetDependencies(string rowId)
    {
        return _edges.TryGetValue(rowId, out var deps) ? deps : Array.Empty<string>();
    }

    public IReadOnlyCollection<string> GetDependents(string rowId)
    {
        // There is no reverse index, so this scans every edge set on each call.
        var result = new HashSet<string>();
        foreach (var (dependent, deps) in _edges)
            if (deps.Contains(rowId)) result.Add(dependent);
        return result;
    }

    private void Dfs(string node, HashSet<string> visited, HashSet<string> inStack, List<string> path, List<List<string>> cycles)
    {
        visited.Add(node);
        inStack.Add(node);
        path.Add(node);

        if (_edges.TryGetValue(node, out var neighbors))
        {
            foreach (var neighbor in neighbors)
            {
                // A neighbour that is visited but no longer on the stack was finished in an
                // earlier branch, so it cannot close a cycle through the current path.
                if (!visited.Contains(neighbor))
                    Dfs(neighbor, visited, inStack, path, cycles);
                else if (inStack.Contains(neighbor))
                {
                    // Example: if path is A, B, C and C reads A, then IndexOf gives 0 and the
                    // recorded cycle is A, B, C, A.
                    int cycleStart = path.IndexOf(neighbor);
                    var cycle = path.Skip(cycleStart).ToList();
                    cycle.Add(neighbor);
                    cycles.Add(cycle);
                }
            }
        }

        // Backtracking pops the node so that path and inStack keep mirroring the recursion.
        // Without this, later branches would report false cycles.
        path.RemoveAt(path.Count - 1);
        inStack.Remove(node);
    }

    /// <summary>
    /// Takes the union of refs from every formula variant: the simple formula, the per-year pair,
    /// the separate base and subsequent fields, and the sheet's default input formula.
    /// </summary>
    private static void CollectDependencies(RowDefinition row, SheetTypeDefinition sheetDef, HashSet<string> deps)
    {
        // Collect all formula strings
        var formulas = new List<string>();

        var simple = row.GetSimpleFormula();
        if (simple != null) formulas.Add(simple);

        var byYear = row.GetFormulaByYear();
        if (byYear != null)
        {
            if (byYear.BaseYear != null) formulas.Add(byYear.BaseYear);
            if (byYear.SubsequentYear != null) formulas.Add(byYear.SubsequentYear);
        }

        if (row.FormulaSubsequent != null) formulas.Add(row.FormulaSubsequent);
        if (row.FormulaBaseYear != null) formulas.Add(row.FormulaBaseYear);

        var defaultInput = sheetDef.DefaultInputFormula;
        // The sheet-level default input formula counts only for rows of type input_formula.
        if (defaultInput != null && row.Type == "input_formula")
        {
            if (defaultInput.BaseYear != null) formulas.Add(defaultInput.BaseYear);
            if (defaultInput.SubsequentYear != null) formulas.Add(defaultInput.SubsequentYear);
        }

        foreach (var formula in formulas)
            ExtractRefs(formula, deps);
    }

    private static void ExtractRefs(string formula, HashSet<string> deps)
    {
        // Parse failures are swallowed, so a bad formula contributes no edges instead of aborting
        // Build.
        try
        {
            var ast = FormulaParser.Parse(formula);
            WalkAst(ast, deps);
        }
        catch (FormulaParseException)
        {
            // ignore unparseable formulas
        }
    }

    private static void WalkAst(AstNode node, HashSet<string> deps)
    {
        switch (node)
        {
            case RowRefNode rr:
                if (rr.SheetId == null) // only same-year same-sheet refs create edges
                    deps.Add(rr.RowId);
                break;
            case BinaryNode bin:
                WalkAst(bin.Left, deps);
                WalkAst(bin.Right, deps);
                break;
            case UnaryMinusNode un:
                WalkAst(un.Operand, deps);
                break;
            // Function names are matched case-insensitively in both forms. Arguments of PREV are
            // skipped entirely. For YEAR only the first argument is walked. For every other
            // function all arguments are walked. Literal and other node kinds fall through and add
            // nothing.
            case FuncCallNode fn:
                // PREV → no edge within year (PREV is previous year — not a same-year dependency)
                // YEAR → inner arg may have edges
                if (fn.Name.ToUpperInvariant() is "PREV" or "FÖREGÅENDE")
                    break; // no edge
                if (fn.Name.ToUpperInvariant() is "YEAR" or "ÅR")
                {
                    if (fn.Args.Count > 0) WalkAst(fn.Args[0], deps);
                    break;
                }
                foreach (var arg in fn.Args) WalkAst(arg, deps);
                break;
        }
    }
}
