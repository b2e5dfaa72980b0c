namespace Valravan.Welvoria.UI.ViewModels;

public sealed class PreviewRowViewModel : ViewModelBase
{
}
