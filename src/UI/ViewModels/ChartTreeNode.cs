/*
 * Tree node for a chart list. A node without a chart is a group; a node with a chart is a chart
 * entry whose icon depends on the chart kind. Header, selection and expansion all raise change
 * notifications through SetProperty.
 */
using System.Collections.ObjectModel;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.ViewModels;

public class ChartTreeNode : ViewModelBase
{
    private bool _isSelected;
    private string _header;
    /// <summary>
    /// Nodes start expanded.
    /// </summary>
    private bool _isExpanded = true;

    public ObservableCollection<ChartTreeNode> Children { get; } = new();
    public ChartDefinition? Chart { get; }
    public bool IsGroupNode => Chart == null;
    public bool IsChartNode => Chart != null;
    /// <summary>
    /// Group nodes get an empty icon, combo charts get one glyph and every other chart kind gets
    /// another.
    /// </summary>
    public string Icon => Chart == null ? "" : Chart.Kind == ChartKind.Combo ? "📊" : "📈";

    public string Header
    {
        get => _header;
        set => SetProperty(ref _header, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    /// <summary>
    /// Sets this node first, then descends depth-first into every child, so a whole subtree opens
    /// or closes in one call.
    /// </summary>
    public void SetIsExpandedRecursive(bool expanded)
    {
        IsExpanded = expanded;
        foreach (var child in Children)
            child.SetIsExpandedRecursive(expanded);
    }

    public ChartTreeNode(string header, ChartDefinition? chart = null)
    {
        _header = header;
        Chart = chart;
    }
}
