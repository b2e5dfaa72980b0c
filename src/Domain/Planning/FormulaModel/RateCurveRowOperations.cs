namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Operationer på kurv-kopplingen: räknar/rensar bindningar och lägger till /
/// tar bort kurvrader i <see cref="PlanState.RateCurves"/>.
/// </summary>
public static class RateCurveRowOperations
{
    /// <summary>Antal blankettrader i modellen som pekar på den angivna kurveraden.</summary>
    public static int CountRowBindingsToCurve(PlanState plan, string curveRowId) =>
        plan.RateCurves.RowBindings.Count(kv => kv.Value == curveRowId);

    /// <summary>
    /// Frikopplar alla blankettrader som pekar på kurverad <paramref name="curveRowId"/>.
    /// Binder om till <see cref="RateCurveStore.NoCurveBindingId"/>.
    /// </summary>
    public static void ClearRowBindingsToCurve(PlanState plan, string curveRowId)
    {
        // Entries are kept and set to NoCurveBindingId rather than removed, so the number of keys
        // in RowBindings never changes here.
        foreach (var key in plan.RateCurves.RowBindings.Keys.ToList())
        {
            if (plan.RateCurves.RowBindings[key] == curveRowId)
            {
                plan.RateCurves.RowBindings[key] = RateCurveStore.NoCurveBindingId;
            }
        }
    }

    /// <summary>
    /// Lägger till en ny kurv-rad efter sista raden inom sin blanketttyp.
    /// Id:t genereras som rc_{typ}_{n} så att det blir lätt att hitta i YAML/snapshot.
    /// </summary>
    public static RateCurveRow AddCurveRow(PlanState plan, string typeId, string label)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var siblings = plan.RateCurves.Rows
            .Where(r => r.TypeId == typeId)
            .ToList();
        // The new row sorts after the highest sibling. Siblings at 0, 3 and 7 give 8, and no
        // siblings gives 0.
        var newSort = siblings.Count == 0 ? 0 : siblings.Max(r => r.SortOrder) + 1;
        var newId = NewUniqueCurveId(plan, typeId);
        var row = new RateCurveRow
        {
            Id = newId,
            TypeId = typeId,
            Label = label,
            SortOrder = newSort,
        };
        plan.RateCurves.Rows.Add(row);
        // Säkerställ kontiguerliga sortvärden om gamla rader har ovanliga värden
        RateCurveBootstrap.ReassignSortOrdersPublic(plan.RateCurves);
        return row;
    }

    /// <summary>
    /// Tar bort kurv-raden: alla länkade blankettrader frikopplas genom
    /// <see cref="ClearRowBindingsToCurve"/> (pekar efteråt på
    /// <see cref="RateCurveStore.NoCurveBindingId"/>). Cell-lagringen för
    /// <c>__procentkurvor__</c>-bladet rensas per år för rad-id:t.
    /// </summary>
    public static void RemoveCurveRow(PlanState plan, string curveRowId)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var removed = plan.RateCurves.Rows.FirstOrDefault(r => r.Id == curveRowId);
        // An unknown id throws instead of being ignored, so nothing is changed.
        if (removed is null)
        {
            throw new ArgumentException($"Saknar kurvrad {curveRowId}.", nameof(curveRowId));
        }

        // Bindings are redirected to NoCurveBindingId before the row goes, so none is left
        // pointing at the removed id.
        ClearRowBindingsToCurve(plan, curveRowId);

        // Only years in the current settings are removed. Cells stored under this row id for other
        // years stay in the store.
        foreach (var year in plan.Settings.Years)
        {
            plan.Cells.Remove(RateCurveStore.CellsSheetId, curveRowId, year);
        }

        plan.RateCurves.Rows.RemoveAll(r => r.Id == curveRowId);
        RateCurveBootstrap.ReassignSortOrdersPublic(plan.RateCurves);
    }

    private static string NewUniqueCurveId(PlanState plan, string typeId)
    {
        // Non-alphanumeric characters become underscores, e.g. typeId "a-b" gives "rc_a_b_1". An
        // empty result falls back to "typ".
        var safeType = new string(typeId.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        if (string.IsNullOrEmpty(safeType)) safeType = "typ";
        // Takes the lowest free number from 1 to 9999, checked by exact id match against every
        // row.
        for (var n = 1; n < 10000; n++)
        {
            var candidate = $"rc_{safeType}_{n}";
            if (plan.RateCurves.Rows.All(r => r.Id != candidate))
            {
                return candidate;
            }
        }

        // Used only once 1 to 9999 are all taken. The string is always at least 37 characters, so
        // the slice to 32 cannot fail.
        return $"rc_{safeType}_{Guid.NewGuid():N}"[..32];
    }
}
