/*
 * Prepares a plan's vagn templates. An empty template list is filled from embedded defaults. Every
 * vagn sheet without a template then gets "tmpl_nybyggnation", or the first template when that id
 * is absent. The class also mints custom template ids and collects resolver row ids into a
 * case-insensitive set.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class VagnTemplateBootstrap
{
    public static void EnsureDefaults(PlanState plan, CoreModel model)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        if (plan.VagnTemplates.Count == 0)
            plan.VagnTemplates = VagnDefaultTemplatesBuilder.BuildFromEmbeddedResources(model);

        string? nybyggnId = plan.VagnTemplates.FirstOrDefault(t =>
            t.Id == "tmpl_nybyggnation")?.Id;
        nybyggnId ??= plan.VagnTemplates.FirstOrDefault()?.Id;

        foreach (var s in plan.Sheets)
        {
            if (!string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
                continue;
            // Sheets that already have a non-blank template id keep it.
            if (!string.IsNullOrWhiteSpace(s.VagnTemplateId))
                continue;
            // When the plan has no templates at all, these sheets stay unassigned.
            if (nybyggnId is not null)
                s.VagnTemplateId = nybyggnId;
        }
    }

    /// <summary>
    /// Takes the first 12 hex digits of a new GUID in "N" format, giving "tmpl_" plus 12
    /// characters.
    /// </summary>
    public static string NextCustomTemplateId() => "tmpl_" + Guid.NewGuid().ToString("N")[..12];

    public static HashSet<string> AllVagnRowIds(CoreModel model, PlanState plan)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in VagnRowIdResolver.EnumerateVagnRowsForUi(model, plan))
            set.Add(t.RowId);
        return set;
    }
}
