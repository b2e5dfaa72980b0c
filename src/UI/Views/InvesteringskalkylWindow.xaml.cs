/*
 * Builds the grid's columns in code from the view model's KalkylYears. Columns are rebuilt when
 * the DataContext changes and when SelectedStartYear changes. The PropertyChanged subscription
 * follows the DataContext and is dropped when the window closes.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

/// <summary>Investeringskalkyl (nuvärde) för en vagn; årskolumnerna följer valt startår.</summary>
public partial class InvesteringskalkylWindow : Window
{
    private InvesteringskalkylWindowViewModel? _vm;

    public InvesteringskalkylWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing from the previous view model first keeps its changes from rebuilding
            // this grid.
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = DataContext as InvesteringskalkylWindowViewModel;
            if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
            BuildYearColumns();
        };
        Closed += (_, _) =>
        {
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
        };
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Other property changes leave the columns as they are.
        if (e.PropertyName == nameof(InvesteringskalkylWindowViewModel.SelectedStartYear))
            BuildYearColumns();
    }

    private void BuildYearColumns()
    {
        // Columns are cleared before the null check, so a missing view model leaves an empty grid.
        TableGrid.Columns.Clear();
        if (_vm == null) return;
        TableGrid.Columns.Add(new DataGridTextColumn { Header = "", Binding = new Binding(nameof(InvesteringskalkylTableRowViewModel.Label)) });
        // One frozen-free style instance is shared by every year column.
        var rightAligned = new Style(typeof(TextBlock)) { Setters = { new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right) } };
        foreach (var year in _vm.KalkylYears)
        {
            // Each column binds the row indexer by year, so 2026 binds "[2026]".
            TableGrid.Columns.Add(new DataGridTextColumn
            {
                Header = year,
                Binding = new Binding($"[{year}]"),
                ElementStyle = rightAligned,
                MinWidth = 70,
            });
        }
    }
}
