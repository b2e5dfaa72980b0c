namespace Valravan.Welvoria.UI.ViewModels;

public sealed class KombodiagramPanelViewModel : ViewModelBase
{
}
