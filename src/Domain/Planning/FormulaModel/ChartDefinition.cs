/*
 * Describes one saved chart: the rows it plots, the scenarios it shows, and its place in the chart
 * list.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel
{
    public class ChartDefinition
    {
        public const string CurrentScenarioId = "__current__";
        /// <summary>
        /// Each new instance gets a fresh GUID string unless the caller sets Id.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public ChartType ChartType { get; set; }
        public List<ChartRowReference> RowReferences { get; set; } = new();
        public List<string> ScenarioIds { get; set; } = new();
        public ChartKind Kind { get; set; }
        public int SortOrder { get; set; }
    }
}
