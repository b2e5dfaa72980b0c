/*
 * Computes a fixed-length investment projection from values that getSheetValue returns for the
 * start year. Income, maintenance, operating cost and property tax each grow at their own
 * compounded rate, and their net (driftnetto) is discounted at the resolved kalkylranta, starting
 * from one period for the first year. The final row also carries a residual value equal to its
 * driftnetto divided by Direktavkastningskrav. The discounted driftnetto of every row except the
 * last, plus the discounted residual, gives avkastningsvarde. Grundinvestering, chosen by mode, is
 * subtracted from that, and production cost is expressed per area. A separate classifier maps a
 * ratio and the net value to display bands.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Beräknar investeringskalkylens projektionsrader (0–10) och nuvärdessummor
/// från utdatautbudsdata och parametrar i formpanelen.
/// </summary>
public static class InvesteringskalkylCalculator {
    /// <summary>
    /// Beräkna kalkylen enligt Excel-modellen.
    /// </summary>
    /// <param name="parameters">Parametrar från kalkylpanelen.</param>
    /// <param name="request">Begäran med valt <see cref="SheetInstance.Id"/> och startår.</param>
    /// <param name="getSheetValue">Läs delvärde per plan i angiven prognosarksinstans (råvärde före normalisering).</param>
    /// <param name="planFirstYear">Planens <see cref="PlanSettings.FirstYear"/> för literativt intervall över alla prognosår.</param>
    /// <param name="planNrOfYears">Planens <see cref="PlanSettings.NrOfYears"/>.</param>
    public static InvesteringskalkylResult Calculate(
        InvesteringskalkylParams parameters,
        InvesteringskalkylRequest request,
        Func<string, int, double> getSheetValue,
        int planFirstYear,
        int planNrOfYears) {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(getSheetValue);
        // SheetId is only checked for presence; every value is read through getSheetValue.
        if (string.IsNullOrWhiteSpace(request.SheetId)) {
            throw new ArgumentException("SheetId krävs.", nameof(request));
        }
        // planNrOfYears is used only in AllaAr mode, but it is validated for every call.
        if (planNrOfYears < 1) throw new ArgumentOutOfRangeException(nameof(planNrOfYears));

        // Example: Direktavkastningskrav 0.04 with raw "=D8+0,005" resolves to 0.045.
        var kalkylranta = parameters.ResolveKalkylranta();

        var g1 = parameters.UpprakningIntakter;
        var g2 = parameters.UpprakningUnderhall;
        var g3 = parameters.UpprakningDrift;
        var g4 = parameters.UpprakningSkatt;
        var yield = parameters.Direktavkastningskrav;

        const int n = InvesteringskalkylRowIds.HorizonYears;
        var startYear = request.StartYear;

        // All base amounts are read at startYear only; later years are projected from them, not
        // read from the sheet.
        var intakt0 = getSheetValue(InvesteringskalkylRowIds.SummaIntakter, startYear);
        var underhall0 = getSheetValue(InvesteringskalkylRowIds.SummaUnderhallskostnader, startYear);
        var drift0 = getSheetValue(InvesteringskalkylRowIds.SummaDriftskostnader, startYear);
        var skatt0 =
            getSheetValue(InvesteringskalkylRowIds.FastighetsskattBostader, startYear)
            + getSheetValue(InvesteringskalkylRowIds.FastighetsskattLokaler, startYear);
        var boaLoaStart = getSheetValue(InvesteringskalkylRowIds.SummaForandradYta, startYear);

        var years = new InvesteringskalkylYearRow[n];
        var summaNuvarde = 0.0;
        var driftnetto10 = 0.0;

        for (var y = 0; y < n; y++) {
            // Example: g1 0.02 and y 3 give a factor of 1.02^3 ≈ 1.0612, and y 0 gives the base
            // value unchanged.
            var intakt = intakt0 * Pow1p(g1, y);
            var under = underhall0 * Pow1p(g2, y);
            var driftkost = drift0 * Pow1p(g3, y);
            var skatt = skatt0 * Pow1p(g4, y);

            var dn = intakt - under - driftkost - skatt;
            driftnetto10 = dn;

            // Discounting uses y+1 periods. Example: rate 0.05 and driftnetto 100 in year index 0
            // give 100 / 1.05 ≈ 95.24.
            var tNuvDn = y + 1;
            var nuv = Discount(dn, kalkylranta, tNuvDn);
            double restvarde = 0;
            // Only the last row gets a residual value; a zero yield gives 0 instead of dividing by
            // zero.
            if (y == n - 1) {
                restvarde = yield != 0 ? driftnetto10 / yield : 0;
            }

            years[y] = new InvesteringskalkylYearRow {
                YearIndex = y,
                CalendarYear = startYear + y,
                Intakter = intakt,
                Underhall = under,
                Drift = driftkost,
                Fastighetsskatt = skatt,
                Driftnetto = dn,
                NuvardeDriftnetto = nuv,
                Restvarde = restvarde,
            };

            // The last row's discounted driftnetto is left out of the sum; that year enters only
            // through the discounted residual.
            if (y < n - 1) summaNuvarde += nuv;
        }

        var row10 = years[n - 1];
        var restvardeVal = row10.Restvarde;
        // The residual is discounted over n periods, the same count used for the last row's
        // NuvardeDriftnetto.
        var nuvardeRestvarde = Discount(restvardeVal, kalkylranta, n);

        var avkastningsvarde = summaNuvarde + nuvardeRestvarde;

        var grund = ResolveGrundinvestering(parameters, getSheetValue, startYear, planFirstYear, planNrOfYears);

        var nuvardeNetto = avkastningsvarde - grund;

        // Example: grund 20,000,000 and area 1,000 give 20,000,000 × 1,000 / 1,000 = 20,000,000; a
        // zero area gives 0.
        var prodKost = boaLoaStart != 0 ? grund / boaLoaStart * 1000.0 : 0.0;

        return new InvesteringskalkylResult {
            Years = years,
            SummaNuvardeDriftnetto = summaNuvarde,
            Restvarde = restvardeVal,
            NuvardeRestvarde = nuvardeRestvarde,
            Avkastningsvarde = avkastningsvarde,
            Grundinvestering = grund,
            NuvardeNetto = nuvardeNetto,
            YtaBoaLoa = boaLoaStart,
            Produktionskostnad = prodKost,
            Kalkylranta = kalkylranta,
        };
    }

    /// <summary>
    /// Manuell returns the manual amount. ValtAr sums the source rows, and optionally the tillskott
    /// row, for startYear only. AllaAr sums them over every plan year from planFirstYear. Any other
    /// value falls back to the manual amount.
    /// </summary>
    private static double ResolveGrundinvestering(
        InvesteringskalkylParams parameters,
        Func<string, int, double> getSheetValue,
        int startYear,
        int planFirstYear,
        int planNrOfYears) {
        switch (parameters.GrundinvesteringLage) {
            case GrundinvesteringLage.Manuell:
                return parameters.ManuellGrundinvestering;
            case GrundinvesteringLage.ValtAr:
                return SumGrundinvesteringRows(getSheetValue, startYear, 1)
                    + OptionalAktieagartillskott(parameters, getSheetValue, startYear, 1);
            case GrundinvesteringLage.AllaAr:
                return SumGrundinvesteringRows(getSheetValue, planFirstYear, planNrOfYears)
                    + OptionalAktieagartillskott(parameters, getSheetValue, planFirstYear, planNrOfYears);
            default:
                return parameters.ManuellGrundinvestering;
        }
    }

    private static double SumGrundinvesteringRows(
        Func<string, int, double> getSheetValue,
        int firstYear,
        int nrOfYears) {
        var sum = 0.0;
        // Each year reads every source row, so two plan years and six rows make twelve reads.
        for (var a = 0; a < nrOfYears; a++) {
            var year = firstYear + a;
            foreach (var rowId in InvesteringskalkylRowIds.GrundinvesteringSourceRows) {
                sum += getSheetValue(rowId, year);
            }
        }
        return sum;
    }

    private static double OptionalAktieagartillskott(
        InvesteringskalkylParams parameters,
        Func<string, int, double> getSheetValue,
        int firstYear,
        int nrOfYears) {
        // Flagga 0 excludes the tillskott row, and any other value includes it.
        if (!parameters.InkluderaAktieagartillskott) return 0.0;
        return SumRowAllYears(getSheetValue, InvesteringskalkylRowIds.AktieagartillskottVagn, firstYear, nrOfYears);
    }

    /// <summary>Summera en rad för alla plan-år (aktieägartillskott m.m.).</summary>
    private static double SumRowAllYears(
        Func<string, int, double> getSheetValue,
        string rowId,
        int planFirstYear,
        int planNrOfYears) {
        var sum = 0.0;
        for (var a = 0; a < planNrOfYears; a++) {
            sum += getSheetValue(rowId, planFirstYear + a);
        }
        return sum;
    }

    /// <summary>Growth factor after y years: (1+g)^y</summary>
    private static double Pow1p(double growth, int yearsAfterStart) {
        if (yearsAfterStart == 0) return 1.0;
        return Math.Pow(1.0 + growth, yearsAfterStart);
    }

    private static double Discount(double amount, double rate, int periods) {
        // Negative periods return the amount undiscounted, and a zero denominator (rate −1) gives
        // 0.
        if (periods < 0) return amount;
        var denom = Math.Pow(1.0 + rate, periods);
        return denom == 0 ? 0 : amount / denom;
    }
}

/// <summary>
/// Classifies the net present value percentage into display bands.
/// </summary>
public static class InvesteringskalkylNuvardeNettoProcentStyle {
    /// <summary>
    /// Ratios below −0.1 are BelowMinusTenPercent and ratios of 0 or more are NonNegative. Ratios
    /// from −0.1 up to 0 fall back to the net value. Example: ratio −0.05 with nuvardeNetto −100
    /// gives NearZeroNegative, and with a positive net value it gives None. A NaN ratio fails both
    /// comparisons and also falls through.
    /// </summary>
    public static InvesteringskalkylNuvardeNettoProcentBand Classify(
        double ratio,
        double nuvardeNetto) {
        if (ratio < -0.1) return InvesteringskalkylNuvardeNettoProcentBand.BelowMinusTenPercent;
        if (ratio >= 0) return InvesteringskalkylNuvardeNettoProcentBand.NonNegative;
        return nuvardeNetto <= 0
            ? InvesteringskalkylNuvardeNettoProcentBand.NearZeroNegative
            : InvesteringskalkylNuvardeNettoProcentBand.None;
    }
}
