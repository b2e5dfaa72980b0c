namespace Valravan.Welvoria.UI.Views;

public partial class InvestmentParametersWindow : System.Windows.Window
{
}
