namespace Valravan.Welvoria.UI.Views;

public partial class ChartPaneView : System.Windows.Controls.UserControl
{
}
