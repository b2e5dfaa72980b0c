using System;
using System.Windows;
using System.Windows.Data;
using Valravan.Welvoria.Services.Help;

namespace Valravan.Welvoria.UI.Converters;

/// <summary>Visar eller döljer empty-Start-hjälplänken enligt <see cref="HelpStartupPolicy"/> utifrån tom panel och pågående laddning.</summary>
public sealed class EmptyStartHelpVisibilityConverter : IMultiValueConverter
{
    public static readonly EmptyStartHelpVisibilityConverter Instance = new();

    public object Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Index 0 is whether the pane shows the empty placeholder and index 1 whether a document
        // is loading. Missing values, or anything other than a boxed true, count as false.
        var showsEmptyContentPlaceholder = values.Length > 0 && values[0] is true;
        var isDocumentLoading = values.Length > 1 && values[1] is true;

        return HelpStartupPolicy.ShouldShowEmptyStartHelpLink(showsEmptyContentPlaceholder, isDocumentLoading)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// One-way only.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
