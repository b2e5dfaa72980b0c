/*
 * Confirms a change of the plan's first year. Result starts as cancelled, and only OK replaces it
 * with a confirmed result carrying the checkbox state.
 */
using System.Windows;
using Valravan.Welvoria.Services;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Bekräfta byte av budgetår, med val att lägga till ett sista år.</summary>
public partial class BudgetYearChangeDialog : Window
{
    public BudgetYearChangeDialog(int currentFirstYear, int newFirstYear)
    {
        InitializeComponent();
        InfoText.Text = $"Planens första år ändras från {currentFirstYear} till {newFirstYear}. Året {currentFirstYear} tas bort ur planen.";
    }

    public BudgetYearChangeDialogResult Result { get; private set; } = new BudgetYearChangeDialogCancelled();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so both unchecked and indeterminate count as false.
        Result = new BudgetYearChangeDialogConfirmed(AddTrailingYearCheckBox.IsChecked == true);
        // Setting DialogResult closes a dialog opened with ShowDialog; closing any other way
        // leaves Result as cancelled.
        DialogResult = true;
    }
}
