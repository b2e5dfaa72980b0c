namespace Valravan.Welvoria.UI.ViewModels;

public sealed class AnvandarformlerWindowViewModel : ViewModelBase
{
}
