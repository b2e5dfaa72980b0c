namespace Valravan.Welvoria.UI.ViewModels;

public sealed class OccupancyStageViewModel : ViewModelBase
{
}
