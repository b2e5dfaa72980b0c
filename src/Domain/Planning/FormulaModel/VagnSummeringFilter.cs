/*
 * Static predicates decide whether a sheet qualifies for a vagn filter by comparing its EtikettIds
 * with the requested ids. Each method first throws on a null sheet, then returns false for a sheet
 * whose SheetTypeId is not "vagn" (ignoring case) and false for a null or empty request. After
 * these guards the methods differ: one tests a single id, one an exact set match, one all-of and
 * one any-of.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class VagnSummeringFilter
{
    public static bool MatchesSingleEtikett(SheetInstance sheet, string etikettId)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.IsNullOrEmpty(etikettId))
            return false;
        return sheet.EtikettIds.Contains(etikettId);
    }

    public static bool MatchesExactEtiketterOnVagn(
        SheetInstance sheet,
        IReadOnlyCollection<string> requiredEtikettIds)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return false;
        if (requiredEtikettIds is null || requiredEtikettIds.Count == 0)
            return false;
        // The count check runs first, so a vagn with extra etiketter fails before any membership
        // test; for example, 3 tags against 2 required returns false.
        if (requiredEtikettIds.Count != sheet.EtikettIds.Count)
            return false;
        return requiredEtikettIds.All(id => sheet.EtikettIds.Contains(id));
    }

    public static bool MatchesAllEtiketterOnVagn(
        SheetInstance sheet,
        IReadOnlyCollection<string> requiredEtikettIds)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return false;
        if (requiredEtikettIds is null || requiredEtikettIds.Count == 0)
            return false;
        // Extra etiketter on the vagn are allowed here; only the required ids must all be present.
        return requiredEtikettIds.All(id => sheet.EtikettIds.Contains(id));
    }

    /// <summary>Minst en av <paramref name="candidateEtikettIds"/> finns på vagnen (Eller).</summary>
    public static bool MatchesAnyEtiketterOnVagn(
        SheetInstance sheet,
        IReadOnlyCollection<string> candidateEtikettIds)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return false;
        if (candidateEtikettIds is null || candidateEtikettIds.Count == 0)
            return false;
        // One shared id is enough to match.
        return candidateEtikettIds.Any(id => sheet.EtikettIds.Contains(id));
    }
}
