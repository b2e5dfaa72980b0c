/*
 * Serves one sheet's investment target rows to the computed-row registry, using the annual values
 * taken from the calculation result at construction.
 */
using System;
using System.Collections.Generic;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Levererar beräknade investeringsrader i vagnark.</summary>
public sealed class InvestmentParametersRowProvider : IComputedRowProvider
{
    private static readonly HashSet<string> TargetRowIds = new(InvestmentParameterTargetRows.All, StringComparer.Ordinal);

    private const string IdPrefix = "investment_params:";

    private readonly string _sheetId;
    private readonly IReadOnlyDictionary<(string RowId, int Year), double> _annualValues;

    public string ProviderId => IdPrefix + _sheetId;

    /// <summary>Stabilt leverantörsid för ett ark.</summary>
    public static string GetProviderId(string sheetId) => IdPrefix + sheetId;

    public InvestmentParametersRowProvider(string sheetId, InvestmentParametersCalculationResult result)
    {
        _sheetId = sheetId;
        _annualValues = result.AnnualValues;
    }

    /// <summary>
    /// Claims every year of the target rows on its own sheet, including years that have no
    /// calculated value.
    /// </summary>
    public bool OwnsCell(string sheetId, string rowId, int year)
        => string.Equals(sheetId, _sheetId, StringComparison.Ordinal)
            && TargetRowIds.Contains(rowId);

    public CellValue GetValue(string sheetId, string rowId, int year)
    {
        // An absent (row, year) pair gives zero. The sheetId argument is not consulted here,
        // because ownership is decided in OwnsCell.
        if (!_annualValues.TryGetValue((rowId, year), out var value))
        {
            return CellValue.Zero;
        }

        return CellValue.FromNumber(value);
    }
}
