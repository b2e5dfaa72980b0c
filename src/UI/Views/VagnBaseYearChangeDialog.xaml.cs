using System.Windows;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Bekräfta byte av basår för en vagn, med val att inte fråga igen.</summary>
public partial class VagnBaseYearChangeDialog : Window
{
    public VagnBaseYearChangeDialog()
    {
        InitializeComponent();
    }

    public VagnBaseYearChangeDialogResult Result { get; private set; } = new VagnBaseYearChangeDialogCancelled();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = new VagnBaseYearChangeDialogConfirmed(SuppressCheckBox.IsChecked == true);
        DialogResult = true;
    }
}
