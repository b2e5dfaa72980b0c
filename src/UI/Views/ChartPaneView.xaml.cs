/*
 * Shows a chart as a bitmap: one off-screen SkiaSharp chart is drawn to PNG bytes, which are
 * decoded into a frozen image for the Chart control. The same RenderPng serves the screen at
 * device pixels and DPI scale, and exports at the requested size and ExportScale. Exports resize
 * and retitle the shared chart, so each export re-renders the screen image in a finally block.
 * Resizes are coalesced through a one-shot timer. Tooltips hit-test against the same off-screen
 * chart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LiveChartsCore;
using LiveChartsCore.Drawing;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using LiveChartsCore.SkiaSharpView.VisualElements;
using SkiaSharp;
using Valravan.Welvoria.UI.Formatting;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

/// <summary>
/// Diagram i en ruta. Diagrammet ritas av <see cref="SKCartesianChart"/> till en PNG-bild som visas
/// i <see cref="Chart"/>; samma ritning ger PNG-export och kopiering till urklipp.
/// </summary>
public partial class ChartPaneView : UserControl
{
    /// <summary>
    /// Shared by screen and export rendering; every render overwrites its size and title.
    /// </summary>
    private readonly SKCartesianChart _skChart = new() { Background = SKColors.White, LegendPosition = LegendPosition.Bottom };
    /// <summary>
    /// One-shot: the Tick handler stops it before rendering, so each request renders only once.
    /// </summary>
    private readonly DispatcherTimer _refreshTimer = new();
    private bool _valuesAsPercent;

    public event EventHandler? ChartDoubleClicked;

    public ChartPaneView()
    {
        InitializeComponent();
        _refreshTimer.Tick += (_, _) =>
        {
            _refreshTimer.Stop();
            RenderToScreen();
        };
        // Resizes that arrive within 100 ms of each other restart the timer, so a drag-resize
        // renders once after it stops.
        SizeChanged += (_, _) => RequestLayoutRefresh(100);
    }

    public void ApplyViewModel(ChartPaneViewModel vm)
    {
        _skChart.Series = vm.Series;
        _skChart.XAxes = vm.XAxes;
        _skChart.YAxes = vm.YAxes;
        // RenderToScreen and the mouse handler treat a null Chart.Series as "nothing applied yet".
        Chart.Series = vm.Series;
        _valuesAsPercent = vm.TooltipValuesAsPercent;
        RenderToScreen();
    }

    public void SetEmpty(bool empty)
    {
        EmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        Chart.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Ritar om bilden efter <paramref name="delayMs"/> ms, när layouten har satt sig.</summary>
    public void RequestLayoutRefresh(int delayMs)
    {
        _refreshTimer.Stop();
        // Math.Max keeps the interval at least 1 ms, so zero or negative delays still render
        // through the timer.
        _refreshTimer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, delayMs));
        _refreshTimer.Start();
    }

    public bool TrySavePng(string path, int width, int height, string? title)
    {
        try
        {
            // For example, 1800×1200 gives ExportScale min(2, 2) = 2. The chart is laid out at
            // 900×600 and drawn doubled. 600×400 gives max(1, 0.67) = 1, so exports never shrink.
            File.WriteAllBytes(path, RenderPng(width, height, ExportScale(width, height), title));
            return true;
        }
        catch (Exception)
        {
            // Any failure in rendering or writing is reported as false instead of being thrown.
            return false;
        }
        finally
        {
            // Runs on success and failure alike, restoring the on-screen size and dropping the
            // export title from the shared chart.
            RenderToScreen();
        }
    }

    public bool TryCopyPngToClipboard(int width, int height, string? title)
    {
        try
        {
            var png = RenderPng(width, height, ExportScale(width, height), title);
            var data = new DataObject();
            data.SetImage(ToBitmap(png));
            // Alongside the bitmap, the raw PNG bytes are offered under the "PNG" format. Passing
            // true to SetDataObject keeps the data after the application exits.
            data.SetData("PNG", new MemoryStream(png));
            Clipboard.SetDataObject(data, true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            RenderToScreen();
        }
    }

    /// <summary>Exporten ritas i skärmstorlek och skalas upp, så att text och linjer växer med bilden.</summary>
    private static float ExportScale(int width, int height) =>
        (float)Math.Max(1.0, Math.Min(width / 900.0, height / 600.0));

    /// <summary>
    /// Does nothing until a view model is applied and the control is at least 2 units in each
    /// direction.
    /// </summary>
    private void RenderToScreen()
    {
        if (Chart.Series == null || ActualWidth < 2 || ActualHeight < 2)
            return;
        // A control 450×300 at 150% gives a 675×450 pixel image with scale 1.5. The chart is then
        // laid out at 450×300, matching the control's own units.
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var w = (int)Math.Round(ActualWidth * dpi);
        var h = (int)Math.Round(ActualHeight * dpi);
        try
        {
            Chart.Source = ToBitmap(RenderPng(w, h, (float)dpi, null));
        }
        catch (Exception)
        {
            // A failed render clears the image instead of throwing from a timer or layout
            // callback.
            Chart.Source = null;
        }
    }

    private byte[] RenderPng(int width, int height, float scale, string? title)
    {
        // The chart is laid out in units of pixels divided by scale, and the canvas is scaled up
        // by the same factor. Text and lines therefore grow with the scale.
        _skChart.Width = Math.Max(1, (int)(width / scale));
        _skChart.Height = Math.Max(1, (int)(height / scale));
        _skChart.Title = title == null
            ? null
            : new LabelVisual { Text = title, TextSize = 18, Padding = new Padding(12), Paint = new SolidColorPaint(SKColors.Black) };
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        surface.Canvas.Clear(SKColors.White);
        surface.Canvas.Scale(scale);
        _skChart.DrawOnCanvas(surface.Canvas, surface, true);
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static BitmapImage ToBitmap(byte[] png)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole stream during EndInit. Freeze then makes the bitmap immutable.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private void Chart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
            ChartDoubleClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Verktygstips med värdena under muspekaren (procent eller belopp).</summary>
    private void Chart_MouseMove(object sender, MouseEventArgs e)
    {
        if (Chart.Series == null) return;
        var p = e.GetPosition(Chart);
        // The chart was last laid out at the control's own size in the same units as
        // e.GetPosition, so the position can be passed through unchanged.
        var lines = _skChart.GetPointsAt(new LvcPointD(p.X, p.Y))
            .Select(cp => $"{cp.Context.Series.Name}: {FormatValue(cp.Coordinate.PrimaryValue)}")
            .ToList();
        // With no points under the pointer the tooltip is removed.
        Chart.ToolTip = lines.Count == 0 ? null : string.Join("\n", lines);
    }

    private string FormatValue(double v) =>
        _valuesAsPercent ? SwedishCellNumberFormat.Percent(v) : SwedishCellNumberFormat.Amount(v);
}

/// <summary>Diagrambilden i <see cref="ChartPaneView"/>; <see cref="Series"/> är de serier som visas.</summary>
public sealed class ChartPaneImage : Image
{
    /// <summary>
    /// Set by ApplyViewModel; the image itself does not read it.
    /// </summary>
    public IEnumerable<ISeries>? Series { get; set; }
}
