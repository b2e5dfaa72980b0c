/*
 * Scans a plan for sheet-qualified row references whose qualifier matches a sheet instance's label
 * rather than a known sheet type id, and returns one message per distinct finding. Cell formulas
 * are scanned first, then the Right and Bottom user-block cells of each sheet. Each text goes
 * through QualifiedRefs, which parses it and lets Collect walk the tree for (qualifier, row)
 * pairs. A single seen set spans both passes and drops repeated findings, and text that is not a
 * formula or fails to parse yields nothing.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Söker igenom planens cellformler och användarblock efter referenser till andra blad som anges
/// via bladinstansens namn i stället för bladtypens id.
/// </summary>
public static class LegacyCrossSheetRefScanner
{
    /// <summary>
    /// Returnerar ett meddelande per referens till en bladinstans via dess namn (ej ett känt typ-id
    /// i <paramref name="knownSheetTypeIds"/>).
    /// </summary>
    public static IEnumerable<string> FindUnsupportedInstanceNameRefs(
        PlanState plan,
        IEnumerable<string> knownSheetTypeIds)
    {
        // Type ids are checked before labels, case-insensitively, so a qualifier "drift" is
        // skipped when "DRIFT" is a known type id, even if some sheet is labelled "Drift".
        var typeIds = new HashSet<string>(knownSheetTypeIds, StringComparer.OrdinalIgnoreCase);
        var sheetLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var inst in plan.Sheets)
        {
            if (!string.IsNullOrWhiteSpace(inst.Label))
            {
                // Labels are trimmed here but qualifiers are not, so a qualifier with surrounding
                // spaces will not match a label.
                sheetLabels.Add(inst.Label.Trim());
            }
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var outFindings = new List<string>();

        foreach (var (sheetId, rowId, _, raw) in plan.Cells.GetAll())
        {
            foreach (var (qualifier, refRow) in QualifiedRefs(raw))
            {
                if (typeIds.Contains(qualifier))
                {
                    continue;
                }

                if (!sheetLabels.Contains(qualifier))
                {
                    continue;
                }

                // The key includes the source sheet and row, so one reference used in two cells
                // gives two messages, while the same reference repeated inside one formula gives
                // one.
                if (!seen.Add($"S|{sheetId}|{rowId}|{qualifier}|{refRow}"))
                {
                    continue;
                }

                // Falls back to the raw sheet id when no instance has that id or its label is
                // null.
                var origin = plan.Sheets.FirstOrDefault(s => s.Id == sheetId)?.Label ?? sheetId;
                outFindings.Add(Message($"«{origin}» [{rowId}]", qualifier, refRow));
            }
        }

        foreach (var inst in plan.Sheets)
        {
            if (inst.UserBlocks is not { } ub)
            {
                continue;
            }

            foreach (var region in new[] { ub.Right, ub.Bottom })
            {
                if (region is null)
                {
                    continue;
                }

                foreach (var ubCell in region.Cells)
                {
                    foreach (var (qualifier, refRow) in QualifiedRefs(ubCell.Value))
                    {
                        if (typeIds.Contains(qualifier))
                        {
                            continue;
                        }

                        if (!sheetLabels.Contains(qualifier))
                        {
                            continue;
                        }

                        // The "U|" prefix keeps user-block keys apart from the "S|" cell keys in
                        // the shared set.
                        if (!seen.Add($"U|{inst.Id}|{ubCell.Id}|{qualifier}|{refRow}"))
                        {
                            continue;
                        }

                        outFindings.Add(Message($"«{inst.Label}» user-block [{ubCell.Id}]", qualifier, refRow));
                    }
                }
            }
        }

        return outFindings;
    }

    private static string Message(string origin, string qualifier, string refRow) =>
        $"Cross-sheet via bladnamn: {origin} refererar [{qualifier}].[{refRow}] — referens till ett blad via " +
        "instansnamn stöds inte ännu (task 169). Frys värdet i mapping.csv eller bygg funktionen när en kund kräver det.";

    /// <summary>Returnerar (bladkvalificerare, rad-id) för alla bladkvalificerade radreferenser i en formel.</summary>
    private static IEnumerable<(string Qualifier, string RowId)> QualifiedRefs(
        string raw)
    {
        if (!UserCellFormula.TryGetExpression(raw, out var ex))
        {
            // Text that is not a formula yields no references.
            return Array.Empty<(string, string)>();
        }

        AstNode tree;
        try
        {
            tree = FormulaParser.Parse(ex);
        }
        catch (FormulaParseException)
        {
            // A malformed formula is skipped rather than aborting the whole scan.
            return Array.Empty<(string, string)>();
        }

        var acc = new List<(string Qualifier, string RowId)>();
        Collect(tree, acc);
        return acc;
    }

    private static void Collect(
        AstNode node,
        List<(string Qualifier, string RowId)> acc)
    {
        // Only these node kinds are walked; unqualified row references (SheetId null) and any
        // other node kinds add nothing.
        switch (node)
        {
            case RowRefNode r when r.SheetId is not null:
                acc.Add((r.SheetId, r.RowId));
                break;
            case BinaryNode b:
                Collect(b.Left, acc);
                Collect(b.Right, acc);
                break;
            case UnaryMinusNode u:
                Collect(u.Operand, acc);
                break;
            case FuncCallNode fc:
                foreach (var a in fc.Args)
                {
                    Collect(a, acc);
                }

                break;
        }
    }
}
