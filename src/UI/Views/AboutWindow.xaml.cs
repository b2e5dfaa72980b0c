namespace Valravan.Welvoria.UI.Views;

public partial class AboutWindow : System.Windows.Window
{
}
