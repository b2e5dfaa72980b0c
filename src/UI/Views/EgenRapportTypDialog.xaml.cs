using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Views;

public partial class EgenRapportTypDialog : Window
{
    public EgenRapportTypDialog()
    {
        InitializeComponent();
    }

    public EgenRapportRapporttyp SelectedTyp { get; private set; }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Anything but a checked SparadeScenarier radio, including an unset state, yields
        // Aktuellt.
        SelectedTyp = SparadeScenarierRadio.IsChecked == true
            ? EgenRapportRapporttyp.SparadeScenarier
            : EgenRapportRapporttyp.Aktuellt;
        DialogResult = true;
    }
}
