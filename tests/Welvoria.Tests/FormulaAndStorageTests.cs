using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class FormulaAndStorageTests
{
    [Fact]
    public void EvalFormula_ComputesArithmeticAndRowReferences_AndReportsDivisionByZero()
    {
        var ctx = new EvalContext();
        ctx.SetValue("hyra", 120);

        Assert.Equal(14, FormulaEvaluator.EvalFormula("2+3*4", ctx).Value);
        Assert.Equal(240, FormulaEvaluator.EvalFormula("[hyra]*2", ctx).Value);
        Assert.Equal(CellError.DivZero, FormulaEvaluator.EvalFormula("[hyra]/0", ctx).Error);
    }

    [Fact]
    public void Save_ThenLoad_KeepsSheetsAndCells()
    {
        var plan = new PlanState();
        plan.Settings.FirstYear = 2026;
        plan.Settings.NrOfYears = 3;
        plan.Settings.PlanName = "Testplan";
        plan.Sheets.Add(new SheetInstance { Id = "ao_1", SheetTypeId = "ao", Label = "AO 1" });
        plan.Cells.Set("ao_1", "hyra", 2026, "100");
        plan.Cells.Set("ao_1", "hyra", 2027, "=[hyra]*2");

        var path = Path.Combine(Path.GetTempPath(), $"welvoria-{Guid.NewGuid():N}.valravan2");
        try
        {
            new PlanRepository().Save(plan, path);
            var loaded = new PlanRepository().Load(path);

            Assert.Equal("Testplan", loaded.Settings.PlanName);
            Assert.Equal(2026, loaded.Settings.FirstYear);
            var sheet = Assert.Single(loaded.Sheets);
            Assert.Equal(("ao_1", "ao", "AO 1"), (sheet.Id, sheet.SheetTypeId, sheet.Label));
            Assert.Equal(plan.Cells.GetAll().OrderBy(c => c.Year), loaded.Cells.GetAll().OrderBy(c => c.Year));
        }
        finally
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            File.Delete(path);
        }
    }
}
