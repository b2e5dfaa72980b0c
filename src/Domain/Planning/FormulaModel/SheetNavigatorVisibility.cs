using System;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Vad som visas i Flikar-navigatorn.
/// </summary>
/// <remarks>
/// <para><b>Balanslikviditet</b> (<c>balanslikviditet</c>): visas bara när utvecklarverktygen är på.</para>
/// <para>En <c>summa_ao</c>-flik med etiketten «AO med Schablonränta» döljs.</para>
/// <para>Inga andra flikar döljs automatiskt.</para>
/// </remarks>
public static class SheetNavigatorVisibility
{
    /// <summary>Etikett för <c>summa_ao</c>-fliken som döljs i navigatorn.</summary>
    private const string AoMedSchablonrantaLabel = "AO med Schablonränta";

    /// <summary>
    /// True om fliken visas i navigatorn.
    /// </summary>
    public static bool IsVisibleInNavigator(SheetInstance sheet, bool showDevTools)
    {
        // Checked first, so a balanslikviditet sheet depends only on showDevTools, whatever its
        // label.
        if (string.Equals(sheet.SheetTypeId, "balanslikviditet", StringComparison.OrdinalIgnoreCase))
        {
            return showDevTools;
        }

        // Only summa_ao sheets with this label are hidden. Whitespace is trimmed and case ignored,
        // so " ao med schablonränta " is hidden too.
        if (string.Equals(sheet.SheetTypeId, "summa_ao", StringComparison.OrdinalIgnoreCase)
            && string.Equals(sheet.Label.Trim(), AoMedSchablonrantaLabel, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// True om fliken är Summa AO-raden i trädet: en <c>summa_ao</c>-flik, eller en <c>ao</c>-flik
    /// vars etikett är Summa AO-flikens namn.
    /// </summary>
    public static bool IsSummaAoTreeRow(SheetInstance sheet)
    {
        if (string.Equals(sheet.SheetTypeId, "summa_ao", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!string.Equals(sheet.SheetTypeId, "ao", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Without a summa_ao entry in the catalog, no ao sheet counts as the Summa AO row.
        if (!TableStructureLayoutCatalog.SheetTypeToTab.TryGetValue("summa_ao", out var summaAoTab))
        {
            return false;
        }

        return string.Equals(sheet.Label.Trim(), summaAoTab, StringComparison.OrdinalIgnoreCase);
    }
}
