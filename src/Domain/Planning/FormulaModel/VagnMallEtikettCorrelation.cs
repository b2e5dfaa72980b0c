namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Tre globala mallar + tre matchande etiketter; vid ändring av mall ska gammal etikett bort
/// och ny malls etikett läggas till — men egna etiketter i övrigt orörda.
/// </summary>
public static class VagnMallEtikettCorrelation
{
    public const string MallNybyggnation = "tmpl_nybyggnation";
    public const string MallUnderhall = "tmpl_underhall";
    public const string MallAvyttring = "tmpl_avyttring";
    public const string MallAllaRader = "tmpl_alla_rader";

    public const string EtikNybyggnation = "etik_nybyggnation";
    public const string EtikUnderhall = "etik_underhall";
    public const string EtikAvyttring = "etik_avyttring";

    /// <summary>
    /// tmpl_alla_rader is left out because it has no matching etikett, so choosing it only removes
    /// trio etiketter.
    /// </summary>
    private static readonly string[] TrioMallIds =
    {
        MallNybyggnation,
        MallUnderhall,
        MallAvyttring
    };

    private static readonly string[] TrioEtikettIds =
    {
        EtikNybyggnation,
        EtikUnderhall,
        EtikAvyttring
    };

    public static bool IsTrioEtikettId(string etikettId) =>
        TrioEtikettIds.Contains(etikettId, StringComparer.OrdinalIgnoreCase);

    public static bool IsTrioMallId(string? mallId) =>
        mallId != null && TrioMallIds.Contains(mallId, StringComparer.OrdinalIgnoreCase);

    public static string? MallIdForTrioEtikett(string etikettId)
    {
        if (string.Equals(etikettId, EtikNybyggnation, StringComparison.OrdinalIgnoreCase))
            return MallNybyggnation;
        if (string.Equals(etikettId, EtikUnderhall, StringComparison.OrdinalIgnoreCase))
            return MallUnderhall;
        if (string.Equals(etikettId, EtikAvyttring, StringComparison.OrdinalIgnoreCase))
            return MallAvyttring;
        return null;
    }

    public static string? EtikettIdForTrioMall(string? mallId)
    {
        if (string.Equals(mallId, MallNybyggnation, StringComparison.OrdinalIgnoreCase))
            return EtikNybyggnation;
        if (string.Equals(mallId, MallUnderhall, StringComparison.OrdinalIgnoreCase))
            return EtikUnderhall;
        if (string.Equals(mallId, MallAvyttring, StringComparison.OrdinalIgnoreCase))
            return EtikAvyttring;
        return null;
    }

    /// <summary>
    /// Tar bort alla tre trio-etiketterna och vid behov lägger till den som matchar ny mall.
    /// Övriga <see cref="SheetInstance.EtikettIds"/> lämnas orörda.
    /// </summary>
    public static void ApplyMallToEtikettTrio(SheetInstance sheet, string? mallId)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        // All three are removed before adding, so changing mall swaps the trio etikett instead of
        // piling them up. Other ids are kept.
        foreach (var tid in TrioEtikettIds)
            sheet.EtikettIds.Remove(tid);

        // A null or non-trio mall, including tmpl_alla_rader, adds nothing.
        var addId = EtikettIdForTrioMall(mallId);
        if (addId != null)
            sheet.EtikettIds.Add(addId);
    }

    /// <summary>True om vagnen har någon av trion-etiketterna (nybyggnation / underhåll / avyttring).</summary>
    public static bool AnyTrioEtikettIn(SheetInstance sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        // Uses the collection's own Contains, unlike the case-insensitive id checks above.
        return sheet.EtikettIds.Contains(EtikNybyggnation)
               || sheet.EtikettIds.Contains(EtikUnderhall)
               || sheet.EtikettIds.Contains(EtikAvyttring);
    }

    /// <summary>
    /// Sätter matchande trion-etikett från <see cref="SheetInstance.VagnTemplateId"/> endast när vagnen saknar etiketter alls
    /// men har en trio-mall (t.ex. äldre bygg där etiketter saknades).
    /// </summary>
    public static void BackfillTrioEtikettFromMallIfMissing(SheetInstance sheet)
    {
        ArgumentNullException.ThrowIfNull(sheet);

        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return;

        // Any etikett at all, even a non-trio one, stops the backfill, so existing choices are
        // never overridden.
        if (sheet.EtikettIds.Count > 0)
            return;

        // A null template id or tmpl_alla_rader leaves the sheet untouched.
        if (!IsTrioMallId(sheet.VagnTemplateId))
            return;

        ApplyMallToEtikettTrio(sheet, sheet.VagnTemplateId);
    }
}
