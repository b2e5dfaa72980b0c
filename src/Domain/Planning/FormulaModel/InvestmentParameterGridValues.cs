namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Värden i parametertabellen jämfört med kalkylatorns internmodell.
/// Beloppsrader visas i kkr i tabellen (kalkylatorns kr delas med 1000).
/// </summary>
public static class InvestmentParameterGridValues {
    public static double ToGridValue(string rowId, double calculatorKrOrKvm) {
        // Non-monetary rows pass through unchanged. Monetary rows go from kr to kkr, e.g. 2 500
        // 000 becomes 2 500.
        if (!InvestmentParameterTargetRows.IsMonetaryRow(rowId))
            return calculatorKrOrKvm;
        return calculatorKrOrKvm / 1000.0;
    }

    public static Dictionary<(string RowId, int Year), double> ToGridAnnualValues(
        IReadOnlyDictionary<(string RowId, int Year), double> calculatorAnnual) {
        // Builds a new dictionary with the same keys and leaves the input untouched.
        var grid = new Dictionary<(string RowId, int Year), double>(calculatorAnnual.Count);
        foreach (var ((rowId, year), value) in calculatorAnnual)
            grid[(rowId, year)] = ToGridValue(rowId, value);
        return grid;
    }
}
