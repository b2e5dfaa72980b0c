/*
 * Window that lists user formulas; selecting an entry in the tree asks the window's view model to
 * navigate to it.
 */
using System.Windows;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Lista över egna formler; ett val visar cellen i huvudfönstret.</summary>
public partial class AnvandarformlerWindow : Window
{
    public AnvandarformlerWindow()
    {
        InitializeComponent();
    }

    private void FormulaTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Only formula entries trigger navigation, and only when the DataContext is the expected
        // view model; any other selection is ignored.
        if (e.NewValue is UserFormulaListEntry entry && DataContext is AnvandarformlerWindowViewModel vm)
            vm.Navigate(entry);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
