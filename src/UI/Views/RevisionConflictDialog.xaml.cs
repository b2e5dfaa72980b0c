/*
 * Tells the user that the file was saved by someone else after they opened it, and lets them
 * reload or save as a new file. The choice is stored in Result, which starts as cancel, so closing
 * the window without a button reports cancellation.
 */
using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Filen har sparats av någon annan sedan den lästes: ladda om, spara som ny fil eller avbryt.</summary>
public partial class RevisionConflictDialog : Window
{
    public RevisionConflictDialog(RevisionInfo actual)
    {
        InitializeComponent();
        // When LastSavedAtUtc is null the time part is empty; otherwise it is converted to local
        // time and shown with a leading space as year-month-day hour:minute.
        var when = actual.LastSavedAtUtc is { } t ? " " + t.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";
        InfoText.Text = $"Filen har sparats av {actual.LastSavedByDisplay}{when} (revision {actual.Revision}) sedan du öppnade den.\n\nLadda om filen (dina ändringar förloras) eller spara dina ändringar som en ny fil.";
    }

    public RevisionConflictDialogResult Result { get; private set; } = new RevisionConflictCancel();

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        Result = new RevisionConflictReload();
        DialogResult = true;
    }

    private void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        Result = new RevisionConflictSaveAs();
        DialogResult = true;
    }
}
