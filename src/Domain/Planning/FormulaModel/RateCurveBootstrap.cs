/*
 * Seeds the plan's rate-curve store from the model's rate-curve types. EnsureDefaults first folds
 * legacy intakter/kostnader type ids into the unified id. It then adds a "Standard" row for each
 * declared type that has no rows and renumbers sort orders per type. Finally it binds each
 * input_formula row that has a rate_curve_type to a default curve. When the model declares no
 * rate-curve types, both public entry points return without touching the plan.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Make sure the plan has at least one rate-curve row per declared rate-curve type
/// in the active <see cref="CoreModel"/> so every sheet can resolve a curve at evaluation time.
/// </summary>
public static class RateCurveBootstrap
{
    public static void EnsureDefaults(PlanState plan, CoreModel model)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        if (model.RateCurveTypes.Count == 0)
        {
            return;
        }

        // The migration runs before grouping, so renamed rows already count as existing for the
        // unified type and no duplicate Standard row is added.
        RateCurveIntakterKostnaderMigration.Apply(plan);

        var existingByType = plan.RateCurves.Rows
            .GroupBy(r => r.TypeId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var typeDef in model.RateCurveTypes)
        {
            // A type missing from the dictionary gives null, and the lifted comparison null > 0 is
            // false, so that type gets a Standard row.
            if (existingByType.GetValueOrDefault(typeDef.Id)?.Count > 0)
            {
                continue;
            }

            // For a type id "x" the row id becomes "rc_x_standard".
            var rowId = "rc_" + typeDef.Id + "_standard";
            plan.RateCurves.Rows.Add(new RateCurveRow
            {
                Id = rowId,
                TypeId = typeDef.Id,
                Label = "Standard",
                SortOrder = 0,
                // Inga förifyllda årsprocentvärden.
            });
            // Registering the new row means a type listed twice in the model still gets only one
            // Standard row.
            existingByType[typeDef.Id] = new List<RateCurveRow> { plan.RateCurves.Rows[^1] };
        }

        ReassignSortOrders(plan.RateCurves);
        EnsureExplicitRowBindingsForRateCurveRows(plan, model);
    }

    /// <summary>
    /// Ensures <c>input_formula</c> rows with a <c>rate_curve_type</c> have an
    /// explicit row binding so another curve can be picked without
    /// swapping unrelated rows. Idempotent; never overwrites an existing binding.
    /// </summary>
    public static void EnsureExplicitRowBindingsForRateCurveRows(PlanState plan, CoreModel model)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(model);
        if (model.RateCurveTypes.Count == 0)
        {
            return;
        }

        foreach (var sheet in plan.Sheets)
        {
            if (!model.SheetTypes.TryGetValue(sheet.SheetTypeId, out var sheetType))
            {
                continue;
            }

            var sections = sheetType.Sections;
            // A sheet type with no sections of its own borrows the sections of the first type it
            // aggregates from, if that type exists in the model.
            if (sections is null && sheetType.AggregatesFrom is { Count: > 0 }
                && model.SheetTypes.TryGetValue(sheetType.AggregatesFrom[0], out var parent))
            {
                sections = parent.Sections;
            }

            if (sections is null)
            {
                continue;
            }

            foreach (var section in sections)
            {
                foreach (var row in section.Rows)
                {
                    if (row.Type != "input_formula")
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(row.RateCurveType))
                    {
                        continue;
                    }

                    var key = RateCurveStore.BindingKey(sheet.Id, row.Id);
                    // Existing bindings are left as they are, so repeat runs change nothing.
                    if (plan.RateCurves.RowBindings.ContainsKey(key))
                    {
                        continue;
                    }

                    // Rows whose type has no default curve stay unbound.
                    var defaultCurveId = plan.RateCurves.TryGetDefaultRowIdForType(row.RateCurveType);
                    if (defaultCurveId is null)
                    {
                        continue;
                    }

                    plan.RateCurves.RowBindings[key] = defaultCurveId;
                }
            }
        }
    }

    public static void ReassignSortOrdersPublic(RateCurveStore store) => ReassignSortOrders(store);

    /// <summary>
    /// Delegates to <see cref="LegacyDualFaceRateCurveBinder"/>.
    /// </summary>
    public static void MigrateLegacyAoPercentCells(PlanState plan, CoreModel model)
    {
        LegacyDualFaceRateCurveBinder.Apply(plan, model);
    }

    private static void ReassignSortOrders(RateCurveStore store)
    {
        foreach (var grp in store.Rows.GroupBy(r => r.TypeId))
        {
            // Within each type, rows are ordered by current SortOrder with Id as tie-break, then
            // renumbered from 0. For example, c at 0, b at 5 and a at 5 become c=0, a=1, b=2.
            var ordered = grp
                .OrderBy(r => r.SortOrder)
                .ThenBy(r => r.Id)
                .ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i].SortOrder = i;
            }
        }
    }
}
