namespace Valravan.Welvoria.UI.Views;

public partial class InvesteringskalkylWindow : System.Windows.Window
{
}
