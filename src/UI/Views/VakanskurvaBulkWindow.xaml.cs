namespace Valravan.Welvoria.UI.Views;

public partial class VakanskurvaBulkWindow : System.Windows.Window
{
}
