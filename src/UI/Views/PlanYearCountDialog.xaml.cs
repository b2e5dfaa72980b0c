using System.Windows;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Antal år att lägga till eller ta bort i slutet av planen.</summary>
public partial class PlanYearCountDialog : Window
{
    public PlanYearCountDialog(string title, string message)
    {
        InitializeComponent();
        Title = title;
        InfoText.Text = message;
        Loaded += (_, _) => { CountBox.Focus(); CountBox.SelectAll(); };
    }

    public PlanYearCountDialogResult Result { get; private set; } = new PlanYearCountDialogCancelled();

    /// <summary>Only a whole number closes the dialog; its range is checked by the caller.</summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(CountBox.Text.Trim(), out var count))
            return;
        Result = new PlanYearCountDialogConfirmed(count);
        DialogResult = true;
    }
}
