namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Hanterar listans bakgrundsfärg för vagnar.
///
/// Gruppfärg gäller när <see cref="PlanSettings.VagnGruppfargAktiv"/> är true och navigatorn
/// grupperar på primär etikett. Annars visas vagnens egen <see cref="SheetInstance.TabellFargArgb"/>.
/// </summary>
public static class VagnDisplayColorHelper
{
    /// <summary>
    /// Twelve colours. The index wraps, so the thirteenth etikett reuses the first colour.
    /// </summary>
    private static readonly uint[] GruppPalettArgb =
    {
        0xFF_E3_F2_FDu,
        0xFF_F3_E5_F5,
        0xFF_E8_F5_E9,
        0xFF_FF_F8_E1,
        0xFF_FF_EB_EE,
        0xFF_B2_EB_F2,
        0xFF_FF_CC_BC,
        0xFF_C5_CA_E9,
        0xFF_DC_ED_C8,
        0xFF_D7_CC_C8,
        0xFF_B2_DF_DB,
        0xFF_FC_E4_EC
    };

    /// <summary>
    /// Returnerar vagnens visningsfärg (ARGB) givet aktuella planinställningar, eller null för annat än vagn.
    ///
    /// Vid gruppering på primär etikett med <see cref="PlanSettings.VagnGruppfargAktiv"/>: palettfärgen för
    /// vagnens primära etikett.
    /// Annars: <paramref name="sheet"/>.<see cref="SheetInstance.TabellFargArgb"/>.
    /// </summary>
    public static int? GetEffectiveTabellFargArgb(
        PlanState plan,
        PlanSettings settings,
        SheetInstance sheet)
    {
        if (!string.Equals(sheet.SheetTypeId, "vagn", StringComparison.OrdinalIgnoreCase))
            return null;

        if (settings.VagnNavigatorOrderMode == VagnNavigatorOrderMode.GroupByPrimarEtikett
            && settings.VagnGruppfargAktiv)
        {
            return GetGruppFargForEtikett(plan, sheet.PrimarEtikettId);
        }

        return sheet.TabellFargArgb;
    }

    /// <summary>Palettfärg för etikettens plats i planens etikettordning; okänd etikett ger första färgen.</summary>
    public static int GetGruppFargForEtikett(PlanState plan, string? etikettId)
    {
        // Same order as FirstEtikettIdByPlanOrder, so the colour follows the etikett's position in
        // the plan.
        var sorted = plan.Etiketter
            .OrderBy(e => e.SortOrder)
            .ThenBy(e => e.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var paletteIndex = 0;
        if (!string.IsNullOrWhiteSpace(etikettId))
        {
            var idx = sorted.FindIndex(e => string.Equals(e.Id, etikettId, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                paletteIndex = idx;
        }

        // Unchecked because an alpha of 0xFF sets the sign bit, so the int is negative. A checked
        // context would overflow here.
        return unchecked((int)GruppPalettArgb[paletteIndex % GruppPalettArgb.Length]);
    }

    /// <summary>Gruppfärgen med mörkare färgkanaler, för listraden.</summary>
    public static int GetGruppFargForEtikettListRowArgb(PlanState plan, string? etikettId)
    {
        // Moves each channel a third of its distance from 255 towards 0. For example, 0xE3 (227)
        // becomes 227 - 28/3 = 218, 255 stays 255, and 0 clamps to 0.
        static byte Enrich(byte channel) =>
            (byte)Math.Clamp(channel - (255 - channel) / 3, 0, 255);

        var argb = GetGruppFargForEtikett(plan, etikettId);
        // Alpha is passed through unchanged; only the colour channels are darkened.
        var alpha = (byte)(argb >> 24);
        var red = Enrich((byte)(argb >> 16));
        var green = Enrich((byte)(argb >> 8));
        var blue = Enrich((byte)argb);

        return alpha << 24 | red << 16 | green << 8 | blue;
    }
}
