/*
 * Asks which report type to build and exposes the choice in SelectedTyp once OK is clicked.
 */
using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Views;

public partial class EgenRapportTypDialog : Window
{
    public EgenRapportTypDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Holds the enum's default value until OK is clicked, so it is meaningful only when the dialog
    /// returned true.
    /// </summary>
    public EgenRapportRapporttyp SelectedTyp { get; private set; }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Anything but a checked SparadeScenarier radio, including an unset state, yields
        // AktuelltScenario.
        SelectedTyp = SparadeScenarierRadio.IsChecked == true
            ? EgenRapportRapporttyp.RadPerScenario
            : EgenRapportRapporttyp.AktuelltScenario;
        DialogResult = true;
    }
}
