/*
 * Exercises edits through the formula engine: a local pass over one sheet must agree with a full
 * recalculation, formula faults show up as cell errors, plain-input mode freezes a vagn row,
 * user-block formulas resolve and report cycles, and the tax-calculation toggle switches where
 * deferred tax comes from. Each test edits cells or settings and then runs a pass before it reads
 * plan.Results.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class EditingTests
{
    /// <summary>
    /// One engine built from the shared test model serves every test in the class.
    /// </summary>
    private static readonly FormulaEngine Engine = new(TestPlan.Model);

    [Fact]
    public void CellEdit_LocalPassOnTheSheetGivesTheSameValuesAsAFullRecalculation()
    {
        var plan = TestPlan.Computed();
        // =800+400 evaluates to 1200, and with 300 in taxebundna_kostnader the asserts expect
        // driftnetto 1200 − 300 = 900 on both the sheet and its summary.
        plan.Cells.Set("AO_1", "bostadsintakter", 2026, "=800+400");
        plan.Cells.Set("AO_1", "taxebundna_kostnader", 2026, "300");

        // The local pass covers AO_1 only. The AO_1 and summa_ao_1 rows from 2026 on are copied
        // into a list before the full pass so the two can be compared.
        Engine.RecalculateVisibleSheetLocal(plan, plan.Sheets.Single(s => s.Id == "AO_1"));
        var local = plan.Results.GetAll().Where(r => r.SheetId is "AO_1" or "summa_ao_1" && r.Year >= 2026).ToList();
        Engine.Recalculate(plan);

        Assert.Equal(900, plan.Results.GetValue("AO_1", "driftnetto", 2026), 6);
        Assert.Equal(900, plan.Results.GetValue("summa_ao_1", "driftnetto", 2026), 6);
        // Every locally computed result must equal what the full recalculation gives for the same
        // sheet, row and year.
        Assert.All(local, r => Assert.Equal(plan.Results.Get(r.SheetId, r.RowId, r.Year), r.Value));

        // An opening balance typed on the balance sheet reaches the first year's cash flow.
        plan.Cells.Set("balansrakning_1", "likvida_medel", 2025, "500");
        // The cash-flow row read next lives on another sheet. It is read before the full pass, so
        // the assert checks what the local pass on the balance sheet produced.
        Engine.RecalculateVisibleSheetLocal(plan, plan.Sheets.Single(s => s.Id == "balansrakning_1"));
        var likvidaLocal = plan.Results.GetValue("kassaflodesanalys_1", "likvida_medel_ub", 2026);
        Engine.Recalculate(plan);
        Assert.Equal(plan.Results.GetValue("kassaflodesanalys_1", "likvida_medel_ub", 2026), likvidaLocal, 6);
    }

    [Fact]
    public void FormulaErrors_AreShownAsTheirCellError_AndBadSyntaxIsRefusedBeforeCommit()
    {
        var plan = TestPlan.New();
        // bostadsintakter divides by zero while lokalintakter names a row that does not exist. The
        // asserts expect bostadsintakter to report DivZero, not the error of the row it reads.
        plan.Cells.Set("AO_1", "bostadsintakter", 2026, "=[lokalintakter]/0");
        plan.Cells.Set("AO_1", "lokalintakter", 2026, "=[finns_inte]+1");

        Engine.Recalculate(plan);

        Assert.Equal(CellError.DivZero, plan.Results.Get("AO_1", "bostadsintakter", 2026).Error);
        Assert.Equal(CellError.UnknownRef, plan.Results.Get("AO_1", "lokalintakter", 2026).Error);
        // ValidateSyntax returns null for a balanced formula and non-null when a closing
        // parenthesis is missing or extra.
        Assert.NotNull(UserCellFormula.ValidateSyntax("=(1+[lokalintakter]"));
        Assert.Null(UserCellFormula.ValidateSyntax("=(1+[lokalintakter])"));
        Assert.NotNull(UserCellFormula.ValidateSyntax("=(1+[lokalintakter]))"));
    }

    [Fact]
    public void PlainInputMode_ReplacesTheKrPerSqmFormulaWithTheTypedValue()
    {
        var plan = TestPlan.New();
        plan.Cells.Set("__procentkurvor__", "rc_intakter_kostnader_standard", 2027, "10");
        plan.Cells.Set("vagn_1", "boa_befintlig", 2026, "2000");
        Engine.Recalculate(plan);
        // A boa_befintlig of 2000 gives 2400 in 2026, and the 10 % curve step in 2027 lifts it to
        // 2640.
        Assert.Equal(2400, plan.Results.GetValue("vagn_1", "bostadsintakter", 2026), 6);
        Assert.Equal(2640, plan.Results.GetValue("vagn_1", "bostadsintakter", 2027), 6);

        // Each year's computed value is typed in as invariant G15 text, so switching to plain
        // input keeps the same numbers.
        foreach (var y in plan.Settings.Years)
            plan.Cells.Set("vagn_1", "bostadsintakter", y, plan.Results.GetValue("vagn_1", "bostadsintakter", y).ToString("G15", System.Globalization.CultureInfo.InvariantCulture));
        // With plain input on, the row takes its typed cells. 2027 becomes 500, halving
        // boa_befintlig no longer moves 2026 from 2400, and 2028 keeps the typed 2640.
        plan.SetVagnRowPlainInput("vagn_1", "bostadsintakter", true);
        plan.Cells.Set("vagn_1", "bostadsintakter", 2027, "500");
        plan.Cells.Set("vagn_1", "boa_befintlig", 2026, "1000");
        Engine.Recalculate(plan);

        Assert.Equal([2400, 500, 2640], plan.Settings.Years.Select(y => plan.Results.GetValue("vagn_1", "bostadsintakter", y)));
    }

    [Fact]
    public void UserBlock_FormulaReadsSheetRows_AndACycleIsFoundAndMarked()
    {
        var plan = TestPlan.New();
        // The region on the right has one row and three columns. Its formulas refer to the cells
        // by the ids MakeCellId gives, such as right_A1.
        var region = UserBlockEditor.EnsureRegion(plan.Sheets.Single(s => s.Id == "vagn_1"), UserBlockRegionKind.Right, 1, 3);
        UserBlockCell Cell(int col, string value) =>
            new() { Row = 1, Col = col, Id = UserBlockRegion.MakeCellId(UserBlockRegionKind.Right, 1, col), Value = value };
        // A1 doubles the sheet row, and 2400 is asserted. B1 and C1 refer to each other, forming a
        // cycle that A1 stays outside.
        region.Cells.AddRange([Cell(1, "=[bostadsintakter]*2"), Cell(2, "=[right_C1]+[right_A1]"), Cell(3, "=[right_B1]")]);

        Engine.Recalculate(plan);

        Assert.Equal(2400, plan.Results.GetValue("vagn_1", "right_A1", 2026), 6);
        // The detector works on the cells alone and names only the two cells in the cycle. The
        // engine marks those cells CircularRef.
        Assert.Equal(["right_B1", "right_C1"], UserBlockCycleDetector.FindCyclicCellIds(region.Cells).Order());
        Assert.Equal(CellError.CircularRef, plan.Results.Get("vagn_1", "right_B1", 2026).Error);
    }

    [Fact]
    public void TaxCalculation_OnTakesDeferredTaxFromSkatteberakning_OffLeavesTheTypedValue()
    {
        var plan = TestPlan.New();
        // A temporary difference of 100 in skatteberakning and a typed −5 on the income statement.
        // With the calculation off, the typed value is used.
        plan.Cells.Set("skatteberakning_1", "temporara_skillnader", 2026, "100");
        plan.Cells.Set("resultatrakning_1", "uppskjuten_skatt", 2026, "-5");
        Engine.Recalculate(plan);
        var nettoOff = plan.Results.GetValue("resultatrakning_1", "nettoresultat", 2026);
        Assert.Equal(-5, plan.Results.GetValue("resultatrakning_1", "uppskjuten_skatt", 2026), 6);

        plan.Settings.SkatteberakningActive = true;
        // Sync runs after each flag change and before Recalculate, so the income statement
        // switches its source of uppskjuten_skatt.
        SkatteberakningProviderManager.Sync(plan);
        Engine.Recalculate(plan);
        // With the calculation on, uppskjuten_skatt is −100 × 0.206 = −20.6. nettoresultat drops
        // the typed −5 and takes −20.6 instead.
        Assert.Equal(-20.6, plan.Results.GetValue("resultatrakning_1", "uppskjuten_skatt", 2026), 6);
        Assert.Equal(nettoOff + 5 - 20.6, plan.Results.GetValue("resultatrakning_1", "nettoresultat", 2026), 6);

        plan.Settings.SkatteberakningActive = false;
        SkatteberakningProviderManager.Sync(plan);
        Engine.Recalculate(plan);
        // Switching off again brings back the typed −5 and the original nettoresultat.
        Assert.Equal(nettoOff, plan.Results.GetValue("resultatrakning_1", "nettoresultat", 2026), 6);
    }
}
