/*
 * Keeps a vagn sheet's primary etikett consistent with its etikett set. It is cleared when the set
 * is empty, kept while it is still in the set, and otherwise replaced by the sheet's first etikett
 * in the plan's etikett order.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Vagns primära etikett används i navigatorlistan vid gruppering och töms när vagnen saknar etiketter.
/// </summary>
public static class VagnPrimarEtikettHelper
{
    public static void Normalize(PlanState plan, SheetInstance sheet)
    {
        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return;

        if (sheet.EtikettIds.Count == 0)
        {
            sheet.PrimarEtikettId = null;
            return;
        }

        // A still-valid choice is left alone, even if another etikett comes earlier in plan order.
        if (!string.IsNullOrEmpty(sheet.PrimarEtikettId)
            && sheet.EtikettIds.Contains(sheet.PrimarEtikettId))
        {
            return;
        }

        sheet.PrimarEtikettId = FirstEtikettIdByPlanOrder(plan, sheet);
    }

    public static string? FirstEtikettIdByPlanOrder(PlanState plan, SheetInstance sheet)
    {
        // Plan order is SortOrder, then id ignoring case.
        foreach (var e in plan.Etiketter
                     .OrderBy(x => x.SortOrder)
                     .ThenBy(x => x.Id, StringComparer.OrdinalIgnoreCase))
        {
            if (sheet.EtikettIds.Contains(e.Id))
                return e.Id;
        }

        // If none of the sheet's ids occur in the plan, the set's own first element is used, or
        // null when the set is empty.
        return sheet.EtikettIds.FirstOrDefault();
    }
}
