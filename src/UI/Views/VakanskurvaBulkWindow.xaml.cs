using System.Windows;
using System.Windows.Controls;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Kopierar en vakanskurva till alla vagnar eller till vagnar med valda etiketter.</summary>
public partial class VakanskurvaBulkWindow : Window
{
    public VakanskurvaBulkWindow()
    {
        InitializeComponent();
    }

    /// <summary>Utan flerval gäller bara den senast valda etiketten.</summary>
    private void EtikettCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PlanViewModel vm || vm.VakanskurvaBulkMultiEtikettMode) return;
        if ((sender as CheckBox)?.DataContext is not VagnSummeringEtikettRowViewModel clicked || !clicked.IsSelected) return;
        foreach (var row in vm.VakanskurvaBulkEtikettRows)
        {
            if (!ReferenceEquals(row, clicked))
                row.IsSelected = false;
        }
    }
}
