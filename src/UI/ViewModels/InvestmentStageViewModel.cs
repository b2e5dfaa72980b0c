namespace Valravan.Welvoria.UI.ViewModels;

public sealed class InvestmentStageViewModel : ViewModelBase
{
}

public sealed class OccupancyAreaKindOption
{
}
