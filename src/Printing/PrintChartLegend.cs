/*
 * Builds the legend drawn on printed charts from the chart's series that are visible at the
 * legend. GetLayout resolves the text paint and size, then picks a vertical stack when the legend
 * sits left or right, and a centred table grid otherwise. Both layouts are filled with entries
 * from BuildEntry, each pairing the series miniature with its name label. The grid's column count
 * comes from ComputeColumnCount, which spreads entries evenly over rows no wider than
 * MaxColumnsPerRow.
 */
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Drawing.Layouts;
using LiveChartsCore.Measure;
using LiveChartsCore.Painting;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Drawing.Layouts;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;
using System.Linq;

namespace Valravan.Welvoria.Printing
{
    /// <summary>
    /// Print-scoped chart legend.
    ///
    /// Lays out the visible series either as a vertical stack (legend at left/right) or as a
    /// grid of at most <see cref="MaxColumnsPerRow"/> columns per row, with a wide label
    /// max-width so legend names are not wrapped.
    /// </summary>
    internal sealed class PrintChartLegend : SKDefaultLegend
    {
        /// <summary>Vertical offset applied to each legend label (DIPs).</summary>
        public float LabelVerticalOffset   { get; init; }

        /// <summary>
        /// Per-legend-item label max-width (DIPs).  The wrapper grid still picks <see cref="MaxColumnsPerRow"/>
        /// before falling back to multi-row wrapping so the visible columns dictate effective width.
        /// </summary>
        public float LabelMaxWidth        { get; init; } = 5000f;
        /// <summary>
        /// Padding around each legend entry, applied by BuildEntry on both sides horizontally and
        /// vertically.
        /// </summary>
        public float CellHorizontalPadding { get; init; } = 24f;
        public float CellVerticalPadding   { get; init; } = 6f;
        /// <summary>
        /// Upper bound on grid columns; ComputeColumnCount may return fewer so that rows come out
        /// balanced.
        /// </summary>
        public int   MaxColumnsPerRow      { get; init; } = 4;

        protected override Layout<SkiaSharpDrawingContext> GetLayout(Chart chart)
        {
            // With no legend text paint set on the chart, labels fall back to an opaque dark grey
            // solid paint.
            var fontPaint = chart.View.LegendTextPaint
                            ?? new SolidColorPaint(new SKColor(30, 30, 30, 255));

            // A legend text size of zero or less is treated as unset and replaced by 13.
            var textSize = (float)(chart.View.LegendTextSize > 0 ? chart.View.LegendTextSize : 13);

            var visibleSeries = chart.Series.Where(x => x.IsVisibleAtLegend).ToArray();
            // With no visible series, a childless horizontal stack with zero padding is returned
            // instead of a grid or stack.
            if (visibleSeries.Length == 0)
            {
                var emptyStack = new StackLayout();
                emptyStack.Padding = new Padding(0);
                emptyStack.Orientation = ContainerOrientation.Horizontal;
                return emptyStack;
            }

            // At left/right the legend is a vertical stack; otherwise a wrapping grid.
            bool verticalLayout = chart.LegendPosition is LegendPosition.Left or LegendPosition.Right;

            if (verticalLayout)
                return BuildVerticalStack(visibleSeries, fontPaint, textSize);

            return BuildHorizontalGrid(visibleSeries, fontPaint, textSize, chart.ControlSize.Width);
        }

        private Layout<SkiaSharpDrawingContext> BuildVerticalStack(
            ISeries[] visibleSeries,
            Paint fontPaint,
            float textSize)
        {
            // Alignment is Start horizontally, so entries of different widths line up on their
            // left edges.
            var stack = new StackLayout
            {
                Padding              = new Padding(15, 4),
                HorizontalAlignment  = LiveChartsCore.Drawing.Align.Start,
                VerticalAlignment    = LiveChartsCore.Drawing.Align.Middle,
                Orientation          = LiveChartsCore.Drawing.ContainerOrientation.Vertical,
                MaxWidth             = double.MaxValue,
                MaxHeight            = double.MaxValue
            };
            foreach (var series in visibleSeries)
                stack.Children.Add(BuildEntry(series, fontPaint, textSize));
            return stack;
        }

        private Layout<SkiaSharpDrawingContext> BuildHorizontalGrid(
            ISeries[] visibleSeries,
            Paint fontPaint,
            float textSize,
            double availableWidth)
        {
            // The column count is fixed once, so every row except possibly the last is full.
            int columnCount = ComputeColumnCount(visibleSeries.Length);

            var grid = new TableLayout
            {
                Padding             = new Padding(15, 4),
                HorizontalAlignment = LiveChartsCore.Drawing.Align.Middle,
                VerticalAlignment   = LiveChartsCore.Drawing.Align.Middle
            };

            for (var i = 0; i < visibleSeries.Length; i++)
            {
                // Entries fill rows left to right in series order; with 3 columns, entry 4 lands
                // at row 1, column 1.
                var row    = i / columnCount;
                var column = i % columnCount;

                var entry = BuildEntry(visibleSeries[i], fontPaint, textSize);
                grid.AddChild(entry, row, column, LiveChartsCore.Drawing.Align.Start,
                              LiveChartsCore.Drawing.Align.Middle);
            }

            return grid;
        }

        private StackLayout BuildEntry(ISeries series, Paint fontPaint, float textSize)
        {
            // The miniature is cast to a drawn element so it can share the entry's children with
            // the label.
            var miniature = (IDrawnElement<SkiaSharpDrawingContext>)series.GetMiniatureGeometry(null!);

            // The label's max width comes from LabelMaxWidth (5000 by default), which keeps names
            // on one line, and LabelVerticalOffset shifts it down or up without changing the entry
            // layout.
            var label = new LabelGeometry
            {
                Text                = series.Name ?? string.Empty,
                Paint               = fontPaint,
                TextSize            = textSize,
                Padding             = new Padding(8, 2, 8, 2),
                MaxWidth            = LabelMaxWidth,
                VerticalAlign       = LiveChartsCore.Drawing.Align.Middle,
                HorizontalAlign     = LiveChartsCore.Drawing.Align.Start,
                TranslateTransform  = new LvcPoint(0f, LabelVerticalOffset)
            };

            return new StackLayout
            {
                Padding             = new Padding(CellHorizontalPadding, CellVerticalPadding),
                VerticalAlignment   = LiveChartsCore.Drawing.Align.Middle,
                HorizontalAlignment = LiveChartsCore.Drawing.Align.Middle,
                Orientation         = LiveChartsCore.Drawing.ContainerOrientation.Horizontal,
                Children            = [miniature, label]
            };
        }

        private int ComputeColumnCount(int entryCount)
        {
            // Up to MaxColumnsPerRow entries fit in a single row, one column each.
            if (entryCount <= MaxColumnsPerRow)
                return entryCount;

            // Even-distribute: split entryCount across the smallest rowCount such that no row exceeds MaxColumnsPerRow.
            var rowCount = (int)System.Math.Ceiling(entryCount / (double)MaxColumnsPerRow);
            // Columns are the entry count divided by the fewest possible rows, rounded up. With 5
            // entries and a maximum of 4, rows = ceil(1.25) = 2 and columns = ceil(2.5) = 3,
            // giving rows of 3 and 2 rather than 4 and 1.
            return (int)System.Math.Ceiling(entryCount / (double)rowCount);
        }
    }
}
