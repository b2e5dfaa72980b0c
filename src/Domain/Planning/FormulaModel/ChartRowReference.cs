/*
 * Points a chart series at one row of one sheet, with that series' chart type, axis and optional
 * title.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel
{
    public class ChartRowReference
    {
        public required string SheetId { get; set; }
        public required string RowId { get; set; }
        public ChartType SeriesChartType { get; set; }
        public ChartAxis Axis { get; set; }
        public string? SeriesRubrik { get; set; }
    }
}
