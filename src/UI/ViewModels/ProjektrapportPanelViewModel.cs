namespace Valravan.Welvoria.UI.ViewModels;

public sealed class ProjektrapportPanelViewModel : ViewModelBase
{
}

public sealed class ProjektrapportSektionViewModel : ViewModelBase
{
}

public sealed class ProjektrapportRadItemViewModel : ViewModelBase
{
}

public sealed class ProjektrapportVagnRowViewModel
{
}
