/*
 * Imports legacy XML plans through LegacyImporter and checks how compact cell ids, Excel-style row
 * references, sheet names and curve values are mapped. It then checks that the imported formulas
 * compute. Each file is written to a temp path and deleted in a finally block.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class LegacyImportTests
{
    /// <summary>
    /// Writes the text to a new temp file with the legacy extension and returns its path. The
    /// caller deletes the file.
    /// </summary>
    private static string WriteTemp(string text)
    {
        var path = TestPlan.TempFile(".valravan");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Builds one legacy cell element, with the sheet name wrapped in tildes.
    /// </summary>
    private static string Cell(string sheet, string id, string year, string value) =>
        $"<Cell><Sheet>~{sheet}~</Sheet><Identifier>{id}</Identifier><Year>{year}</Year><Value>{value}</Value></Cell>";

    [Fact]
    public void ImportFile_MapsCellsThroughTheModelsLegacyIds_AndTheFormulasRecalculate()
    {
        // AO: Value3 is the compact id of bostadsintäkter, Value27 avskrivning byggnader (Excel row 12)
        // and Value28 avskrivning markanläggningar. Vagn: Value29 BOA befintlig (row 3), Value157 the
        // canonical bostadsintäkter (kr/m²) and Value39 investering nybyggnation.
        var path = WriteTemp(
            "<Prognos><FirstYear>2025</FirstYear><NrOfYears>2</NrOfYears><BLStartYear>4</BLStartYear><VakanskurvaAO>-1</VakanskurvaAO><Sheets>" +
            "<Sheet><Type>AO</Type><Name>~Centrum~</Name></Sheet><Sheet><Type>Vagn</Type><Name>~Hus 1~</Name></Sheet>" +
            "</Sheets><Cells>" +
            Cell("Centrum", "Value27", "Row Number", "12") + Cell("Centrum", "Value3", "2025", "1000") +
            Cell("Centrum", "Value27", "2025", "40") + Cell("Centrum", "Value28", "2026", "=C12*0.5") +
            Cell("Centrum", "Formula90", "2025", "999") +
            Cell("Hus 1", "Value29", "Row Number", "3") + Cell("Hus 1", "Value29", "2025", "1000") +
            Cell("Hus 1", "Value157", "2025", "1200") + Cell("Hus 1", "Value39", "2025", "=C3*2") +
            Cell("Vakanskurvor", "Hög", "2026", "2,5") + "</Cells></Prognos>");
        try
        {
            // The Row Number cells tie an Excel row to an id, so C12 on Centrum becomes
            // avskrivning_byggnader and C3 on Hus 1 becomes boa_befintlig. Column C is 2025, so
            // the 2026 formula gets YEAR(2025, …) and the 2025 formula gets a plain reference.
            var plan = new LegacyImporter(TestPlan.Model).ImportFile(path, null, null, null, null);

            Assert.Equal(["Centrum", "Hus 1"], plan.Sheets.Where(s => s.SheetTypeId is "ao" or "vagn").Select(s => s.Label));
            Assert.Equal(2026, plan.Settings.FinansieringStartYear);
            Assert.Equal("1000", plan.Cells.Get("ao_1", "bostadsintakter", 2025));
            // No input may land on the computed summa_intakter row.
            Assert.Null(plan.Cells.Get("ao_1", "summa_intakter", 2025));
            Assert.Equal("40", plan.Cells.Get("ao_1", "avskrivning_byggnader", 2025));
            Assert.Equal("=YEAR(2025, [avskrivning_byggnader]) * 0.5", plan.Cells.Get("ao_1", "avskrivning_markanl", 2026));
            Assert.Equal("1200", plan.Cells.Get("vagn_1", "bostadsintakter", 2025));
            Assert.Equal("=[boa_befintlig] * 2", plan.Cells.Get("vagn_1", "investering_nybyggnation", 2025));
            // The AO's vacancy curve receives the Vakanskurvor value, with the decimal comma of
            // 2,5 turned into 2.5.
            var curve = plan.RateCurves.Rows.Single(r => r.Id == plan.GetVacancyCurveId("ao_1"));
            Assert.Equal("2.5", plan.Cells.Get("__procentkurvor__", curve.Id, 2026));

            new FormulaEngine(TestPlan.Model).Recalculate(plan);
            // 40 × 0.5 = 20. Net sales are 1000 + 1200 = 2200, and the vagn investment is
            // boa_befintlig 1000 × 2 = 2000.
            Assert.Equal(20, plan.Results.GetValue("ao_1", "avskrivning_markanl", 2026));
            Assert.Equal(2200, plan.Results.GetValue("resultatrakning_1", "nettoomsattning", 2025), 6);
            Assert.Equal(2000, plan.Results.GetValue("summa_vagnar_1", "summa_bruttoinvesteringar", 2025), 6);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ImportFile_RejectsXmlThatIsNotALegacyPlan()
    {
        var path = WriteTemp("<Plan><Name>x</Name></Plan>");
        try
        {
            // XML without the legacy plan structure is rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new LegacyImporter(TestPlan.Model).ImportFile(path, null, null, null, null));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
