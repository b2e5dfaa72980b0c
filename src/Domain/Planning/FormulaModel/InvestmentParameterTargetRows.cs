/*
 * Row ids that the investment-parameter calculation writes into, kept as a fixed list and split
 * into monetary and non-monetary rows.
 */
using System.Collections.Generic;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class InvestmentParameterTargetRows
{
    public const string BoaForandrad = "boa_forandrad";
    public const string LoaForandrad = "loa_forandrad";

    public const string InvesteringNybyggnation = "investering_nybyggnation";
    public const string AvskrivningByggnader = "avskrivning_byggnader";
    public const string AvskrivningMarkanl = "avskrivning_markanl";

    public static readonly IReadOnlyList<string> All =
    [
        BoaForandrad,
        LoaForandrad,
        InvesteringNybyggnation,
        AvskrivningByggnader,
        AvskrivningMarkanl
    ];

    /// <summary>
    /// True only for the three investment and depreciation rows; boa_forandrad, loa_forandrad and
    /// any other id give false.
    /// </summary>
    public static bool IsMonetaryRow(string rowId) =>
        rowId is InvesteringNybyggnation or AvskrivningByggnader or AvskrivningMarkanl;
}
