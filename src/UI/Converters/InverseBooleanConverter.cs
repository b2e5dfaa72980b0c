/*
 * Negates booleans both ways for bindings; only a boxed false maps to true, so null and
 * non-booleans give false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Valravan.Welvoria.UI.Converters;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is false;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is false;
}
