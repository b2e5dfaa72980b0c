using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Valravan.Welvoria.UI.Views;

/// <summary>
/// Year column headers on Vagn sheets: the base year (first input year) is marked "Basår" on a
/// tinted band that fills the header; every other year is the plain year text.
/// </summary>
public static class VagnBaseYearColumnHeader
{
    private static readonly SolidColorBrush BaseYearBrush = CreateFrozenBrush(0xE8, 0xF5, 0xE9);
    private static readonly SolidColorBrush HintBrush = CreateFrozenBrush(0x55, 0x55, 0x55);

    /// <summary>
    /// Header style for the base year column: the content is stretched so the band fills the
    /// header. Sealed, so one instance serves every grid.
    /// </summary>
    public static Style StretchColumnHeaderStyle { get; } = CreateStretchColumnHeaderStyle();

    public static object Create(int year, bool isBaseYear)
    {
        var yearText = year.ToString(CultureInfo.InvariantCulture);
        if (!isBaseYear)
            return yearText;

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = yearText, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock
        {
            Text = "Basår",
            FontSize = 9.5,
            FontStyle = FontStyles.Italic,
            FontWeight = FontWeights.Normal,
            Foreground = HintBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        return new Border { Background = BaseYearBrush, Padding = new Thickness(2, 0, 2, 0), Child = stack };
    }

    private static Style CreateStretchColumnHeaderStyle()
    {
        var style = new Style(typeof(DataGridColumnHeader));
        style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Seal();
        return style;
    }

    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
