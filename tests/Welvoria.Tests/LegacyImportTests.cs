using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class LegacyImportTests
{
    private static CoreModel Model() => new()
    {
        SheetTypes =
        {
            ["ao"] = new SheetTypeDefinition
            {
                Label = "AO",
                Sections =
                [
                    new SectionDefinition
                    {
                        Rows =
                        [
                            new RowDefinition { Id = "hyra", Type = "input", LegacyId = "Value1" },
                            new RowDefinition { Id = "kostnad", Type = "input", LegacyId = "Value2" },
                            new RowDefinition { Id = "netto", Type = "system_formula", Formula = "[hyra] - [kostnad]", LegacyId = "Formula1" },
                        ],
                    },
                ],
            },
            ["vagn"] = new SheetTypeDefinition
            {
                Label = "Vagn",
                Sections = [new SectionDefinition { Rows = [new RowDefinition { Id = "yta", Type = "input", LegacyId = "Value1" }] }],
            },
        },
    };

    private static string WriteTemp(string text)
    {
        var path = Path.Combine(Path.GetTempPath(), $"welvoria-{Guid.NewGuid():N}.valravan");
        File.WriteAllText(path, text);
        return path;
    }

    private static string Cell(string sheet, string id, string year, string value) =>
        $"<Cell><Sheet>~{sheet}~</Sheet><Identifier>{id}</Identifier><Year>{year}</Year><Value>{value}</Value></Cell>";

    [Fact]
    public void ImportFile_BuildsSheetsCellsFormulaAndVacancyCurve_ThatRecalculate()
    {
        var path = WriteTemp(
            "<Prognos><FirstYear>2025</FirstYear><NrOfYears>3</NrOfYears><BLStartYear>4</BLStartYear>" +
            "<VakanskurvaAO>-1</VakanskurvaAO><Sheets>" +
            "<Sheet><Type>AO</Type><Name>~Centrum~</Name></Sheet><Sheet><Type>Vagn</Type><Name>~Hus 1~</Name></Sheet>" +
            "</Sheets><Cells>" +
            Cell("Centrum", "Value1", "Row Number", "5") +
            Cell("Centrum", "Value1", "2025", "100") + Cell("Centrum", "Value1", "2026", "200") +
            Cell("Centrum", "Value2", "2026", "=C5*0.5+D5/4") + Cell("Centrum", "Formula1", "2026", "999") +
            Cell("Hus 1", "Value1", "2025", "1200") + Cell("Vakanskurvor", "Hög", "2026", "2,5") +
            "</Cells></Prognos>");
        try
        {
            var model = Model();
            var plan = new LegacyImporter(model).ImportFile(path, null, null, null, null);

            Assert.Equal(["ao", "summa_ao", "vagn", "summa_vagnar"], plan.Sheets.Take(4).Select(s => s.SheetTypeId));
            var ao = plan.Sheets[0];
            Assert.Equal("Centrum", ao.Label);
            Assert.Equal("=YEAR(2025, [hyra]) * 0.5 + [hyra] / 4", plan.Cells.Get(ao.Id, "kostnad", 2026));
            Assert.Null(plan.Cells.Get(ao.Id, "netto", 2026));
            Assert.Equal("1200", plan.Cells.Get(plan.Sheets[2].Id, "yta", 2025));
            Assert.Equal(2026, plan.Settings.FinansieringStartYear);
            var curve = plan.RateCurves.Rows.Single(r => r.Id == plan.GetVacancyCurveId(ao.Id));
            Assert.Equal("Hög", curve.Label);
            Assert.Equal("2.5", plan.Cells.Get("__procentkurvor__", curve.Id, 2026));

            new FormulaEngine(model).Recalculate(plan);
            Assert.Equal(100, plan.Results.GetValue(ao.Id, "kostnad", 2026));
            Assert.Equal(100, plan.Results.GetValue(ao.Id, "netto", 2026));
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
            Assert.Throws<InvalidDataException>(() => new LegacyImporter(Model()).ImportFile(path, null, null, null, null));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
