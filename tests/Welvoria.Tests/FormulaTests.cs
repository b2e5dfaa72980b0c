/*
 * Checks the bare evaluator against an EvalContext that holds one named value.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class FormulaTests
{
    [Fact]
    public void EvalFormula_ComputesArithmeticAndRowReferences_AndReportsDivisionByZero()
    {
        var ctx = new EvalContext();
        ctx.SetValue("hyra", 120);

        // Multiplication binds first, so 2+3*4 is 14. [hyra] reads 120 from the context.
        Assert.Equal(14, FormulaEvaluator.EvalFormula("2+3*4", ctx).Value);
        Assert.Equal(240, FormulaEvaluator.EvalFormula("[hyra]*2", ctx).Value);
        Assert.Equal(CellError.DivZero, FormulaEvaluator.EvalFormula("[hyra]/0", ctx).Error);
    }
}
