namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Färgzon för systemraden Investeringskalkyl (NUVÄRDE_NETTO): relativt nuvärdet av utbetalningar
/// (analym FASIK). Procent är <c>nuvärde_netto ÷ nuvärdet_utbet × 100</c>, vilket kan omvandlas till
/// kalkylräntan när ingen annan ändras.
/// </summary>
public enum InvesteringskalkylNuvardeNettoProcentBand
{
    /// <summary>Ingen tilldelad zon (t.ex. noll nuvärdet_utbet eller värden kan inte tolkas).</summary>
    None = 0,

    /// <summary>Under −10 %.</summary>
    BelowMinusTenPercent = 1,

    /// <summary>Från 0 till 10 % (icke-negativ, högst 10 %).</summary>
    NonNegative = 2,

    /// <summary>Nära noll nedan 0 (över −10 %, men under noll).</summary>
    NearZeroNegative = 3,
}
