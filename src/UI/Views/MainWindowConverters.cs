namespace Valravan.Welvoria.UI.Views;

public sealed class AvailableSizeConverter
{
}

public sealed class IbCellCommentVisibilityMultiConverter
{
}

public sealed class IbCellHoverTooltipMultiConverter
{
}

public sealed class IbColumnCellBackgroundMultiConverter
{
}

public sealed class IbColumnCellForegroundMultiConverter
{
}

public sealed class YearCellCommentVisibilityMultiConverter
{
}

public sealed class YearCellHoverTooltipMultiConverter
{
}

public sealed class YearDisplayMultiConverter
{
}

public sealed class YearPlanCellBackgroundMultiConverter
{
}

public sealed class YearPlanCellForegroundMultiConverter
{
}

public sealed class VagnHeadingYearCellBlockHorizontalAlignmentConverter
{
}

public sealed class VagnHeadingYearCellFontSizeConverter
{
}

public sealed class VagnHeadingYearCellFontStyleConverter
{
}

public sealed class VagnHeadingYearCellFontWeightConverter
{
}

public sealed class VagnHeadingYearCellTextAlignmentConverter
{
}

public sealed class VagnHeadingYearCellTextWrappingConverter
{
}

public sealed class UserBlockCellTextAlignmentConverter
{
}

public sealed class UserBlockCellHorizontalContentAlignmentConverter
{
}
