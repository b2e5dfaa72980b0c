namespace Valravan.Welvoria.UI.Views;

public partial class AnvandarformlerWindow : System.Windows.Window
{
}
