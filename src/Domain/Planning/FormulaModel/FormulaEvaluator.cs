/*
 * Evaluates a parsed formula tree to a number against an EvalContext and turns the failures it
 * knows about into cell errors. EvalFormula parses the text and passes the tree to Evaluate.
 * Evaluate runs the recursive Eval and maps divide-by-zero, unknown-reference,
 * non-numeric-reference and parse exceptions to matching CellError values; any other exception
 * propagates. Comparisons yield 1 or 0, and IF treats any non-zero condition as true.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class FormulaEvaluator
{
    public static CellValue Evaluate(AstNode node, EvalContext ctx)
    {
        try
        {
            return CellValue.FromNumber(Eval(node, ctx));
        }
        catch (DivideByZeroException)
        {
            return CellValue.WithError(CellError.DivZero);
        }
        catch (UnknownRefException)
        {
            return CellValue.WithError(CellError.UnknownRef);
        }
        catch (InvalidNumberRefException)
        {
            return CellValue.WithError(CellError.InvalidNumber);
        }
        catch (FormulaParseException)
        {
            return CellValue.WithError(CellError.ParseError);
        }
    }

    public static CellValue EvalFormula(string formula, EvalContext ctx)
    {
        try
        {
            var ast = FormulaParser.Parse(formula);
            return Evaluate(ast, ctx);
        }
        catch (FormulaParseException)
        {
            return CellValue.WithError(CellError.ParseError);
        }
    }

    private static double Eval(AstNode node, EvalContext ctx) => node switch
    {
        NumberNode n => n.Value,
        RowRefNode r => ResolveRef(r, ctx),
        BinaryNode b => EvalBinary(b, ctx),
        UnaryMinusNode u => -Eval(u.Operand, ctx),
        FuncCallNode f => EvalFunc(f, ctx),
        _ => throw new FormulaParseException("Unknown AST node type: " + node.GetType().Name)
    };

    private static double ResolveRef(RowRefNode r, EvalContext ctx)
    {
        if (ctx.IsInvalidRef(r.RowId, r.SheetId))
            throw new InvalidNumberRefException(r.RowId);
        var value = ctx.ResolveRowRef(r.RowId, r.SheetId);
        if (value == null)
            throw new UnknownRefException(r.RowId);
        return value.Value;
    }

    private static double EvalBinary(BinaryNode b, EvalContext ctx)
    {
        var left = Eval(b.Left, ctx);
        var right = Eval(b.Right, ctx);
        // Both operands are evaluated before the operator is applied, so an error on either side
        // fails the whole expression. Only an exact zero divisor throws. Equality uses a 1e-10
        // tolerance, so 0.1 + 0.2 = 0.3 gives 1 even though the two doubles differ.
        return b.Op switch
        {
            "+" => left + right,
            "-" => left - right,
            "*" => left * right,
            "/" => right != 0 ? left / right : throw new DivideByZeroException(),
            ">" => left > right ? 1 : 0,
            "<" => left < right ? 1 : 0,
            ">=" => left >= right ? 1 : 0,
            "<=" => left <= right ? 1 : 0,
            "=" => Math.Abs(left - right) < 1e-10 ? 1 : 0,
            "<>" => Math.Abs(left - right) >= 1e-10 ? 1 : 0,
            _ => throw new FormulaParseException("Unknown operator: " + b.Op)
        };
    }

    private static double EvalFunc(FuncCallNode f, EvalContext ctx)
    {
        // Names match case-insensitively, and several functions also accept a Swedish alias. An
        // unrecognized name evaluates to 0 rather than an error.
        var fn = f.Name.ToUpperInvariant();
        return fn switch
        {
            "IFERROR" or "OMFEL" => EvalIfError(f, ctx),
            "IF" or "OM" => EvalIf(f, ctx),
            "PREV" or "FÖREGÅENDE" => EvalPrev(f, ctx),
            "INPUT" => ctx.Input ?? 0,
            "PLAN_ÅR" or "PLAN_YEAR" => ctx.CurrentYear,
            "PLAN_FIRST_YEAR" or "PLAN_STARTÅR" => ctx.PlanFirstYear,
            "ÅR" or "YEAR" => EvalYearRefRow(f, ctx),
            "SUMMERA_ÅR" or "SUM_YEARS" => EvalSumYearsRow(f, ctx),
            "RATE_PCT" => ctx.RatePercent,
            "PREV_INPUT" => ctx.PrevInput ?? 0,
            "START_INPUT" => ctx.StartInput ?? 0,
            "SETTING" => EvalSetting(f, ctx),
            "SUM" => f.Args.Sum(a => Eval(a, ctx)),
            "SUM_GROUP" => EvalSumGroup(f, ctx),
            "AGGREGATE" => ctx.AggregateSourceRowsForCurrentRow?.Invoke() ?? 0,
            _ => 0
        };
    }

    private static double EvalIfError(FuncCallNode f, EvalContext ctx)
    {
        // Returns 0 with fewer than two arguments. Otherwise every exception from the first
        // argument, DivZero and UnknownRef included, switches to the fallback, and an error inside
        // the fallback still propagates.
        if (f.Args.Count < 2) return 0;
        try
        {
            return Eval(f.Args[0], ctx);
        }
        catch
        {
            return Eval(f.Args[1], ctx);
        }
    }

    private static double EvalIf(FuncCallNode f, EvalContext ctx)
    {
        if (f.Args.Count < 3) return 0;
        // Only the chosen branch is evaluated, so an error in the other branch never surfaces.
        var cond = Eval(f.Args[0], ctx);
        return cond != 0 ? Eval(f.Args[1], ctx) : Eval(f.Args[2], ctx);
    }

    private static double EvalPrev(FuncCallNode f, EvalContext ctx)
    {
        // With no argument this is the cell's previous-year input, or 0 when that is unset. A
        // non-reference argument yields 0.
        if (f.Args.Count == 0)
            return ctx.PrevInput ?? 0;

        if (f.Args[0] is RowRefNode rf)
        {
            var v = ctx.ResolvePrev(rf.RowId, rf.SheetId);
            if (v == null)
                throw new UnknownRefException(rf.SheetId != null ? rf.SheetId + "." + rf.RowId : rf.RowId);
            return v.Value;
        }

        return 0;
    }

    private static double EvalSetting(FuncCallNode f, EvalContext ctx)
    {
        if (f.Args.Count == 0) return 0;
        // The key is the name of a call-shaped argument, so SETTING(name) looks up "name". A
        // missing setting gives 0.
        var key = f.Args[0] is FuncCallNode fc ? fc.Name : "";
        return ctx.ResolveSetting(key) ?? 0;
    }

    private static double EvalSumGroup(FuncCallNode f, EvalContext ctx)
    {
        if (f.Args.Count == 0 || ctx.SumGroupResolver == null) return 0;
        // Uses the same argument convention as SETTING. It also returns 0 when no resolver is set.
        var group = f.Args[0] is FuncCallNode fc ? fc.Name : "";
        return ctx.SumGroupResolver(group);
    }

    private static double EvalYearRefRow(FuncCallNode f, EvalContext ctx)
    {
        if (f.Args.Count < 2 || ctx.ResolveYearRow == null) return 0;
        // Rounds with Math.Round's default to-even mode: 2024.4 and 2024.5 both give 2024, while
        // 2025.5 gives 2026. An unresolved value is reported with the year appended, as in
        // "rowId@2024".
        var year = (int)Math.Round(Eval(f.Args[0], ctx));
        if (f.Args[1] is not RowRefNode rf) return 0;
        var v = ctx.ResolveYearRow(year, rf.RowId, rf.SheetId);
        if (v == null)
            throw new UnknownRefException(rf.SheetId != null ? $"{rf.SheetId}.{rf.RowId}@{year}" : $"{rf.RowId}@{year}");
        return v.Value;
    }

    private static double EvalSumYearsRow(FuncCallNode f, EvalContext ctx)
    {
        if (f.Args.Count < 1 || f.Args[0] is not RowRefNode rf) return 0;
        if (ctx.ResolveYearRow == null || ctx.PlanYears == null || ctx.PlanYears.Count == 0)
            return 0;
        double sum = 0;
        // Years where the resolver returns null are skipped instead of failing, so a partly filled
        // row still sums. A missing or empty year list gives 0.
        foreach (var year in ctx.PlanYears)
        {
            var v = ctx.ResolveYearRow(year, rf.RowId, rf.SheetId);
            if (v != null) sum += v.Value;
        }
        return sum;
    }
}

public class UnknownRefException : Exception
{
    public UnknownRefException(string rowId) : base("Unknown row reference: " + rowId) { }
}

public class InvalidNumberRefException : Exception
{
    public InvalidNumberRefException(string rowId) : base("Non-numeric row reference: " + rowId) { }
}
