using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Valravan.Welvoria.Printing
{
    /// <summary>
    /// A row in the printable table.
    /// </summary>
    public sealed class PrintTableRow
    {
        public required string Label { get; init; }
        public bool IsHeading { get; init; }
        public bool IsBold { get; init; }
        public bool IsSpacer { get; init; }
        public required IReadOnlyList<string> Cells { get; init; }
    }

    /// <summary>
    /// Input data for the table paginator.
    /// </summary>
    public sealed class PrintTableInput
    {
        public required string PlanTitle { get; init; }
        public required string SheetTitle { get; init; }
        /// <summary>All year-column headers from first to last (used when all fit side-by-side).</summary>
        public required IReadOnlyList<string> ColumnHeaders { get; init; }
        /// <summary>All data rows; IsHeading rows are rendered as merged heading cells.</summary>
        public required IReadOnlyList<PrintTableRow> Rows { get; init; }
    }

    /// <summary>
    /// Paginates a key-figure table across multiple A4-landscape pages.
    ///
    /// Horizontal strategy:
    ///   Year columns are divided equally across the available content width.
    ///   If any resulting year column width falls below <see cref="MinYearColWidth"/>,
    ///   the columns are paged horizontally instead: only as many year columns as fit
    ///   at ≥ MinYearColWidth appear per page.
    ///
    /// Vertical strategy:
    ///   Row heights are computed from font size + padding.  Rows are grouped into
    ///   page-height slices; a page header bar (title + column headers) is repeated
    ///   at the top of every page so the reader always has context.
    /// </summary>
    public sealed class ValravanTablePaginator : DocumentPaginator
    {
        // ---- layout constants ------------------------------------------------

        private const double FontSizeHeader  = 13.0;
        private const double FontSizeData    = 11.0;
        private const double FontSizeTitle   = 14.0;

        private const double MarginLeft   = 36;   // 0.5 inch
        private const double MarginRight  = 36;
        private const double MarginTop    = 36;
        private const double MarginBottom = 36;

        /// <summary>Width reserved for the row-label column (left).</summary>
        private const double LabelColWidth = 160;

        /// <summary>Minimum readable year-column width; below this we trigger horizontal pagination.</summary>
        private const double MinYearColWidth = 50;

        /// <summary>Height of the title band at the top of each page.</summary>
        private const double TitleBandHeight = 24;

        /// <summary>Height of the page-number band at the bottom of each page.</summary>
        private const double PageNumberBandHeight = 12;

        /// <summary>Height of the column-header row below the title band.</summary>
        private const double ColumnHeaderRowHeight = 20;

        /// <summary>Height of a normal data row.</summary>
        private const double DataRowHeight = 17;

        /// <summary>Height of a spacer row.</summary>
        private const double SpacerRowHeight = 4;

        /// <summary>Height of a heading (section header) row.</summary>
        private const double HeadingRowHeight = 20;

        // ---- state -----------------------------------------------------------

        private readonly PrintTableInput _data;
        private readonly Size _pageSize;
        private readonly double _contentWidth;
        private readonly double _contentHeight;

        /// <summary>Computed width of each year column given the available space.</summary>
        private readonly double _yearColWidth;

        /// <summary>How many year columns fit on one page side-by-side.</summary>
        private readonly int _colsPerPage;

        /// <summary>Total number of horizontal pages.</summary>
        private readonly int _horizPages;

        /// <summary>Pre-computed vertical slices: each element is a page's row list.</summary>
        private readonly List<int[]> _vertSlices;

        // ---- constructor -----------------------------------------------------

        public ValravanTablePaginator(PrintTableInput data, Size pageSize)
        {
            // Layout is computed once here from the page size and the input. PageCount and every
            // page rely on it, which is why IsPageCountValid can report true at once.
            _data      = data;
            _pageSize  = pageSize;
            _contentWidth  = pageSize.Width  - MarginLeft - MarginRight;
            _contentHeight = pageSize.Height - MarginTop  - MarginBottom;

            // Horizontal layout
            double availableYearWidth = _contentWidth - LabelColWidth;
            int yearColCount = data.ColumnHeaders.Count;
            // With no year columns there is still one horizontal page, so GetPage never divides by
            // a zero _horizPages. No year cells are then drawn.
            if (yearColCount <= 0)
            {
                _yearColWidth = MinYearColWidth;
                _colsPerPage  = 1;
                _horizPages   = 1;
            }
            else
            {
                // Example: a 1122 DIP wide page leaves 1050 of content and 890 for years. Fifteen
                // columns get 59.3 each and fit on one page. Twenty would get 44.5, below the
                // minimum, so the other branch applies.
                double idealColWidth = availableYearWidth / yearColCount;
                if (idealColWidth >= MinYearColWidth)
                {
                    // All fit side-by-side on one logical page (renders as one printed page per vertical slice)
                    _yearColWidth = idealColWidth;
                    _colsPerPage  = yearColCount;
                    _horizPages   = 1;
                }
                else
                {
                    // Too many columns: split horizontally, repeating the row-label column on every page
                    _yearColWidth = MinYearColWidth;
                    // Continuing the example, floor(890 / 50) gives 17 columns per page and
                    // ceil(20 / 17) gives 2 horizontal pages, the second holding the last 3.
                    // Max(1, …) keeps one column even when the label column leaves under 50 DIPs.
                    _colsPerPage  = Math.Max(1, (int)Math.Floor(availableYearWidth / MinYearColWidth));
                    _horizPages   = (int)Math.Ceiling((double)yearColCount / _colsPerPage);
                }
            }

            // Vertical layout: pre-compute slices (rows per page)
            double availHeight = _contentHeight - TitleBandHeight - ColumnHeaderRowHeight - PageNumberBandHeight;
            // Rows share only the height left after the title band, header row and the 12 DIP
            // page-number footer band, because all repeat on every page. A 793 DIP page leaves
            // 721 − 44 − 12 = 665.
            _vertSlices = BuildVerticalSlices(data.Rows, availHeight);
        }

        // ---- vertical slice builder ------------------------------------------

        private static List<int[]> BuildVerticalSlices(IReadOnlyList<PrintTableRow> rows, double availHeight)
        {
            // Greedy packing, top to bottom. Each slice holds consecutive row indices in input
            // order until the next row would overflow availHeight. With 665 available, 39 data
            // rows of 17 fit (663) and the 40th (680) starts a new slice.
            var slices = new List<int[]>();
            var current = new List<int>();
            double used = 0;

            for (int i = 0; i < rows.Count; i++)
            {
                double h = RowHeight(rows[i]);
                // The 0.5 slack absorbs rounding in the running sum. A row always goes onto an
                // empty slice even when it is taller than availHeight, so every row is placed and
                // no slice is empty.
                if (current.Count > 0 && used + h > availHeight + 0.5)
                {
                    slices.Add(current.ToArray());
                    current = new List<int>();
                    used = 0;
                }
                current.Add(i);
                used += h;
            }
            if (current.Count > 0) slices.Add(current.ToArray());
            // No rows still yields one empty slice, so PageCount is at least 1 and a page with
            // title and headers prints.
            if (slices.Count == 0) slices.Add(Array.Empty<int>());
            return slices;
        }

        /// <summary>
        /// Slicing and drawing both use this, so they agree on every row's height. When both flags
        /// are set, spacer wins over heading.
        /// </summary>
        private static double RowHeight(PrintTableRow row)
        {
            if (row.IsSpacer) return SpacerRowHeight;
            if (row.IsHeading) return HeadingRowHeight;
            return DataRowHeight;
        }

        // ---- DocumentPaginator implementation --------------------------------

        public override bool IsPageCountValid => true;
        /// <summary>
        /// Every vertical slice prints once per horizontal page, so 3 slices × 2 horizontal pages
        /// make 6 pages. The footer total counts all of them.
        /// </summary>
        public override int PageCount => _horizPages * _vertSlices.Count;
        public override Size PageSize
        {
            get => _pageSize;
            set { }
        }
        public override IDocumentPaginatorSource? Source => null;

        public override DocumentPage GetPage(int pageNumber)
        {
            // Row-major order: pageNumber = vertIdx * horizPages + horizIdx
            int vertIdx  = pageNumber / _horizPages;
            // Example with 2 horizontal pages: page 3 is slice 1, column group 1. All column
            // groups of a slice print before the next slice.
            int horizIdx = pageNumber % _horizPages;

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                DrawPage(dc, horizIdx, vertIdx, pageNumber);
            }

            var bleedBox  = new Rect(0, 0, _pageSize.Width, _pageSize.Height);
            var contentBox = new Rect(MarginLeft, MarginTop, _contentWidth, _contentHeight);
            return new DocumentPage(visual, _pageSize, bleedBox, contentBox);
        }

        // ---- rendering -------------------------------------------------------

        private static readonly Typeface NormalFace = new Typeface("Segoe UI");
        private static readonly Typeface BoldFace   = new Typeface(
            new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        /// <summary>
        /// Draws the title, header row, the slice's rows and the footer, in page coordinates offset
        /// by the margins.
        /// </summary>
        private void DrawPage(DrawingContext dc, int horizIdx, int vertIdx, int pageNumber)
        {
            // Absolute origin of the content area
            double ox = MarginLeft;
            double oy = MarginTop;

            // Year columns for this horizontal slice
            int firstCol = horizIdx * _colsPerPage;
            // The last horizontal page may hold fewer columns than _colsPerPage, so the end is
            // clamped to the header count.
            int lastCol  = Math.Min(firstCol + _colsPerPage, _data.ColumnHeaders.Count);
            int[] rowIndices = vertIdx < _vertSlices.Count ? _vertSlices[vertIdx] : Array.Empty<int>();

            // White page background
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, _pageSize.Width, _pageSize.Height));

            // --- Title band ---
            string titleText = string.IsNullOrWhiteSpace(_data.PlanTitle)
                ? _data.SheetTitle
                : _data.PlanTitle + " – " + _data.SheetTitle;
            // A blank plan title drops the separator, leaving only the sheet title.
            DrawText(dc, titleText, ox, oy,
                _contentWidth, TitleBandHeight,
                BoldFace, FontSizeTitle, new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F)));

            double y = oy + TitleBandHeight;

            // --- Column header row ---
            var headerFill   = new SolidColorBrush(Color.FromRgb(0xE8, 0xEA, 0xED));

            dc.DrawRectangle(headerFill, null, new Rect(ox, y, _contentWidth, ColumnHeaderRowHeight));

            for (int col = firstCol; col < lastCol; col++)
            {
                // Column x restarts at the label column's right edge on each horizontal page, so
                // row labels repeat at the left.
                double cx = ox + LabelColWidth + (col - firstCol) * _yearColWidth;
                var colText = _data.ColumnHeaders[col];
                DrawText(dc, colText, cx, y,
                    _yearColWidth, ColumnHeaderRowHeight,
                    BoldFace, FontSizeHeader, Brushes.Black, alignment: TextAlignment.Center);
            }

            // Customer name watermark lives in the corner of the label header cell so it
            // never collides with the column headers.
            var distService = Valravan.Welvoria.Services.DistributionIdentityService.Instance;
            if (distService.IsCustomerBranded)
            {
                DrawText(dc, distService.CustomerDisplayName,
                    ox + 2, y,
                    LabelColWidth - 4, ColumnHeaderRowHeight,
                    NormalFace, 9,
                    new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E)));
            }

            y += ColumnHeaderRowHeight;

            // --- Data rows ---
            foreach (int rowIdx in rowIndices)
            {
                var row = _data.Rows[rowIdx];
                double h = RowHeight(row);

                // Spacer rows draw no fill, text or border. They only advance y.
                if (!row.IsSpacer)
                {
                    // Row label cell
                    var rowFill = row.IsHeading ? headerFill : Brushes.White;
                    // Heading rows reuse the header fill. The fill spans the whole content width,
                    // not just the label cell.
                    dc.DrawRectangle(rowFill, null, new Rect(ox, y, _contentWidth, h));

                    // This typeface is also used for the year cells, so a bold row is bold all the
                    // way across.
                    var labelTypeface = row.IsBold || row.IsHeading ? BoldFace : NormalFace;
                    DrawText(dc, row.Label, ox + 2, y,
                        LabelColWidth - 4, h,
                        labelTypeface, FontSizeData, Brushes.Black);

                    // Heading rows show only their label, and their Cells are never read.
                    if (!row.IsHeading)
                    {
                        // Year cell values
                        for (int col = firstCol; col < lastCol; col++)
                        {
                            // Cells is indexed by the absolute column, so it lines up with
                            // ColumnHeaders on every horizontal page. A row with fewer cells
                            // prints blanks instead of throwing.
                            int cellIdx = col < row.Cells.Count ? col : -1;
                            string cellText = cellIdx >= 0 ? row.Cells[cellIdx] : "";
                            double cx = ox + LabelColWidth + (col - firstCol) * _yearColWidth;
                            // The cell is 2 DIPs narrower than the column, so neighbouring
                            // centered values keep a gap.
                            DrawText(dc, cellText, cx, y,
                                _yearColWidth - 2, h,
                                labelTypeface, FontSizeData, Brushes.Black,
                                alignment: TextAlignment.Center);
                        }
                    }
                }

                // Row bottom border (light)
                if (!row.IsSpacer)
                {
                    var borderPen = new Pen(new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), 0.5);
                    dc.DrawLine(borderPen, new Point(ox, y + h), new Point(ox + _contentWidth, y + h));
                }

                y += h;
            }

            // Page number watermark at the bottom
            DrawText(dc,
                $"Sida {pageNumber + 1} av {PageCount}",
                ox, oy + _contentHeight - PageNumberBandHeight,
                _contentWidth, FontSizeTitle,
                NormalFace, 9,
                new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
                alignment: TextAlignment.Center);
        }

        /// <summary>
        /// Draws a single line trimmed with an ellipsis to maxWidth and centered vertically in
        /// maxHeight below y. Null or empty text draws nothing.
        /// </summary>
        private static void DrawText(
            DrawingContext dc,
            string text,
            double x,
            double y,
            double maxWidth,
            double maxHeight,
            Typeface typeface,
            double emSize,
            Brush foreground,
            TextAlignment alignment = TextAlignment.Left)
        {
            if (string.IsNullOrEmpty(text)) return;

            var formatted = new FormattedText(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                emSize,
                foreground,
                VisualTreeHelper.GetDpi(new DrawingVisual()).PixelsPerDip)
            {
                // FormattedText rejects a negative MaxTextWidth, so a width of zero or less
                // becomes 1.
                MaxTextWidth  = Math.Max(1, maxWidth),
                MaxLineCount  = 1,
                Trimming      = TextTrimming.CharacterEllipsis,
                TextAlignment = alignment
            };

            // Example: text 15 high in a 17 DIP row starts 1 DIP below y. Text taller than
            // maxHeight starts above y.
            double vy = y + (maxHeight - formatted.Height) / 2.0;
            dc.DrawText(formatted, new Point(x, vy));
        }
    }
}
