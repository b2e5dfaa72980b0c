/*
 * Turns a chart definition and the current plan state into LiveChartsCore series and axes for the
 * chart pane, with one value per planning year. Build resets state, clears everything when the
 * chart has no row references, and otherwise sends combo charts to BuildCombo and every other kind
 * to BuildSingleValue. Both paths read yearly values from result tables, colour series through
 * MakeSeries, and compute round tick positions with NiceSeparators. Combo charts can get two Y
 * axes, and AlignZero then lines up their zero lines. Series, XAxes and YAxes are set through
 * SetProperty, and TooltipValuesAsPercent is a plain property that Build sets as a side result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiveChartsCore;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using SkiaSharp;

namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>
    /// ViewModel for the chart side pane. Accepts a ChartDefinition plus the
    /// current PlanState and surfaces figures via LiveChartsCore.
    /// </summary>
    public class ChartPaneViewModel : ViewModelBase
    {
        // Series palette
        private static readonly SKColor[] SeriesColors =
        [
            SKColor.Parse("#1E3A5F"), // mörkblå
            SKColor.Parse("#4CAF50"), // grön
            SKColor.Parse("#FF7043"), // orange
            SKColor.Parse("#AB47BC"), // lila
            SKColor.Parse("#29B6F6"), // ljusblå
            SKColor.Parse("#66BB6A"), // ljusgrön
            SKColor.Parse("#FFA726"), // guld
            SKColor.Parse("#EC407A"), // rosa
        ];

        /// <summary>
        /// Every assignment in this class passes a new array instead of editing the old one, so
        /// SetProperty always receives a different reference.
        /// </summary>
        private ISeries[] _series = [];
        public ISeries[] Series
        {
            get => _series;
            set => SetProperty(ref _series, value);
        }

        private Axis[] _xAxes = [];
        public Axis[] XAxes
        {
            get => _xAxes;
            set => SetProperty(ref _xAxes, value);
        }

        private Axis[] _yAxes = [];
        public Axis[] YAxes
        {
            get => _yAxes;
            set => SetProperty(ref _yAxes, value);
        }

        /// <summary>
        /// A plain auto-property with no change notification, so callers should read it after Build
        /// returns. Only the single-value percent path sets it to true.
        /// </summary>
        public bool TooltipValuesAsPercent { get; private set; }

        /// <summary>Colors for left (blue) and right (purple) combo axes.</summary>
        private static readonly SKColor LeftAxisColor = SKColor.Parse("#1E3A5F");
        /// <summary>
        /// These match palette entries 0 and 3, so the axis colours match the first and fourth
        /// series colours.
        /// </summary>
        private static readonly SKColor RightAxisColor = SKColor.Parse("#AB47BC");

        /// <summary>Paint for the year labels on the X axis.</summary>
        private static readonly SolidColorPaint XAxisYearLabelsPaint = new SolidColorPaint(SKColor.Parse("#212121"));

        // ── Public entry point ────────────────────────────────────────────────

        public void Build(
            ChartDefinition chart,
            PlanState plan,
            CoreModel? model = null)
        {
            // Reset first, so a percent chart built earlier cannot leave percent tooltips on a
            // later chart. This also covers the early return below.
            TooltipValuesAsPercent = false;

            // With no row references, Series, XAxes and YAxes are cleared.
            if (chart.RowReferences.Count == 0)
            {
                Series = [];
                XAxes = [];
                YAxes = [];
                return;
            }

            // Each values array is index-aligned with these years, so point i of every series
            // belongs to years[i] and to labels[i].
            var allYears = plan.Settings.Years.ToArray();
            var labels = allYears.Select(y => y.ToString()).ToArray();

            // Combo charts draw every row reference, while the single-value path uses only the
            // first one.
            if (chart.Kind == ChartKind.Combo)
            {
                BuildCombo(chart, plan, model, allYears, labels);
                return;
            }

            BuildSingleValue(chart, plan, model, allYears, labels);
        }

        // ── Single-value chart (Bar or Line) ──

        private void BuildSingleValue(
            ChartDefinition chart,
            PlanState plan,
            CoreModel? model,
            int[] years,
            string[] labels)
        {
            // Any row references after the first are ignored here. Scenarios, not rows, produce
            // the separate series.
            var rowRef = chart.RowReferences[0];
            var series = new List<ISeries>();
            var allValues = new List<double[]>();

            var scenIds = chart.ScenarioIds;
            // Append scenario name to series label only when scenario comparison is active
            bool showScenarioLabel = scenIds.Count > 1 ||
                (scenIds.Count == 1 && !scenIds.Contains("__current__"));

            // With no ids or only "__current__" there is one series, named after the chart. For
            // example, ["__current__", "s1"] goes to the loop instead and gives two labelled
            // series.
            if (scenIds.Count == 0 || (scenIds.Count == 1 && scenIds.Contains("__current__")))
            {
                var values = GetCurrentValues(plan, rowRef, years);
                allValues.Add(values);
                series.Add(MakeSeries(chart.ChartType, values,
                    showScenarioLabel ? "Aktuellt scenario" : chart.Name, 0, 0));
            }
            else
            {
                int colorIdx = 0;
                foreach (var scenId in scenIds)
                {
                    if (scenId == "__current__")
                    {
                        var vals = GetCurrentValues(plan, rowRef, years);
                        allValues.Add(vals);
                        series.Add(MakeSeries(chart.ChartType, vals, "Aktuellt scenario", colorIdx++, 0));
                        continue;
                    }

                    // Scenarios marked IsCurrentState are skipped, so live values come only from
                    // "__current__". An unknown id is dropped without using up a colour index, so
                    // the remaining colours stay consecutive.
                    var scenario = plan.Scenarios.FirstOrDefault(s => s.Id == scenId && !s.IsCurrentState);
                    if (scenario is null) continue;

                    var scenVals = new double[years.Length];
                    for (int i = 0; i < years.Length; i++)
                        scenVals[i] = scenario.Results.GetValue(rowRef.SheetId, rowRef.RowId, years[i]);

                    allValues.Add(scenVals);
                    series.Add(MakeSeries(chart.ChartType, scenVals, scenario.Name, colorIdx++, 0));
                }
            }

            XAxes = [CreateYearAxis(labels)];

            // Percent rows: the Y axis starts at 0 at the latest and shows values with a percent sign.
            if (model != null && IsPercentDisplayRow(plan, model, rowRef.SheetId, rowRef.RowId))
            {
                TooltipValuesAsPercent = true;

                // If no series were collected, gMin stays at MaxValue and gMax at MinValue. The
                // clamp below then makes gMin 0, and NiceSeparators falls back to 0..100 because
                // min >= max.
                double gMin = double.MaxValue, gMax = double.MinValue;
                foreach (var vals in allValues)
                    foreach (var v in vals)
                    {
                        gMin = Math.Min(gMin, v);
                        gMax = Math.Max(gMax, v);
                    }

                // Only the lower bound is clamped. Data from 12 to 30 starts the axis at 0, but
                // all-negative data keeps its negative maximum, unlike the combo path.
                if (gMin > 0) gMin = 0;

                // The first and last separators become the axis limits, so ticks fall exactly on
                // both ends.
                var separators = NiceSeparators(gMin, gMax);
                YAxes =
                [
                    new Axis
                    {
                        TextSize = 12,
                        LabelsPaint    = new SolidColorPaint(LeftAxisColor),
                        Labeler        = val => val.ToString("N1") + " %",
                        CustomSeparators = separators,
                        MinLimit       = separators[0],
                        MaxLimit       = separators[^1],
                    }
                ];
            }
            else
            {
                // Amounts are shown as whole numbers.
                YAxes =
                [
                    new Axis
                    {
                        Labeler  = val => val.ToString("N0"),
                        TextSize = 12
                    }
                ];
            }

            Series = [.. series];
        }

        /// <summary>
        /// The first section that contains the row id decides the answer. A missing sheet, missing
        /// sections, or a row found in no section all count as not percent.
        /// </summary>
        private static bool IsPercentDisplayRow(PlanState plan, CoreModel model, string sheetId, string rowId)
        {
            var sheet = plan.Sheets.FirstOrDefault(s => s.Id == sheetId);
            if (sheet is null) return false;

            var sections = TableStructureLayoutCatalog.GetEffectiveSectionsForSheetType(model, sheet.SheetTypeId);
            if (sections is null) return false;

            foreach (var sec in sections)
            {
                var rowDef = sec.Rows.FirstOrDefault(r => r.Id == rowId);
                if (rowDef is not null)
                    return string.Equals(rowDef.Display, "percent", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        // ── Combo chart (dual Y-axis) ─────────────────────────────────────────

        private void BuildCombo(
            ChartDefinition chart,
            PlanState plan,
            CoreModel? model,
            int[] years,
            string[] labels)
        {
            // The registry is built only when a model is given. It serves only as the fallback
            // source for series names.
            var registry = model is not null ? NameRegistry.Build(model, plan) : null;

            bool hasLeft  = chart.RowReferences.Any(r => r.Axis == ChartAxis.Left);
            bool hasRight = chart.RowReferences.Any(r => r.Axis == ChartAxis.Right);

            double leftMin = double.MaxValue,  leftMax = double.MinValue;
            double rightMin = double.MaxValue, rightMax = double.MinValue;

            // Collect series; columns are put before lines at the end.
            var series = new List<ISeries>();
            for (int i = 0; i < chart.RowReferences.Count; i++)
            {
                var rowRef = chart.RowReferences[i];
                var values = GetCurrentValues(plan, rowRef, years);
                var name   = ResolveSeriesName(plan, model, registry, rowRef);

                // Axis 0 = left (belopp), 1 = right (procent) for combo charts
                int axisIdx = (hasLeft && hasRight && rowRef.Axis == ChartAxis.Right) ? 1 : 0;
                // The colour follows the row position i, so the ninth row wraps back to the first
                // palette colour.
                series.Add(MakeSeries(rowRef.SeriesChartType, values, name, i, axisIdx));

                // Left = amount (kr), right = percent (%) — independent scales
                if (rowRef.Axis == ChartAxis.Left)
                {
                    foreach (var v in values) { leftMin = Math.Min(leftMin, v); leftMax = Math.Max(leftMax, v); }
                }
                if (rowRef.Axis == ChartAxis.Right)
                {
                    foreach (var v in values) { rightMin = Math.Min(rightMin, v); rightMax = Math.Max(rightMax, v); }
                }
            }

            // Both axes include zero.
            if (leftMin > 0) leftMin = 0;
            // Clamping puts zero inside both ranges, which AlignZero relies on. A side with no
            // rows ends up as 0..0 here, but its separators are never computed.
            if (rightMin > 0) rightMin = 0;
            if (leftMax < 0) leftMax = 0;
            if (rightMax < 0) rightMax = 0;

            double[] leftSeparators  = hasLeft  ? NiceSeparators(leftMin,  leftMax)  : [];
            double[] rightSeparators = hasRight ? NiceSeparators(rightMin, rightMax) : [];
            // Alignment only matters when both axes are shown; a single axis keeps its own nice
            // range.
            if (hasLeft && hasRight)
                AlignZero(ref leftSeparators, ref rightSeparators);

            var yAxesList = new List<Axis>();

            // Belopp left axis
            if (hasLeft)
            {
                yAxesList.Add(new Axis
                {
                    Name             = "Belopp",
                    LabelsPaint      = new SolidColorPaint(LeftAxisColor),
                    Labeler          = val => val.ToString("N0"),
                    CustomSeparators = leftSeparators,
                    MinLimit         = leftSeparators[0],
                    MaxLimit         = leftSeparators[^1],
                });
            }

            // Procent right axis
            if (hasRight)
            {
                yAxesList.Add(new Axis
                {
                    Name              = "Procent",
                    NamePaint         = new SolidColorPaint(RightAxisColor),
                    LabelsPaint       = new SolidColorPaint(RightAxisColor),
                    Labeler           = val => val.ToString("N1") + " %",
                    Position          = AxisPosition.End,
                    ShowSeparatorLines = false,
                    CustomSeparators  = rightSeparators,
                    MinLimit          = rightSeparators[0],
                    MaxLimit          = rightSeparators[^1],
                });
            }

            XAxes = [CreateYearAxis(labels)];
            YAxes = [.. yAxesList];

            // Columns first, then lines, so the columns do not cover the lines.
            Series = [.. series
                .OrderBy(s => s is LiveChartsCore.SkiaSharpView.LineSeries<double> ? 1 : 0)];
        }

        // ── X-axis factory ────────────────────────────────────────────────────
        /// <summary>Unrotated year labels with extra padding.</summary>
        private static Axis CreateYearAxis(string[] labels) => new Axis
        {
            Labels = labels,
            LabelsRotation = 0,
            TextSize = 13,
            LabelsPaint = XAxisYearLabelsPaint,
            Padding = new LiveChartsCore.Drawing.Padding(0d, 56d, 0d, 22d),
        };

        /// <summary>
        /// Ensures zero grid lines of left/right axes align by normalizing both axes
        /// to a common fractional position and snapping separators to that fraction.
        /// </summary>
        private static void AlignZero(ref double[] leftSeps, ref double[] rightSeps)
        {
            // Example: left -100..500 puts zero at fraction 1/6 and right 0..20 at 0. Right gets
            // newMin -4, which NiceSeparators rounds to -5..20 (fraction 0.2), so zero lands near
            // the shared fraction but not always exactly on it.
            double leftMin  = leftSeps[0],  leftMax  = leftSeps[^1];
            double rightMin = rightSeps[0], rightMax = rightSeps[^1];

            double leftRange  = leftMax  - leftMin;
            double rightRange = rightMax - rightMin;

            // A flat range would divide by zero when computing where zero sits.
            if (leftRange <= 0 || rightRange <= 0) return;

            double leftFrac  = (0 - leftMin)  / leftRange;
            double rightFrac = (0 - rightMin) / rightRange;

            if (Math.Abs(leftFrac - rightFrac) < 0.01) return; // already aligned

            // Taking the larger fraction means an axis is only ever extended downward and never
            // shrunk. A fraction of 1 puts zero at the top, which the formula below cannot reach
            // because it divides by 1 - sharedFrac.
            double sharedFrac = Math.Max(leftFrac, rightFrac);
            if (sharedFrac >= 1) return;

            // Extend lower range so 0 reaches sharedFrac
            if (leftFrac < sharedFrac)
            {
                // This solves -newMin / (max - newMin) = sharedFrac for newMin, keeping the
                // existing maximum fixed.
                double newMin = -(sharedFrac * leftMax) / (1 - sharedFrac);
                leftSeps = NiceSeparators(newMin, leftMax);
            }
            if (rightFrac < sharedFrac)
            {
                double newMin = -(sharedFrac * rightMax) / (1 - sharedFrac);
                rightSeps = NiceSeparators(newMin, rightMax);
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string ResolveSeriesName(
            PlanState plan,
            CoreModel? model,
            NameRegistry? names,
            ChartRowReference rowRef)
        {
            // Om användaren angivit ett eget rubrik-namn — använd det direkt
            if (!string.IsNullOrWhiteSpace(rowRef.SeriesRubrik))
                return rowRef.SeriesRubrik.Trim();

            // Slå upp radnamnet direkt i bladets sektionsdefinitioner via sheetId+rowId.
            var sheet = plan.Sheets.FirstOrDefault(s => s.Id == rowRef.SheetId);
            // A missing sheet returns the raw row id right away, skipping the registry lookup at
            // the end.
            if (sheet is null) return rowRef.RowId;

            if (model is not null)
            {
                var sections = TableStructureLayoutCatalog.GetEffectiveSectionsForSheetType(model, sheet.SheetTypeId);
                if (sections is not null)
                {
                    foreach (var sec in sections)
                    {
                        var rowDef = sec.Rows.FirstOrDefault(r => r.Id == rowRef.RowId);
                        if (rowDef is not null)
                            return GetRowDisplayLabel(rowDef, names);
                    }
                }
            }

            // Reached when no model is given, there are no sections, or the row appears in no
            // section. The registry label is used if present, otherwise the row id.
            return names?.GetRowLabel(rowRef.RowId) ?? rowRef.RowId;
        }

        private static string GetRowDisplayLabel(RowDefinition row, NameRegistry? names)
        {
            // A blank label falls back to the registry and then to the row id, the same chain as
            // the end of ResolveSeriesName.
            if (!string.IsNullOrWhiteSpace(row.Label)) return row.Label.Trim();
            return names?.GetRowLabel(row.Id) ?? row.Id;
        }

        private static double[] GetCurrentValues(PlanState plan, ChartRowReference rowRef, int[] years)
        {
            // These are always the plan's own results; scenario values are read the same way from
            // scenario.Results in BuildSingleValue.
            var result = new double[years.Length];
            for (int i = 0; i < years.Length; i++)
                result[i] = plan.Results.GetValue(rowRef.SheetId, rowRef.RowId, years[i]);
            return result;
        }

        /// <summary>Scale separators to a "nice" round interval.</summary>
        private static double[] NiceSeparators(double min, double max)
        {
            // Equal or inverted bounds fall back to 0..100. That range gives a raw interval of
            // 16.67, a nice interval of 20, and ticks at 0, 20, 40, 60, 80, 100.
            if (min >= max) { min = 0; max = 100; }
            double range = max - min;
            double rawInterval = range / 6;
            // magnitude is the largest power of ten not above the raw interval, so normalized
            // falls in [1, 10).
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rawInterval)));

            double normalized = rawInterval / magnitude;
            // Example: min -3 and max 47 give a raw interval of 8.33, magnitude 1 and normalized
            // 8.33, which rounds to an interval of 10. The ticks are then -10 to 50 in steps of
            // 10, seven in all.
            double niceInterval = normalized < 1.5 ? magnitude
                                : normalized < 3.0 ? 2 * magnitude
                                : normalized < 7.0 ? 5 * magnitude
                                : 10 * magnitude;

            double niceMin = Math.Floor(min / niceInterval) * niceInterval;
            double niceMax = Math.Ceiling(max / niceInterval) * niceInterval;

            // Make sure the axis covers the data range
            if (niceMin > min) niceMin -= niceInterval;
            if (niceMax < max) niceMax += niceInterval;

            var seps = new List<double>();
            // The 1% tolerance keeps accumulated addition error from dropping the last separator.
            // Rounding to 10 decimals removes drift such as 0.30000000000000004.
            for (double v = niceMin; v <= niceMax + niceInterval * 0.01; v += niceInterval)
                seps.Add(Math.Round(v, 10));

            return [.. seps];
        }

        private static ISeries MakeSeries(
            ChartType chartType, double[] values, string name, int colorIdx, int axisIndex)
        {
            // The modulo wraps any colour index into the eight-colour palette.
            var color = SeriesColors[colorIdx % SeriesColors.Length];

            // Only Bar becomes a column series; every other chart type is drawn as a line.
            if (chartType == ChartType.Bar)
            {
                return new ColumnSeries<double>
                {
                    Values       = values,
                    Name         = name,
                    Fill         = new SolidColorPaint(color),
                    MaxBarWidth  = 40,
                    ScalesYAt    = axisIndex,
                };
            }
            else
            {
                // Fill is null so no area is painted under the line, which keeps columns behind it
                // visible in combo charts.
                return new LineSeries<double>
                {
                    Values         = values,
                    Name           = name,
                    Stroke         = new SolidColorPaint(color, 3f),
                    Fill           = null,
                    GeometrySize   = 8,
                    GeometryStroke = new SolidColorPaint(color, 3f),
                    ScalesYAt      = axisIndex,
                };
            }
        }
    }
}
