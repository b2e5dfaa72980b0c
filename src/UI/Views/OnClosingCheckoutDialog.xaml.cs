/*
 * Asks, when the app closes while the user holds a checkout of a file, whether to check it in,
 * keep it checked out or cancel. Each button stores its choice in Result and closes the window.
 * Result starts as cancel, so closing any other way reports cancellation.
 */
using System.Windows;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Vid stängning med egen utcheckning: checka in, behåll utcheckad eller avbryt.</summary>
public partial class OnClosingCheckoutDialog : Window
{
    public OnClosingCheckoutDialog(string fileName)
    {
        InitializeComponent();
        InfoText.Text = $"Du har \"{fileName}\" utcheckad.\n\nVill du checka in filen (spara och släppa utcheckningen) innan programmet stängs?";
    }

    public OnClosingCheckoutDialogResult Result { get; private set; } = new OnClosingCheckoutCancel();

    private void CheckIn_Click(object sender, RoutedEventArgs e)
    {
        Result = new OnClosingCheckoutCheckIn();
        DialogResult = true;
    }

    private void Keep_Click(object sender, RoutedEventArgs e)
    {
        Result = new OnClosingCheckoutKeepCheckedOut();
        DialogResult = true;
    }
}
