/*
 * Asks whether to take over another user's checkout, showing the holder and the local time the
 * lock was issued. Confirming returns the typed reason; any other close leaves the default
 * cancelled Result.
 */
using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Fråga om att ta över en annan användares utcheckning.</summary>
public partial class TakeOverCheckoutDialog : Window
{
    public TakeOverCheckoutDialog(EditLockSnapshot existing)
    {
        InitializeComponent();
        InfoText.Text = $"Filen är utcheckad av {existing.HolderDisplay} sedan {existing.IssuedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm}.\n\nVill du ta över utcheckningen? Den andra användaren kan då inte spara sina ändringar.";
    }

    public TakeOverCheckoutDialogResult Result { get; private set; } = new TakeOverCheckoutCancelled();

    private void TakeOver_Click(object sender, RoutedEventArgs e)
    {
        // The reason is trimmed and passed on even when it is empty.
        Result = new TakeOverCheckoutConfirmed(ReasonBox.Text.Trim());
        DialogResult = true;
    }
}
