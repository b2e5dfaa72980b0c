/*
 * Goal seek that sets the yearly change in long-term liabilities on the balance-liquidity sheet so
 * that closing liquid funds on the cash-flow sheet land within 0.5 of the configured target. Run
 * does a full recalculation and builds one ordered context. It then solves each year in ascending
 * order with the secant method, using report-only recalculations, and finishes with a second full
 * recalculation. Cancellation is checked between steps and returns Cancelled, leaving whatever
 * cell values were last written. ClearSimulatedFinancing resets the driven row to "0" for every
 * plan year.
 */
using System.Globalization;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Justerar förändring långfristiga skulder per år så att
/// Kassaflödesanalys likvida medel UB når <see cref="PlanSettings.UbLikvidaMedelTkr"/> när
/// <see cref="PlanSettings.BLAuto"/> är på. Iteration i ordning från finansieringens startår (annars <see cref="PlanSettings.FirstYear"/>) till <see cref="PlanSettings.LastYear"/>.
/// Löper sedan om normal beräkning en sista gång.
/// </summary>
public static class LiquidFinancingGoalSeeker
{
    public const string BalanslikviditetSheetTypeId = "balanslikviditet";
    public const string KassaflodesanalysSheetTypeId = "kassaflodesanalys";
    public const string RowForandringLangfristigaSkulder = "forandring_langfristiga_skulder";
    public const string RowLikvidaMedelUb = "likvida_medel_ub";
    /// <summary>
    /// Returns Completed without touching the plan when auto mode is off, no target is set, either
    /// sheet is missing, or the year range is empty. onSeekingYear fires before each year is
    /// solved, and onFullRecalcYearStarted fires per year of each full pass, tagged before or after
    /// the seek.
    /// </summary>
    public static GoalSeekRunOutcome Run(
        PlanState plan,
        FormulaEngine engine,
        CancellationToken cancellationToken = default,
        Action<int>? onSeekingYear = null,
        Action<int, FullRecalculatePassKind>? onFullRecalcYearStarted = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(engine);

        var settings = plan.Settings;
        if (!settings.BLAuto || settings.UbLikvidaMedelTkr == null)
        {
            return GoalSeekRunOutcome.Completed;
        }

        var targetUb = settings.UbLikvidaMedelTkr.Value;
        var balanslikviditet = plan.Sheets.FirstOrDefault(x =>
            string.Equals(x.SheetTypeId, BalanslikviditetSheetTypeId, StringComparison.OrdinalIgnoreCase));
        var kassaflodesanalys = plan.Sheets.FirstOrDefault(x =>
            string.Equals(x.SheetTypeId, KassaflodesanalysSheetTypeId, StringComparison.OrdinalIgnoreCase));

        if (balanslikviditet == null || kassaflodesanalys == null)
        {
            return GoalSeekRunOutcome.Completed;
        }

        // Finansieringens startår om det är satt, annars planens första år.
        var seekFirst = settings.FinansieringStartYear > 0 ? settings.FinansieringStartYear : settings.FirstYear;
        var seekLast = settings.LastYear;
        if (seekFirst > seekLast)
        {
            return GoalSeekRunOutcome.Completed;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return GoalSeekRunOutcome.Cancelled;
        }

        // Once cancelled, the lambda only stops reporting progress; it does not end the pass
        // itself.
        engine.Recalculate(plan, y =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            onFullRecalcYearStarted?.Invoke(y, FullRecalculatePassKind.BeforeGoalSeek);
        });

        if (cancellationToken.IsCancellationRequested)
        {
            return GoalSeekRunOutcome.Cancelled;
        }

        // Built once after the full pass and shared by every SeekOneYear call.
        var orderedContext = engine.BuildOrderedContext(plan);

        for (var year = seekFirst; year <= seekLast; year++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return GoalSeekRunOutcome.Cancelled;
            }

            onSeekingYear?.Invoke(year);
            SeekOneYear(plan, engine, orderedContext, balanslikviditet.Id, kassaflodesanalys.Id, year, targetUb, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return GoalSeekRunOutcome.Cancelled;
            }
        }

        // Brings every sheet in line with the financing values written during the seek.
        engine.Recalculate(plan, y =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            onFullRecalcYearStarted?.Invoke(y, FullRecalculatePassKind.AfterGoalSeek);
        });

        return cancellationToken.IsCancellationRequested ? GoalSeekRunOutcome.Cancelled : GoalSeekRunOutcome.Completed;
    }

    /// <summary>
    /// Secant search: probe the current cell value, then that value plus 1000. Each further guess
    /// is taken from the line through the last two points, and the search stops as soon as one
    /// result is within 0.5 of the target.
    /// </summary>
    private static void SeekOneYear(
        PlanState plan,
        FormulaEngine engine,
        FormulaEngine.OrderedRecalcContext orderedContext,
        string blSheetId,
        string kfSheetId,
        int year,
        double targetUb,
        CancellationToken cancellationToken)
    {
        // Writes x into the driven cell, recalculates reports only and reads that year's closing
        // liquid funds. When cancelled, it reads the current result without writing.
        double Eval(double x)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return plan.Results.GetValue(kfSheetId, RowLikvidaMedelUb, year);
            }

            plan.Cells.Set(blSheetId, RowForandringLangfristigaSkulder, year, FormatInvariant(x));
            engine.RecalculateReportsOnly(plan, orderedContext);
            return plan.Results.GetValue(kfSheetId, RowLikvidaMedelUb, year);
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        var x0 = ReadNumericCell(plan, blSheetId, RowForandringLangfristigaSkulder, year);
        var y0 = Eval(x0);

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (Math.Abs(y0 - targetUb) <= 0.5)
        {
            return;
        }

        // A second point 1000 above the start gives the first slope estimate.
        var x1 = x0 + 1000.0;
        var y1 = Eval(x1);

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (Math.Abs(y1 - targetUb) <= 0.5)
        {
            return;
        }

        const int maxIterations = 8;
        // There are at most 8 secant steps; if none reaches the tolerance, the cell keeps
        // whichever value was evaluated last.
        for (var i = 0; i < maxIterations; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var denom = y1 - y0;
            // A flat response gives no usable slope, so the search stops here.
            if (Math.Abs(denom) < 1e-12)
            {
                break;
            }

            // For example, x0=0, y0=200, x1=1000, y1=1200 and target 500 give xNext = 0 +
            // 300·1000/1000 = 300.
            var xNext = x0 + (targetUb - y0) * (x1 - x0) / denom;
            var yNext = Eval(xNext);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (Math.Abs(yNext - targetUb) <= 0.5)
            {
                return;
            }

            // Slides the window so the next step uses the two most recent points.
            x0 = x1;
            y0 = y1;
            x1 = xNext;
            y1 = yNext;
        }
    }

    /// <summary>
    /// Only writes cells and does not recalculate, so results stay stale until the next
    /// calculation.
    /// </summary>
    public static void ClearSimulatedFinancing(PlanState plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var balanslikviditet = plan.Sheets.FirstOrDefault(x =>
            string.Equals(x.SheetTypeId, BalanslikviditetSheetTypeId, StringComparison.OrdinalIgnoreCase));
        if (balanslikviditet == null)
        {
            return;
        }

        foreach (var year in plan.Settings.Years)
        {
            plan.Cells.Set(balanslikviditet.Id, RowForandringLangfristigaSkulder, year, "0");
        }
    }

    /// <summary>
    /// A blank or whitespace cell counts as 0.
    /// </summary>
    private static double ReadNumericCell(PlanState plan, string sheetId, string rowId, int year)
    {
        var raw = plan.Cells.Get(sheetId, rowId, year);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return 0.0;
        }

        return CellValue.FromInput(raw).Value;
    }

    /// <summary>
    /// The invariant culture makes the stored text use '.' as the decimal separator whatever the
    /// current culture.
    /// </summary>
    private static string FormatInvariant(double x) =>
        x.ToString(CultureInfo.InvariantCulture);
}
