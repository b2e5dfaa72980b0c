/*
 * Year-and-month position ordered by year, then month.
 */
using System;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Kalenderposition år + månad.</summary>
public readonly record struct InvestmentYearMonth(int Year, int Month) : IComparable<InvestmentYearMonth>
{
    /// <summary>
    /// Plan year 1 maps to planFirstYear: with 2025, plan year 3 and month 6 give year 2027, month
    /// 6.
    /// </summary>
    public static InvestmentYearMonth FromPlanRelative(int planFirstYear, int planYear, int month) =>
        new(planFirstYear + planYear - 1, month);

    public InvestmentYearMonth AddMonths(int delta)
    {
        // Counts months from year 0 so that division yields the year: 2024, month 11 plus 3 is
        // 24288 + 10 + 3 = 24301, which gives year 2025, month 2.
        var idx = Year * 12 + (Month - 1) + delta;
        return new InvestmentYearMonth(idx / 12, idx % 12 + 1);
    }

    public int CompareTo(InvestmentYearMonth other)
    {
        var yearCompare = Year.CompareTo(other.Year);
        return yearCompare != 0 ? yearCompare : Month.CompareTo(other.Month);
    }

    public static InvestmentYearMonth Max(InvestmentYearMonth a, InvestmentYearMonth b) =>
        a.CompareTo(b) >= 0 ? a : b;

    public static InvestmentYearMonth Min(InvestmentYearMonth a, InvestmentYearMonth b) =>
        a.CompareTo(b) <= 0 ? a : b;
}
