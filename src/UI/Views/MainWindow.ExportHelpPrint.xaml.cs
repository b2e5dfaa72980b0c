/*
 * Turns a main-window pane into exports (semicolon CSV files, tab-separated clipboard text, PNG
 * files or clipboard images), prints it through a preview window, and opens help and about
 * windows. Table output starts from a list of header/getter column pairs that the CSV, TSV and
 * print paths all consume; print paths wrap the result in a FixedDocument factory that the preview
 * calls once per orientation. Chart output asks the pane's chart view to render a PNG at a
 * computed pixel size. Panes are addressed by index into both _vm.Panes and _paneChartViews, so
 * every entry point bounds-checks the index against them first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using MahApps.Metro.Controls;
using Valravan.Welvoria.Domain.Planning;
using Valravan.Welvoria.Printing;
using Valravan.Welvoria.Services.Help;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

public partial class MainWindow : MetroWindow
{
    // --- Table export/print helpers ---

    private List<(string Header, Func<RowViewModel, string> Get)> BuildTableExportColumns(GridPaneViewModel pane)
    {
        // The row label column always comes first; print code relies on this by skipping index 0.
        var cols = new List<(string Header, Func<RowViewModel, string> Get)>
        {
            ("Rad", r => r.Label)
        };

        if (pane.ShowPreYearColumn)
        {
            // The opening-balance header uses the first year column, or 0 when there are no year
            // columns, e.g. years 2025..2030 give "IB 2025".
            var preYear = _vm.YearColumns.Count > 0 ? _vm.YearColumns[0] : 0;
            cols.Add(($"IB {preYear}", r => r.GetPreYearExportValue()));
        }

        if (pane.ShowKvmTemplateColumns)
        {
            // Template columns replace the year columns rather than adding to them; foreach gives
            // each lambda its own tid, so each column reads its own template.
            foreach (var tid in _kvmTemplateColumnIds)
            {
                // Falls back to the raw id as header when no sorted template has that id.
                var label = _vm.KvmTemplateSorted.FirstOrDefault(t => t.Id == tid)?.Label ?? tid;
                cols.Add((label, r => r.GetKvmTemplateExportValue(tid)));
            }
        }
        else
        {
            // Headers use the invariant culture, so a year prints as plain digits with no group
            // separator.
            foreach (var y in _vm.YearColumns)
                cols.Add((y.ToString(CultureInfo.InvariantCulture), r => r.GetYearExportValue(y)));
        }

        return cols;
    }

    /// <summary>
    /// Mirrors BuildTableExportColumns, but opening-balance and year cells come from the
    /// print-value getters.
    /// </summary>
    private List<(string Header, Func<RowViewModel, string> Get)> BuildTablePrintColumns(GridPaneViewModel pane)
    {
        var cols = new List<(string Header, Func<RowViewModel, string> Get)>
        {
            ("Rad", r => r.Label)
        };

        if (pane.ShowPreYearColumn)
        {
            var preYear = _vm.YearColumns.Count > 0 ? _vm.YearColumns[0] : 0;
            cols.Add(($"IB {preYear}", r => r.GetPreYearPrintValue()));
        }

        if (pane.ShowKvmTemplateColumns)
        {
            foreach (var tid in _kvmTemplateColumnIds)
            {
                var label = _vm.KvmTemplateSorted.FirstOrDefault(t => t.Id == tid)?.Label ?? tid;
                cols.Add((label, r => r.GetKvmTemplateExportValue(tid)));
            }
        }
        else
        {
            foreach (var y in _vm.YearColumns)
                cols.Add((y.ToString(CultureInfo.InvariantCulture), r => r.GetYearPrintValue(y)));
        }

        return cols;
    }

    /// <summary>
    /// RFC 4180-style field escaping for CSV/TSV export.
    /// </summary>
    private static string EscapeDelimitedField(string value, char delimiter)
    {
        // Null is treated as an empty field.
        var v = value ?? "";
        // Quoting is decided before quotes are doubled, so a field containing only a quote, such
        // as a"b, still ends up as "a""b".
        var needsQuotes = v.IndexOfAny([delimiter, '\r', '\n', '"']) >= 0;
        // Example with ';': a"b;c becomes a""b;c and is then wrapped, giving "a""b;c"; plain abc
        // comes back unchanged.
        if (v.Contains('"', StringComparison.Ordinal))
            v = v.Replace("\"", "\"\"", StringComparison.Ordinal);
        return needsQuotes ? "\"" + v + "\"" : v;
    }

    /// <summary>
    /// Builds a delimited string (CSV/TSV) with headers from <paramref name="cols"/> and all non-spacer rows from the pane.
    /// </summary>
    private static string BuildDelimitedTable(
        IReadOnlyList<(string Header, Func<RowViewModel, string> Get)> cols,
        IEnumerable<RowViewModel> rows,
        char delimiter)
    {
        // Each line ends with AppendLine, so the row separator is Environment.NewLine.
        var sb = new StringBuilder();

        // Header line — escape each field so values with the delimiter stay intact.
        sb.AppendLine(string.Join(delimiter, cols.Select(c => EscapeDelimitedField(c.Header, delimiter))));

        foreach (var row in rows)
        {
            // Spacer rows produce no line at all, so exported rows can be fewer than pane rows.
            if (row.IsSpacer) continue;
            sb.AppendLine(string.Join(delimiter, cols.Select(c => EscapeDelimitedField(c.Get(row), delimiter))));
        }

        return sb.ToString();
    }

    private void ExportPaneTableCsv(int paneIndex)
    {
        // Requires a loaded plan and a valid index; chart panes are ignored since there is no
        // table to export.
        if (!_vm.HasPlan || paneIndex < 0 || paneIndex >= _vm.Panes.Count) return;
        var pane = _vm.Panes[paneIndex];
        if (pane.IsShowingChart) return;

        var cols = BuildTableExportColumns(pane);
        // Semicolon is the delimiter here; CopyPaneTableTsv uses tab with the same columns.
        var text = BuildDelimitedTable(cols, pane.Rows, ';');

        var dlg = new SaveFileDialog
        {
            Filter = "CSV (semikolon, UTF-8)|*.csv",
            DefaultExt = ".csv",
            FileName = SuggestExportBaseName(pane),
            AddExtension = true
        };
        // Cancelling the dialog ends the export without writing anything.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            System.IO.File.WriteAllText(dlg.FileName, text, new UTF8Encoding(true));
        }
        catch (System.Exception ex)
        {
            // Write failures are reported as a warning box instead of propagating.
            MessageBox.Show(this, ex.Message, "Kunde inte spara CSV", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyPaneTableTsv(int paneIndex)
    {
        if (!_vm.HasPlan || paneIndex < 0 || paneIndex >= _vm.Panes.Count) return;
        var pane = _vm.Panes[paneIndex];
        if (pane.IsShowingChart) return;

        var cols = BuildTableExportColumns(pane);
        var text = BuildDelimitedTable(cols, pane.Rows, '\t');

        try
        {
            // Clipboard errors are caught and shown, since setting the clipboard can throw.
            Clipboard.SetText(text, TextDataFormat.UnicodeText);
        }
        catch (System.Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Kunde inte kopiera till urklipp", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // --- Chart export helpers ---

    private (int W, int H) GetChartExportSize(int paneIndex)
    {
        // Used as the size when the chart has not been laid out yet.
        var min = new System.Windows.Size(700, 400);
        // With no chart view for the index, a fixed 1400×1050 is returned.
        if (paneIndex < 0 || paneIndex >= _paneChartViews.Count)
            return (1400, 1050);

        var chart = _paneChartViews[paneIndex]?.Chart;
        if (chart == null)
            return (1400, 1050);

        // Use current on-screen size if available, otherwise a default
        var w = chart.ActualWidth > 2 ? chart.ActualWidth : min.Width;
        var h = chart.ActualHeight > 2 ? chart.ActualHeight : min.Height;

        // Export at 2x for crispness
        var outW = (int)System.Math.Clamp(System.Math.Round(w * 2), 1200, 4000);
        var outH = (int)System.Math.Clamp(System.Math.Round(h * 2), 900, 3000);
        return (outW, outH);
    }

    /// <summary>
    /// Does nothing for table panes or missing chart views, and tells the user when the chart has
    /// no series.
    /// </summary>
    private void ExportPaneChartPng(int paneIndex)
    {
        if (paneIndex < 0 || paneIndex >= _vm.Panes.Count) return;
        var pane = _vm.Panes[paneIndex];
        if (!pane.IsShowingChart) return;
        if (paneIndex >= _paneChartViews.Count) return;

        var chartView = _paneChartViews[paneIndex];
        if (chartView == null) return;

        if (chartView.Chart.Series == null || !chartView.Chart.Series.Any())
        {
            MessageBox.Show(this, "Inget diagram att exportera.", "Exportera PNG", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var (W, H) = GetChartExportSize(paneIndex);

        var dlg = new SaveFileDialog
        {
            Filter = "PNG|*.png",
            DefaultExt = ".png",
            FileName = SuggestExportBaseName(pane),
            AddExtension = true
        };
        if (dlg.ShowDialog(this) != true) return;

        // A blank header means no title is passed; otherwise the trimmed header is drawn as the
        // title.
        var title = string.IsNullOrWhiteSpace(pane.PaneHeaderLabel) ? null : pane.PaneHeaderLabel.Trim();
        // Success or failure of writing the file comes back as a bool from TrySavePng; no
        // exception reaches here.
        if (!chartView.TrySavePng(dlg.FileName, W, H, title))
            MessageBox.Show(this, "Export misslyckades.", "Exportera PNG", MessageBoxButton.OK, MessageBoxImage.Warning);
    }    


    private void AboutMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // Modal, owned by the main window.
        var w = new AboutWindow { Owner = this };
        w.ShowDialog();
    }

    private void HelpMenuItem_Click(object? sender, RoutedEventArgs e) => ShowHelpForContext("Help.General");

    private void VagnContextHelpButton_Click(object? sender, RoutedEventArgs e) => ShowHelpForContext("Panel.Vagn");

    internal void ShowHelpForActiveContext()
    {
        // The policy picks a context id from whether a plan is loaded and which side window or
        // panel is open.
        var contextId = HelpActiveContextPolicy.Resolve(
            _vm.HasPlan,
            _vm.ShowInvestmentParametersWindow,
            _vm.ShowVagnSidePanel);
        ShowHelpForContext(contextId);
    }

    internal void ShowHelpForContext(string contextId)
    {
        // Returns without showing anything when the catalog cannot be loaded, setting a status
        // message instead.
        var catalog = EnsureHelpCatalog();
        if (catalog == null)
        {
            _vm.StatusText = "Hjälpen kunde inte laddas (saknad eller ogiltig help-manifest).";
            return;
        }

        // Topic may be null; ShowTopic then gets a null id.
        var topic = catalog.ResolveTopicForContextOrFallback(contextId);
        ShowHelpTopic(topic?.Id);
    }

    internal void ShowHelpTopic(string? topicId)
    {
        var catalog = EnsureHelpCatalog();
        if (catalog == null)
        {
            _vm.StatusText = "Hjälpen kunde inte laddas (saknad eller ogiltig help-manifest).";
            return;
        }

        // Only one help window exists at a time; later calls reuse it and just switch topic.
        if (_helpWindow == null)
        {
            _helpWindow = WithClosingWaitCursor(new HelpWindow(catalog) { Owner = this });
            // Clearing the field on close makes the next call build and center a new window.
            _helpWindow.Closed += (_, _) => _helpWindow = null;
            _helpWindow.ShowTopic(topicId);
            // Centering is passed only on first creation, so a reused window keeps its current
            // position.
            ShowAuxiliary(_helpWindow, () => CenterAuxiliaryWindowOnWorkArea(_helpWindow));
            return;
        }

        _helpWindow.ShowTopic(topicId);
        ShowAuxiliary(_helpWindow);
    }

    private HelpCatalog? EnsureHelpCatalog()
    {
        // A loaded catalog is cached; a failed load leaves the field null, so each later call
        // tries loading again.
        if (_helpCatalog != null)
            return _helpCatalog;

        _helpCatalog = HelpCatalog.TryLoadDefault();
        return _helpCatalog;
    }

    private void PrintActivePaneMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // Finds the active pane's index by reference; if it is not in the list, -1 is passed and
        // PrintPane does nothing.
        var pane = _vm.ActivePane;
        var paneIndex = -1;
        for (var i = 0; i < _vm.Panes.Count; i++)
        {
            if (ReferenceEquals(_vm.Panes[i], pane))
            {
                paneIndex = i;
                break;
            }
        }

        PrintPane(paneIndex);
    }

    // --- Print ---

    private void PrintPane(int paneIndex)
    {
        if (!_vm.HasPlan || paneIndex < 0 || paneIndex >= _vm.Panes.Count) return;
        var pane = _vm.Panes[paneIndex];
        // Panes whose export chrome is hidden cannot be printed.
        if (!pane.ShowPaneExportChrome) return;

        if (pane.IsShowingChart)
            PrintPaneChart(paneIndex);
        else
            PrintPaneTable(paneIndex);
    }

    private void PrintPaneTable(int paneIndex)
    {
        var pane = _vm.Panes[paneIndex];
        // Sheet rows are loaded before reading pane.Rows, so the printed rows reflect that load.
        _vm.LoadSheetRowsForPane(pane);

        var printCols = BuildTablePrintColumns(pane);
        // Skip(1) drops the label column, since the label goes into PrintTableRow.Label from
        // GetPrintLabel.
        var colHeaders = printCols.Skip(1).Select(c => c.Header).ToList();

        // Unlike the delimited export, spacer rows are kept here and flagged, leaving layout to
        // the paginator.
        var rows = pane.Rows.Select(r => new PrintTableRow
        {
            Label = r.GetPrintLabel(),
            IsHeading = r.IsHeading,
            IsBold = r.RowFontWeight == System.Windows.FontWeights.Bold
                  || r.RowFontWeight == System.Windows.FontWeights.SemiBold,
            IsSpacer = r.IsSpacer,
            Cells = printCols.Skip(1).Select(c => c.Get(r)).ToList()
        }).ToList();

        var input = new PrintTableInput
        {
            PlanTitle = _vm.PlanDisplayName,
            SheetTitle = pane.PaneHeaderLabel,
            ColumnHeaders = colHeaders,
            Rows = rows
        };

        // More than 8 year columns opens the preview in landscape; the user can still switch.
        bool defaultLandscape = _vm.YearColumns.Count > 8;
        ShowPrintPreview(landscape =>
        {
            // The factory runs per orientation, building a new paginator for the swapped page
            // width and height each time.
            double w = landscape ? 1122 : 793;
            double h = landscape ? 793 : 1122;
            var paginator = new ValravanTablePaginator(input, new System.Windows.Size(w, h));
            return BuildFixedDocumentFromPaginator(paginator);
        }, input.SheetTitle, defaultLandscape);
    }

    private void PrintPaneChart(int paneIndex)
    {
        if (paneIndex >= _paneChartViews.Count) return;
        var chartView = _paneChartViews[paneIndex];
        if (chartView == null) return;

        var pane = _vm.Panes[paneIndex];
        var title = string.IsNullOrWhiteSpace(pane.PaneHeaderLabel) ? null : pane.PaneHeaderLabel.Trim();

        ShowPrintPreview(landscape =>
        {
            // Same page sizes as the table print; the chart always opens in landscape.
            double pageW = landscape ? 1122 : 793;
            double pageH = landscape ? 793 : 1122;
            // A 36-unit margin on every side: portrait gives a 721×1050 image box, rendered at 3×
            // as 2163×3150 pixels.
            double imgW = pageW - 36 - 36;
            double imgH = pageH - 36 - 36;
            int pixW = (int)(imgW * 3);
            int pixH = (int)(imgH * 3);
            string tempPng = System.IO.Path.ChangeExtension(System.IO.Path.GetTempFileName(), ".png");
            BitmapImage? img;
            try
            {
                // When rendering fails the preview gets an empty document instead of an error.
                if (!chartView.TrySavePng(tempPng, pixW, pixH, title))
                    return new FixedDocument();

                img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(tempPng);
                // OnLoad reads the whole file during EndInit, so the temp file can be deleted
                // right after.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                // Freezing makes the bitmap read-only and usable from other threads.
                img.Freeze();
            }
            finally
            {
                // Delete errors are ignored so they cannot hide the result or an earlier
                // exception.
                try { System.IO.File.Delete(tempPng); } catch { }
            }

            var imgCtrl = new System.Windows.Controls.Image
            {
                Source = img,
                Width = imgW,
                Height = imgH,
                Stretch = System.Windows.Media.Stretch.Uniform
            };
            FixedPage.SetLeft(imgCtrl, 36);
            FixedPage.SetTop(imgCtrl, 36);

            var fp = new FixedPage { Width = pageW, Height = pageH };
            fp.Children.Add(imgCtrl);
            // Explicit measure and arrange lay out the page before it is handed to the document.
            fp.Measure(new System.Windows.Size(pageW, pageH));
            fp.Arrange(new System.Windows.Rect(new System.Windows.Size(pageW, pageH)));
            fp.UpdateLayout();

            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);

            var doc = new FixedDocument();
            doc.Pages.Add(pc);
            return doc;
        }, pane.PaneHeaderLabel, true);
    }

    /// <summary>
    /// Create a FixedDocument by copying each DrawingVisual from a paginator's pages.
    /// </summary>
    private static FixedDocument BuildFixedDocumentFromPaginator(System.Windows.Documents.DocumentPaginator paginator)
    {
        var doc = new FixedDocument();
        // Page count is read once; pages are then fetched in order by index.
        var pageCount = paginator.PageCount;

        for (int i = 0; i < pageCount; i++)
        {
            var docPage = paginator.GetPage(i);
            var w = docPage.Size.Width;
            var h = docPage.Size.Height;

            var canvas = new System.Windows.Controls.Canvas
            {
                Width = w,
                Height = h,
                Background = new System.Windows.Media.VisualBrush(docPage.Visual)
            };

            var fp = new FixedPage { Width = w, Height = h };
            FixedPage.SetLeft(canvas, 0);
            FixedPage.SetTop(canvas, 0);
            fp.Children.Add(canvas);
            // Each page is laid out at the paginator's reported page size before being added.
            fp.Measure(new System.Windows.Size(w, h));
            fp.Arrange(new System.Windows.Rect(new System.Windows.Size(w, h)));
            fp.UpdateLayout();

            var pc = new PageContent();
            ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
            doc.Pages.Add(pc);
        }

        return doc;
    }

    /// <summary>
    /// Opens the full-screen print preview window with the given document factory.
    /// <paramref name="docFactory"/> receives true for landscape, false for portrait,
    /// and should return a freshly built FixedDocument for that orientation.
    /// </summary>
    private void ShowPrintPreview(Func<bool, FixedDocument> docFactory, string? title, bool defaultLandscape = false)
    {
        // Modal, so this call returns only after the preview closes; the wait-cursor wrapper is
        // applied on closing.
        var preview = WithClosingWaitCursor(new PrintPreviewWindow(docFactory, title, defaultLandscape) { Owner = this });
        preview.ShowDialog();
    }

    /// <summary>
    /// Same checks and sizing as ExportPaneChartPng, but the image goes to the clipboard with no
    /// file dialog.
    /// </summary>
    private void CopyPaneChartToClipboard(int paneIndex)
    {
        if (paneIndex < 0 || paneIndex >= _vm.Panes.Count) return;

        var pane = _vm.Panes[paneIndex];
        if (!pane.IsShowingChart) return;
        if (paneIndex >= _paneChartViews.Count) return;

        var chartView = _paneChartViews[paneIndex];
        if (chartView == null) return;

        if (chartView.Chart.Series == null || !chartView.Chart.Series.Any())
        {
            MessageBox.Show(this, "Inget diagram att kopiera.", "Kopiera bild", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var (W, H) = GetChartExportSize(paneIndex);
        var title = string.IsNullOrWhiteSpace(pane.PaneHeaderLabel) ? null : pane.PaneHeaderLabel.Trim();

        // Failures come back as false and are shown as a warning.
        if (!chartView.TryCopyPngToClipboard(W, H, title))
            MessageBox.Show(this, "Kunde inte kopiera bilden.", "Kopiera bild", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
