/*
 * WPF binding converters that turn view-model state into layout and styling values for the main
 * window's grid. AvailableSizeConverter subtracts one measured extent from another. Most of the
 * others derive from RowCellMultiConverter, which takes the row from binding index 0 and hands it
 * to a one-line override that asks RowViewModel for one cell's visibility, tooltip, brush, text or
 * font setting. Year converters get their year through the constructor, so each instance serves
 * one column. The two user-block converters are single-value converters that read one column's
 * alignment from a UserBlockRowViewModel.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

/// <summary>
/// Total extent (index 0) minus the extent to subtract (index 1), never below 0. Until both are
/// known the result is unbounded.
/// </summary>
public sealed class AvailableSizeConverter : IMultiValueConverter
{
    /// <summary>
    /// For example, a total of 800 and 120 to subtract gives 680, and a total of 800 with 900 to
    /// subtract gives 0.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The pattern match fails for any value that is not a boxed double, such as
        // DependencyProperty.UnsetValue or a boxed int, so those values take the unbounded branch.
        if (values.Length < 2 || values[0] is not double total || values[1] is not double subtract)
            return double.PositiveInfinity;
        return Math.Max(0d, total - subtract);
    }

    /// <summary>
    /// Every converter here throws on ConvertBack, so they can only feed one-way bindings.
    /// </summary>
    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Base of the grid cell converters: index 0 is the row itself; the other bindings only make the
/// value re-evaluate. Anything but a row gives UnsetValue, so the property keeps its default.
/// </summary>
public abstract class RowCellMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// A subclass that returns null also ends up as UnsetValue. In both cases the target property
    /// falls back to its default or styled value instead of being set to null.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.Length > 0 && values[0] is RowViewModel row ? Convert(row) ?? DependencyProperty.UnsetValue : DependencyProperty.UnsetValue;

    /// <summary>
    /// Overrides only need to read the row; the null-to-UnsetValue mapping is handled by the public
    /// Convert above.
    /// </summary>
    protected abstract object? Convert(RowViewModel row);

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Collapsed rather than Hidden, so a cell without a comment reserves no space for the marker.
    /// </summary>
    protected static object CommentVisibility(RowViewModel row, int year)
        => row.HasCellComment(year) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>No tooltip at all when the cell has neither a golden mismatch nor a comment.</summary>
    protected static object? HoverTooltip(RowViewModel row, int year)
        => row.GetCellHoverTooltip(year) is { Length: > 0 } tip ? tip : null;
}

/// <summary>The IB column is the row's pre-plan year.</summary>
public sealed class IbCellCommentVisibilityMultiConverter : RowCellMultiConverter
{
    /// <summary>
    /// The year is read from the row at each conversion rather than fixed per instance, unlike the
    /// Year converters below.
    /// </summary>
    protected override object? Convert(RowViewModel row) => CommentVisibility(row, row.PrePlanYear);
}

/// <summary>
/// An empty or missing tooltip comes back as null from HoverTooltip, which the base turns into
/// UnsetValue, so no tooltip is set.
/// </summary>
public sealed class IbCellHoverTooltipMultiConverter : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => HoverTooltip(row, row.PrePlanYear);
}

public sealed class IbColumnCellBackgroundMultiConverter : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.CellBackgroundForIbColumn();
}

public sealed class IbColumnCellForegroundMultiConverter : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.CellForegroundForIbColumn();
}

/// <summary>
/// The year is captured by the primary constructor and stays fixed for the instance, so each year
/// column needs its own converter instance.
/// </summary>
public sealed class YearCellCommentVisibilityMultiConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => CommentVisibility(row, year);
}

public sealed class YearCellHoverTooltipMultiConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => HoverTooltip(row, year);
}

public sealed class YearDisplayMultiConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.GetYearDisplay(year);
}

public sealed class YearPlanCellBackgroundMultiConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.CellBackgroundForYear(year);
}

public sealed class YearPlanCellForegroundMultiConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.CellForegroundForYear(year);
}

/// <summary>
/// The Vagn heading converters pass the same column year to RowViewModel's display getters, one
/// converter for each text or font property of the cell block.
/// </summary>
public sealed class VagnHeadingYearCellBlockHorizontalAlignmentConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.GetYearColumnBlockHorizontalAlignmentForDisplay(year);
}

public sealed class VagnHeadingYearCellFontSizeConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.GetYearColumnFontSizeForDisplay(year);
}

public sealed class VagnHeadingYearCellFontStyleConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.GetYearColumnFontStyleForDisplay(year);
}

public sealed class VagnHeadingYearCellFontWeightConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.GetYearColumnFontWeightForDisplay(year);
}

public sealed class VagnHeadingYearCellTextAlignmentConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.GetYearColumnTextAlignmentForDisplay(year);
}

public sealed class VagnHeadingYearCellTextWrappingConverter(int year) : RowCellMultiConverter
{
    protected override object? Convert(RowViewModel row) => row.GetYearColumnTextWrappingForDisplay(year);
}

/// <summary>The alignment of cell <c>col</c> of a user block row (bound to the whole row).</summary>
public sealed class UserBlockCellTextAlignmentConverter(int col) : IValueConverter
{
    /// <summary>
    /// Anything that is not a UserBlockRowViewModel, including null, gives UnsetValue, so the
    /// property keeps its default.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is UserBlockRowViewModel row ? row.GetTextAlignment(col) : DependencyProperty.UnsetValue;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>The same alignment as <see cref="UserBlockCellTextAlignmentConverter"/>, for the editor.</summary>
public sealed class UserBlockCellHorizontalContentAlignmentConverter(int col) : IValueConverter
{
    /// <summary>
    /// Only Right maps to HorizontalAlignment.Right; every other TextAlignment, including Center
    /// and Justify, maps to Left.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is UserBlockRowViewModel row
            ? row.GetTextAlignment(col) == TextAlignment.Right ? HorizontalAlignment.Right : HorizontalAlignment.Left
            : DependencyProperty.UnsetValue;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
