/*
 * Stops formulas outside egen_rapport sheets from reading egen_rapport sheets.
 * ValidateFormulaReferences checks the source sheet's type, extracts and parses the expression,
 * and gathers every sheet qualifier in the tree. It returns ForbiddenMessage on the first
 * qualifier that QualifiesAsEgenRapport matches, and otherwise returns null.
 */
using System.Linq;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class EgenRapportDownstreamGuard
{
    /// <summary>
    /// A null result from ValidateFormulaReferences means the formula passes. This text is the only
    /// rejection value.
    /// </summary>
    public const string ForbiddenMessage = "Referenser till egna rapporter är inte tillåtna från denna tabell.";

    /// <summary>
    /// Rejects sheet-qualified refs to a sheet id or label equal to <c>egen_rapport</c> when the row being edited
    /// is not in a sheet where SheetTypeId is <c>egen_rapport</c> (e.g. template formulas may use qualifiers).
    /// </summary>
    public static string ValidateFormulaReferences(PlanState plan, string sourceSheetId, string raw)
    {
        // Formulas edited inside an egen_rapport sheet may reference other reports freely.
        if (IsEgenRapportContext(plan, sourceSheetId))
            return null;

        // Plain input with no formula expression cannot hold references, so it passes.
        if (!UserCellFormula.TryGetExpression(raw, out var expr))
            return null;

        AstNode ast;
        try
        {
            ast = FormulaParser.Parse(expr);
        }
        catch (FormulaParseException)
        {
            // Unparseable formulas pass this check because no qualifiers can be read from them.
            return null;
        }

        foreach (var qualifier in CollectSheetQualifiers(ast))
        {
            if (QualifiesAsEgenRapport(plan, qualifier))
                return ForbiddenMessage;
        }

        return null;
    }

    /// <summary>
    /// A qualifier matches the literal type id, or the label or id of any sheet whose SheetTypeId
    /// is exactly egen_rapport; the qualifier comparisons ignore case. Example: "MIN RAPPORT"
    /// matches a report labelled "Min rapport".
    /// </summary>
    public static bool QualifiesAsEgenRapport(PlanState plan, string qualifier)
    {
        if (string.Equals(qualifier, "egen_rapport", StringComparison.OrdinalIgnoreCase))
            return true;

        foreach (var s in plan.Sheets)
        {
            if (!string.Equals(s.SheetTypeId, "egen_rapport", StringComparison.Ordinal))
                continue;

            if (string.Equals(s.Label, qualifier, StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.Equals(s.Id, qualifier, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static bool IsEgenRapportContext(PlanState plan, string sourceSheetId)
    {
        // An unknown source sheet id gives null here, so it is not treated as report context and
        // the check still runs.
        var sheet = plan.Sheets.FirstOrDefault(s => s.Id == sourceSheetId);
        return sheet != null && string.Equals(sheet.SheetTypeId, "egen_rapport", StringComparison.Ordinal);
    }

    /// <summary>
    /// Lazily yields qualifiers depth-first, left before right. Unlike DependencyGraph, arguments
    /// of PREV and YEAR are included.
    /// </summary>
    private static IEnumerable<string> CollectSheetQualifiers(AstNode node)
    {
        switch (node)
        {
            case RowRefNode rr:
                if (!string.IsNullOrEmpty(rr.SheetId))
                    yield return rr.SheetId;
                break;
            case BinaryNode bin:
                foreach (var q in CollectSheetQualifiers(bin.Left))
                    yield return q;
                foreach (var q in CollectSheetQualifiers(bin.Right))
                    yield return q;
                break;
            case UnaryMinusNode un:
                foreach (var q in CollectSheetQualifiers(un.Operand))
                    yield return q;
                break;
            case FuncCallNode fn:
                foreach (var arg in fn.Args)
                foreach (var q in CollectSheetQualifiers(arg))
                    yield return q;
                break;
        }
    }
}
