/*
 * Checks charting and data tools against the shared test plan. The tests confirm that every row
 * referenced by the plan's combo charts resolves to a labelled row with results for all plan
 * years, and that the golden CSV scanner reports only the one planted mismatch. They also check
 * that customer patches survive a write and read round-trip, apply to cells with warnings for
 * unknown targets, and bring the plan into line with the golden CSV.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class ChartsAndToolsTests
{
    private static readonly FormulaEngine Engine = new(TestPlan.Model);

    [Fact]
    public void ShippedComboCharts_ResolveEverySeriesToALabelledRowWithValues()
    {
        var plan = TestPlan.Computed();

        foreach (var rowRef in plan.Charts.Where(c => c.Kind == ChartKind.Combo).SelectMany(c => c.RowReferences))
        {
            var sheet = plan.Sheets.Single(s => s.Id == rowRef.SheetId);
            // The row is looked up in the effective sections for the sheet's type, and Single
            // fails the test if the id is missing or appears twice.
            var row = TableStructureLayoutCatalog.GetEffectiveSectionsForSheetType(TestPlan.Model, sheet.SheetTypeId)!
                .SelectMany(s => s.Rows).Single(r => r.Id == rowRef.RowId);
            Assert.False(string.IsNullOrWhiteSpace(row.Label));
            Assert.All(plan.Settings.Years, y => Assert.True(plan.Results.Has(rowRef.SheetId, rowRef.RowId, y), $"{rowRef.RowId} {y}"));
        }
        var omsattning = plan.Charts.SelectMany(c => c.RowReferences).First(r => r.RowId == "nettoomsattning");
        Assert.Equal(2200, plan.Results.GetValue(omsattning.SheetId, omsattning.RowId, 2026), 6);
    }

    private static string GoldenCsv(string expectedSumma)
    {
        var path = TestPlan.TempFile(".csv");
        File.WriteAllLines(path,
        [
            "Tab,LegacyId,Name,Year,Value",
            "AO 1,Value_3,Bostadsintäkter,2026,1000",
            $"AO 1,Value_8,Summa intäkter,2026,{expectedSumma}",
            "Okänd flik,Value_1,Bostadsintäkter,2026,5",
        ]);
        return path;
    }

    [Fact]
    public void GoldenScanner_FindsThePlantedMismatchOnly()
    {
        var plan = TestPlan.Computed();
        var path = GoldenCsv("1500");
        try
        {
            var scan = GoldenCsvMismatchScanner.Scan(plan, TestPlan.Model, path);

            // Only the Summa intäkter line, planted at 1500, is expected to differ, and its sheet
            // and row come back as ids rather than the CSV's tab and name.
            Assert.Equal(("AO_1", "summa_intakter", 2026), Assert.Single(scan.MismatchedCells));
            Assert.Equal((1500, 1000), scan.MismatchValues[("AO_1", "summa_intakter", 2026)]);
            // Of the three data rows, two are expected to be compared and one skipped.
            Assert.Equal((2, 1), (scan.Compared, scan.Skipped));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void CustomerPatches_WrittenReadAndApplied_ChangeTheCells_AndWarnAboutUnknownSheetsAndYears()
    {
        var plan = TestPlan.New();
        var patchPath = TestPlan.TempFile(".json");
        var csvPath = GoldenCsv("1500");
        try
        {
            var patches = new List<CustomerPatchEntry>();
            // The second upsert targets the same sheet, row and year, so it is expected to replace
            // the first even though the sheet label differs in case. The assertion below expects
            // the stored value trimmed to "500".
            CustomerPatchFile.Upsert(patches, new CustomerPatchEntry { SheetLabel = "ao 1", RowId = "lokalintakter", Year = 2026, Value = "400" });
            CustomerPatchFile.Upsert(patches, new CustomerPatchEntry { SheetLabel = "ao 1", RowId = "lokalintakter", Year = 2026, Value = " 500 " });
            CustomerPatchFile.Upsert(patches, new CustomerPatchEntry { SheetLabel = "AO 9", RowId = "lokalintakter", Year = 2026, Value = "1" });
            CustomerPatchFile.Upsert(patches, new CustomerPatchEntry { SheetLabel = "AO 1", RowId = "lokalintakter", Year = 2040, Value = "1" });
            CustomerPatchFile.Write(patchPath, patches);

            var warnings = new List<string>();
            CustomerPatchApplier.Apply(plan, CustomerPatchFile.Read(patchPath), warnings);
            Engine.Recalculate(plan);

            Assert.Equal("500", plan.Cells.Get("AO_1", "lokalintakter", 2026));
            // The test expects two warnings, one for the unknown sheet AO 9 and one for the year
            // 2040.
            Assert.Equal(2, warnings.Count);
            // The same CSV that reported a mismatch against the unpatched computed plan must now
            // match completely, so the patched cell has to bring the total to the planted value.
            Assert.Empty(GoldenCsvMismatchScanner.Scan(plan, TestPlan.Model, csvPath).MismatchedCells);
        }
        finally
        {
            File.Delete(patchPath);
            File.Delete(csvPath);
        }
    }
}
