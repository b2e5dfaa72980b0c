/*
 * Detects same-year formula cycles. Each value whose expression parses becomes a node whose edges
 * point to the row ids it references without a sheet id, leaving out PREV/FÖREGÅENDE calls and all
 * but the first argument of YEAR/ÅR. Edges are limited to ids in the input map, and a node counts
 * as cyclic when it references itself or one of its successors can reach it again through a
 * depth-first search.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Finds cells whose formulas form a same-year dependency cycle (ignores <c>PREV()</c> and cross-sheet references).
/// </summary>
public static class UserBlockCycleDetector
{
    /// <param name="cells">Cells that have a formula expression (<c>Value</c> starts with <c>=</c>).</param>
    public static HashSet<string> FindCyclicCellIds(IReadOnlyCollection<UserBlockCell> cells)
    {
        // ToDictionary throws if two cells share an Id.
        var rawById = cells.ToDictionary(c => c.Id, c => c.Value, StringComparer.Ordinal);
        return FindCyclicIds(rawById);
    }

    /// <summary>Same as <see cref="FindCyclicCellIds"/> for any id → raw value map.</summary>
    public static HashSet<string> FindCyclicIds(IReadOnlyDictionary<string, string> rawById)
    {
        var ids = new HashSet<string>(rawById.Keys, StringComparer.Ordinal);
        var edges = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        foreach (var (id, raw) in rawById)
        {
            // Values without a formula expression, or whose formula fails to parse, get no
            // outgoing edges, so they can never lie on a cycle.
            if (!UserCellFormula.TryGetExpression(raw, out var expr))
                continue;

            AstNode ast;
            try
            {
                ast = FormulaParser.Parse(expr);
            }
            catch (FormulaParseException)
            {
                continue;
            }

            var deps = new HashSet<string>(StringComparer.Ordinal);
            CollectSameYearRefs(ast, deps);
            // References to ids outside the map are dropped, so they cannot form edges.
            deps.IntersectWith(ids);

            if (deps.Count > 0)
                edges[id] = deps;
        }

        var cyclic = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            if (!edges.TryGetValue(id, out var successors))
                continue;

            if (successors.Contains(id))
            {
                cyclic.Add(id);
                continue;
            }

            // With A→B, B→C and C→A, the search from B reaches A, so A is marked, and B and C are
            // marked in the same way; a D→A edge leaves D unmarked because nothing leads back to
            // D.
            foreach (var succ in successors)
            {
                // Each successor gets a fresh visited set, so nodes seen in an earlier failed
                // search are explored again.
                if (CanReach(succ, id, edges, new HashSet<string>(StringComparer.Ordinal)))
                {
                    cyclic.Add(id);
                    break;
                }
            }
        }

        return cyclic;
    }

    private static bool CanReach(
        string current,
        string target,
        Dictionary<string, HashSet<string>> edges,
        HashSet<string> visited)
    {
        if (string.Equals(current, target, StringComparison.Ordinal))
            return true;

        // The visited set stops endless recursion around a cycle that does not pass through the
        // target.
        if (!visited.Add(current))
            return false;

        if (edges.TryGetValue(current, out var successors))
        {
            foreach (var next in successors)
            {
                if (CanReach(next, target, edges, visited))
                    return true;
            }
        }

        return false;
    }

    /// <summary>Row references for cycle detection (skips <c>PREV()</c> and cross-sheet references; follows only the first argument of <c>YEAR()</c>).</summary>
    public static void CollectSameYearRefs(AstNode node, HashSet<string> deps)
    {
        // Literal nodes and references that carry a sheet id add nothing.
        switch (node)
        {
            case RowRefNode { SheetId: null } r:
                deps.Add(r.RowId);
                break;
            case BinaryNode b:
                CollectSameYearRefs(b.Left, deps);
                CollectSameYearRefs(b.Right, deps);
                break;
            case UnaryMinusNode u:
                CollectSameYearRefs(u.Operand, deps);
                break;
            case FuncCallNode fc:
            {
                // Upper-casing with the invariant culture lets "prev" and "Prev" be skipped as
                // well.
                var name = fc.Name.ToUpperInvariant();
                if (name is "PREV" or "FÖREGÅENDE")
                    return;

                if (name is "YEAR" or "ÅR")
                {
                    // YEAR with no arguments adds nothing, and its arguments after the first are
                    // never searched.
                    if (fc.Args.Count > 0)
                        CollectSameYearRefs(fc.Args[0], deps);
                    return;
                }

                foreach (var a in fc.Args)
                    CollectSameYearRefs(a, deps);
                break;
            }
        }
    }
}
