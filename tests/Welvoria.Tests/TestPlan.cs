/*
 * Shared fixtures for the tests. Model is loaded once for the whole class, and New builds a fresh
 * plan from it with three 2026 inputs. Computed additionally recalculates that plan. TempFile and
 * Delete create and remove plan files.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.Tests;

/// <summary>The shipped model and a new 2026–2028 plan with a few inputs, as the program creates it.</summary>
internal static class TestPlan
{
    public static readonly CoreModel Model = new CoreModelLoader().Load();

    public static PlanState New()
    {
        var plan = PlanFactory.CreateNewWithAoAndVagn(Model, new PlanSettings { FirstYear = 2026, NrOfYears = 3, PlanName = "Test" });
        plan.Cells.Set("AO_1", "bostadsintakter", 2026, "1000");
        plan.Cells.Set("vagn_1", "boa_befintlig", 2026, "1000");
        plan.Cells.Set("vagn_1", "bostadsintakter", 2026, "1200");
        return plan;
    }

    public static PlanState Computed()
    {
        var plan = New();
        new FormulaEngine(Model).Recalculate(plan);
        return plan;
    }

    /// <summary>
    /// The name is made unique by a GUID in "N" format, which is 32 hex digits with no hyphens. The
    /// default extension is .valravan2.
    /// </summary>
    public static string TempFile(string ext = ".valravan2") =>
        Path.Combine(Path.GetTempPath(), $"welvoria-{Guid.NewGuid():N}{ext}");

    public static void Delete(string path)
    {
        // Clearing the SQLite pools first releases pooled connections that could still hold the
        // file open, so that File.Delete can remove it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(path);
    }
}
