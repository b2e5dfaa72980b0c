/*
 * Builds the preview grid's columns from PlanYears whenever the DataContext changes. Closing asks
 * the view model first, and it can keep the window open.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Investeringsparametrar för en vagn: etapper, inflyttning, avskrivning och förhandsvisning.</summary>
public partial class InvestmentParametersWindow : Window
{
    public InvestmentParametersWindow()
    {
        InitializeComponent();
        // Columns reflect PlanYears as it was at the DataContext change; later changes to it do
        // not rebuild them.
        DataContextChanged += (_, _) => BuildPreviewColumns();
    }

    private void BuildPreviewColumns()
    {
        PreviewGrid.Columns.Clear();
        if (DataContext is not InvestmentParametersWindowViewModel vm) return;
        // A label column comes first, then one column per plan year bound through the row indexer,
        // such as "[2026]".
        PreviewGrid.Columns.Add(new DataGridTextColumn { Header = "", Binding = new Binding(nameof(PreviewRowViewModel.Label)) });
        foreach (var year in vm.PlanYears)
        {
            PreviewGrid.Columns.Add(new DataGridTextColumn
            {
                Header = year,
                Binding = new Binding($"[{year}]"),
                ElementStyle = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } },
            });
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Osparade ändringar ger Spara / Släng / Avbryt; Avbryt håller fönstret öppet.
        if (DataContext is InvestmentParametersWindowViewModel vm && !vm.TryClose())
            e.Cancel = true;
    }

    /// <summary>
    /// Close raises Closing, so this button also goes through the unsaved-changes check.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
