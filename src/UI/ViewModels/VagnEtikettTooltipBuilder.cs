/*
 * Builds the comma-separated tooltip text that lists the labels attached to a vagn sheet, taking
 * label definitions from the plan and the selection from the sheet.
 */
using System.Linq;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>
    /// Texten till etikettmarkörens tooltip för vagnar.
    /// Sorterad efter sorteringsordning och namn; primäretiketten först och i versaler.
    /// </summary>
    public static class VagnEtikettTooltipBuilder
    {
        public const string NoEtiketterText = "Inga etiketter";

        public static string Build(PlanState plan, SheetInstance sheet)
        {
            // Missing input or a sheet that is not a vagn gives an empty string; a vagn with no
            // named labels gets NoEtiketterText instead.
            if (plan == null || sheet == null)
                return "";

            if (!string.Equals(sheet.SheetTypeId, "vagn", System.StringComparison.OrdinalIgnoreCase))
                return "";

            // Labels with blank names are dropped after sorting, and the primary id is matched
            // case-insensitively.
            var rows = plan.Etiketter.Where(e => sheet.EtikettIds.Contains(e.Id))
                .OrderBy(e => e.SortOrder)
                .ThenBy(e => e.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(e => (
                    IsPrimar: !string.IsNullOrEmpty(sheet.PrimarEtikettId) &&
                              string.Equals(e.Id, sheet.PrimarEtikettId, System.StringComparison.OrdinalIgnoreCase),
                    Name: e.Name))
                .Where(e => !string.IsNullOrWhiteSpace(e.Name))
                .ToList();

            if (rows.Count == 0)
                return NoEtiketterText;


            // The stable descending sort moves only the primary label to the front: Bil, Cykel,
            // Alfa in sort order with Cykel primary gives "CYKEL, Bil, Alfa".
            var order = rows.OrderByDescending(e => e.IsPrimar)
                .Select(e => e.IsPrimar ? e.Name.ToUpperInvariant() : e.Name);
            return string.Join(", ", order);
        }
    }
}
