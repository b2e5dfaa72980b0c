namespace Valravan.Welvoria.UI.Views;

public partial class VakanskurvaAoWindow : System.Windows.Window
{
}
