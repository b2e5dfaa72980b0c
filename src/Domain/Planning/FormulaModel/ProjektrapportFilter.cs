namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Pure filtration helpers for the scenario report without WPF references.
/// </summary>
public static class ProjektrapportFilter
{
    /// <summary>
    /// Returns the set of wagons a section should pivot:
    /// <list type="number">
    ///     <item>Filtered by the vagn-sheet type (<c>typ == "vagn"</c>).</item>
    ///     <item>
    ///     <paramref name="baraValdaVagnar"/> set → only wagons whose toggle
    ///     remains checked (<see cref="SheetInstance.Summera"/> = <c>true</c>).
    ///     </item>
    ///     <item>
    ///     Matching labels.
    ///     </item>
    /// </list>
    /// Ordered by start year (the plan's first year when unset), then by label.
    /// </summary>
    public static IReadOnlyList<SheetInstance> VagnarISektion(
        PlanState plan,
        ProjektrapportSektion sektion,
        bool baraValdaVagnar)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(sektion);

        // The sheet type is matched case-insensitively.
        var vagnTyp = plan.Sheets.Where(
            s => string.Equals(s.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase));

        if (baraValdaVagnar)
        {
            vagnTyp = vagnTyp.Where(s => s.Summera);
        }

        // Wagons without a StartYear sort as the plan's first year. Ties are ordered by label
        // under the current culture, so the order can change with UI culture.
        return vagnTyp
            .Where(v => MatchesEtikettFilter(v, sektion))
            .OrderBy(v => v.StartYear ?? plan.Settings.FirstYear)
            .ThenBy(v => v.Label, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// With <see cref="ProjektrapportKolumnLage.ForstaAretMedVarde"/> only the first
    /// year with a non-empty value keeps it; all other years are <c>null</c>.
    /// Otherwise every empty value becomes <c>null</c>.
    /// </summary>
    public static IReadOnlyDictionary<int, decimal?> FiltreraKolumner(
        IReadOnlyDictionary<int, decimal> raVarden,
        ProjektrapportKolumnLage lage)
    {
        ArgumentNullException.ThrowIfNull(raVarden);

        if (lage == ProjektrapportKolumnLage.ForstaAretMedVarde)
        {
            // Casting to int? makes FirstOrDefault return null when no year has a value, instead
            // of 0. Example: {2024: 0.3, 2025: 12, 2026: 7} gives 2025.
            var firstYearWithValue = raVarden
                .Where(kv => !IsEmptyValue(kv.Value))
                .OrderBy(kv => kv.Key)
                .Select(kv => (int?)kv.Key)
                .FirstOrDefault();

            var dict = new Dictionary<int, decimal?>();
            // Every input year appears in the output. If no year has a value, all of them map to
            // null.
            foreach (var y in raVarden.Keys)
            {
                if (firstYearWithValue.HasValue && y == firstYearWithValue.Value)
                {
                    // The raw value is kept unrounded.
                    dict[y] = raVarden[y];
                }
                else
                {
                    dict[y] = null;
                }
            }
            return dict;
        }

        // Alla kolumner – null för tom cell.
        return raVarden.ToDictionary(
            kv => kv.Key,
            kv => (decimal?)(IsEmptyValue(kv.Value) ? null : kv.Value));
    }

    /// <summary>
    /// Section title from the sorted etikett names joined with <c>", "</c>,
    /// final output <b>UPPERCASE</b>. If the set is empty, the constant “(INGA ETIKETTER)”.
    /// </summary>
    public static string FormateraSektionsRubrik(IReadOnlyList<string> etikettNamnSorterade)
    {
        // A null list is treated like an empty one.
        if (etikettNamnSorterade is null || etikettNamnSorterade.Count == 0)
        {
            return "(INGA ETIKETTER)";
        }

        // No sorting happens here; the caller must pass names already sorted. ToUpperInvariant
        // keeps casing independent of culture.
        return string.Join(", ", etikettNamnSorterade).ToUpperInvariant();
    }

    // ----- helpers --------------------------------------------------

    /// <summary>
    /// <c>true</c> when every column is <c>null</c> or its absolute value is below 0.5.
    /// </summary>
    public static bool ArHeltTom(IReadOnlyDictionary<int, decimal?> filtreradeVarden)
    {
        // An empty dictionary counts as wholly empty, because All returns true on no elements.
        return filtreradeVarden.Values.All(v => !v.HasValue || IsEmptyValue(v.Value));
    }

    /// <summary>
    /// |value| &lt; 0.5 counts as empty. For example, 0.49 and -0.3 are empty, but 0.5 is not.
    /// </summary>
    private const decimal ZeroTolerance = 0.5m;

    internal static bool IsEmptyValue(decimal value)
    {
        return Math.Abs(value) < ZeroTolerance;
    }

    private static bool MatchesEtikettFilter(
        SheetInstance vagn,
        ProjektrapportSektion sektion)
    {
        if (sektion.FleraEtiketter)
        {
            // Vagnens etiketter ska exakt motsvara sektionens.
            return VagnSummeringFilter.MatchesExactEtiketterOnVagn(vagn, sektion.EtikettIds);
        }

        // In single-etikett mode only the first id is used. An empty set passes null.
        var enkel = sektion.EtikettIds.FirstOrDefault();
        return VagnSummeringFilter.MatchesSingleEtikett(vagn, enkel);
    }
}
