using System;
using System.Windows;
using System.Windows.Data;
using Valravan.Welvoria.Services.Help;

namespace Valravan.Welvoria.UI.Converters;

/// <summary>Visar eller döljer empty-Start-hjälplänken enligt <see cref="HelpStartupPolicy"/> utifrån publik release och licens.</summary>
public sealed class EmptyStartHelpVisibilityConverter : IMultiValueConverter
{
    public static readonly EmptyStartHelpVisibilityConverter Instance = new();

    public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Index 0 is public release and index 1 is licensed. Missing values, or anything other
        // than a boxed true, count as false.
        var publicRelease = values.Length > 0 && values[0] is true;
        var licensed = values.Length > 1 && values[1] is true;

        return HelpStartupPolicy.ShouldShowEmptyStartHelpLink(publicRelease, licensed)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
