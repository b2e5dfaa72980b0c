/*
 * Backs a help window: it lists the catalog's manifest topics and builds an outline tree from the
 * headings in the catalog's HTML file, or from an empty string if that file is missing. Outline
 * selection can come from a binding, a topic id, an anchor or an in-page scroll. Each of these
 * routes runs through the SelectedOutlineNode setter, which moves the IsSelected flag, updates the
 * breadcrumb and raises OutlineNavigationRequested unless _suppressOutlineSelectionEvent is set.
 * Zoom commands and shortcut methods all assign UiZoomPercent, whose setter clamps and snaps the
 * value, then raises ZoomChanged and re-queries command availability.
 */
namespace Valravan.Welvoria.UI.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Valravan.Welvoria.Services.Help;

public sealed class HelpWindowViewModel : ViewModelBase
{
    private const int UiZoomMinPercent = 50;
    private const int UiZoomMaxPercent = 200;
    private const int UiZoomStepPercent = 10;
    private HelpOutlineNodeModel? _selectedOutlineNode;
    private string _searchText = "";
    private string _breadcrumbText = "Hjälp";
    private bool _navCollapsed;
    /// <summary>
    /// True only while SelectOutlineNode is assigning SelectedOutlineNode without navigation. It
    /// makes the setter skip both the breadcrumb update and the navigation event.
    /// </summary>
    private bool _suppressOutlineSelectionEvent;
    private int _uiZoomPercent = 100;
    private bool _describeClicksEnabled;

    public HelpWindowViewModel(HelpCatalog catalog)
    {
        Catalog = catalog;
        Topics = new ObservableCollection<HelpTopicListItem>(
            catalog.Manifest.Topics.Select(t => new HelpTopicListItem(t)));

        var headings = HtmlHeadingOutlineExtractor.Extract(
            File.Exists(catalog.HtmlPath) ? File.ReadAllText(catalog.HtmlPath) : "");
        var tree = HtmlHeadingOutlineExtractor.BuildTree(headings);
        OutlineRoots = new ObservableCollection<HelpOutlineNodeModel>(tree);
        // These CanExecute lambdas read _uiZoomPercent. They are only re-evaluated because the
        // UiZoomPercent setter calls CommandManager.InvalidateRequerySuggested.
        ZoomInCommand = new RelayCommand(
            ZoomInUi,
            () => _uiZoomPercent < UiZoomMaxPercent);
        ZoomOutCommand = new RelayCommand(
            ZoomOutUi,
            () => _uiZoomPercent > UiZoomMinPercent);
        ZoomResetCommand = new RelayCommand(ZoomResetUi);
    }

    public HelpCatalog Catalog { get; }

    public ObservableCollection<HelpTopicListItem> Topics { get; }

    public ObservableCollection<HelpOutlineNodeModel> OutlineRoots { get; }

    public HelpOutlineNodeModel? SelectedOutlineNode
    {
        get => _selectedOutlineNode;
        set
        {
            // Assigning the node that is already selected leaves IsSelected and PropertyChanged
            // untouched. It still raises navigation when the node is non-null and not suppressed,
            // so picking the current node again navigates again.
            if (ReferenceEquals(_selectedOutlineNode, value))
            {
                if (value != null && !_suppressOutlineSelectionEvent)
                    OutlineNavigationRequested?.Invoke(this, value);
                return;
            }

            // Clears the old node's flag first, so at most one node carries IsSelected through
            // this setter.
            if (_selectedOutlineNode != null)
                _selectedOutlineNode.IsSelected = false;
            _selectedOutlineNode = value;
            if (_selectedOutlineNode != null)
                _selectedOutlineNode.IsSelected = true;
            OnPropertyChanged();

            // On a suppressed or null selection the breadcrumb is not changed here.
            // SelectOutlineNode sets it itself for the suppressed case.
            if (value == null || _suppressOutlineSelectionEvent)
                return;

            BreadcrumbText = value.BreadcrumbPath(" › ");
            OutlineNavigationRequested?.Invoke(this, value);
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null is stored as "", and the tree is filtered in place only when the text actually
            // changed.
            if (!SetProperty(ref _searchText, value ?? "")) return;
            HtmlHeadingOutlineExtractor.ApplySearchFilter(OutlineRoots, _searchText);
        }
    }

    public string BreadcrumbText
    {
        get => _breadcrumbText;
        // Blank or whitespace input falls back to "Hjälp", which is also the initial value.
        set => SetProperty(ref _breadcrumbText, string.IsNullOrWhiteSpace(value) ? "Hjälp" : value);
    }

    public bool NavCollapsed
    {
        get => _navCollapsed;
        set
        {
            if (!SetProperty(ref _navCollapsed, value)) return;
            // Both Visibility properties are derived from NavCollapsed, so they must be announced
            // whenever it changes.
            OnPropertyChanged(nameof(NavExpandedVisible));
            OnPropertyChanged(nameof(NavCollapsedVisible));
        }
    }

    public Visibility NavExpandedVisible => NavCollapsed ? Visibility.Collapsed : Visibility.Visible;

    public Visibility NavCollapsedVisible => NavCollapsed ? Visibility.Visible : Visibility.Collapsed;

    public bool DescribeClicksEnabled
    {
        get => _describeClicksEnabled;
        set
        {
            if (!SetProperty(ref _describeClicksEnabled, value)) return;
            DescribeClicksChanged?.Invoke(this, value);
        }
    }

    public event EventHandler<bool>? DescribeClicksChanged;

    public int UiZoomPercent
    {
        get => _uiZoomPercent;
        set
        {
            // Clamps, then snaps to the nearest multiple of 10. For example, 137 gives 13.7, which
            // rounds to 14 and so 140, and 300 clamps to 200. Math.Round uses banker's rounding,
            // so 125 becomes 120 and 135 becomes 140.
            var clamped = Math.Clamp(value, UiZoomMinPercent, UiZoomMaxPercent);
            clamped = (int)Math.Round(clamped / (double)UiZoomStepPercent) * UiZoomStepPercent;
            clamped = Math.Clamp(clamped, UiZoomMinPercent, UiZoomMaxPercent);
            if (!SetProperty(ref _uiZoomPercent, clamped)) return;
            OnPropertyChanged(nameof(UiZoomScale));
            ZoomChanged?.Invoke(this, EventArgs.Empty);
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// 150 percent gives a scale of 1.5.
    /// </summary>
    public double UiZoomScale => _uiZoomPercent / 100.0;

    public ICommand ZoomInCommand { get; }

    public ICommand ZoomOutCommand { get; }

    public ICommand ZoomResetCommand { get; }

    public event EventHandler? ZoomChanged;

    public void ZoomInFromShortcut()
    {
        // Shortcuts bypass command CanExecute, so they stop at the limits themselves. The setter
        // would clamp anyway.
        if (_uiZoomPercent >= UiZoomMaxPercent) return;
        UiZoomPercent = _uiZoomPercent + UiZoomStepPercent;
    }

    public void ZoomOutFromShortcut()
    {
        if (_uiZoomPercent <= UiZoomMinPercent) return;
        UiZoomPercent = _uiZoomPercent - UiZoomStepPercent;
    }

    public void ZoomResetFromShortcut()
    {
        UiZoomPercent = 100;
    }

    private void ZoomInUi()
    {
        UiZoomPercent = Math.Min(UiZoomMaxPercent, _uiZoomPercent + UiZoomStepPercent);
    }

    private void ZoomOutUi()
    {
        UiZoomPercent = Math.Max(UiZoomMinPercent, _uiZoomPercent - UiZoomStepPercent);
    }

    private void ZoomResetUi()
    {
        UiZoomPercent = 100;
    }

    public event EventHandler<HelpOutlineNodeModel>? OutlineNavigationRequested;

    public void SelectTopicById(string topicId)
    {
        // An unresolvable topic clears the selection without navigating. Otherwise the topic's
        // anchor is used, or its id when the anchor is blank.
        var topic = Catalog.ResolveTopicOrFallback(topicId);
        if (topic == null)
        {
            SelectOutlineNode(null, raiseNavigation: false);
            return;
        }

        var anchor = string.IsNullOrWhiteSpace(topic.Anchor) ? topic.Id : topic.Anchor;
        SelectOutlineByAnchor(anchor, raiseNavigation: true);
    }

    public void SelectOutlineByAnchor(string? anchor, bool raiseNavigation)
    {
        if (string.IsNullOrWhiteSpace(anchor))
        {
            SelectOutlineNode(null, raiseNavigation: false);
            return;
        }

        // The search is depth-first and case-insensitive, and the first match wins. An unknown
        // anchor leaves the current selection as it is.
        var node = FindNodeById(OutlineRoots, anchor);
        if (node == null) return;

        // Expands every ancestor that has children, so the selected node is visible in the tree.
        foreach (var ancestor in node.AncestorsAndSelf())
        {
            if (ancestor.Children.Count > 0)
                ancestor.IsExpanded = true;
        }

        SelectOutlineNode(node, raiseNavigation);
    }

    /// <summary>
    /// Called after in-page scroll; highlights the outline and optional JS breadcrumb trail.
    /// </summary>
    public bool SyncFromScroll(string? anchor, IReadOnlyList<string>? breadcrumbTitles)
    {
        // Titles supplied by the page take precedence over the breadcrumb path computed from the
        // outline.
        if (breadcrumbTitles is { Count: > 0 })
        {
            BreadcrumbText = string.Join(" › ", breadcrumbTitles);
        }
        else if (!string.IsNullOrWhiteSpace(anchor))
        {
            var node = FindNodeById(OutlineRoots, anchor);
            if (node != null) BreadcrumbText = node.BreadcrumbPath(" › ");
        }

        if (string.IsNullOrWhiteSpace(anchor)) return false;

        var match = FindNodeById(OutlineRoots, anchor);
        // Returns true only when the selection actually moves. Unknown or already selected anchors
        // return false.
        if (match == null || ReferenceEquals(match, _selectedOutlineNode)) return false;

        foreach (var ancestor in match.AncestorsAndSelf())
        {
            if (ancestor.Children.Count > 0)
                ancestor.IsExpanded = true;
        }

        // No navigation is raised because the page is already at this anchor. SelectOutlineNode
        // then overwrites the breadcrumb with the node's own path, replacing any page-supplied
        // titles set above.
        SelectOutlineNode(match, raiseNavigation: false);
        return true;
    }

    public void ToggleNavCollapsed()
    {
        NavCollapsed = !NavCollapsed;
    }

    /// <summary>
    /// A pre-order flattening: each parent comes before its children, and roots keep their
    /// collection order.
    /// </summary>
    public IReadOnlyList<(string Id, string Title, int Level)> GetOutlineIdMap()
    {
        var list = new List<(string, string, int)>();

        void Walk(HelpOutlineNodeModel n)
        {
            list.Add((n.Id, n.Title, n.Level));
            foreach (var c in n.Children)
                Walk(c);
        }

        foreach (var root in OutlineRoots)
            Walk(root);

        return list;
    }

    private void SelectOutlineNode(HelpOutlineNodeModel? node, bool raiseNavigation)
    {
        // The flag is set before the assignment and reset in finally, so a throwing handler cannot
        // leave navigation suppressed.
        _suppressOutlineSelectionEvent = !raiseNavigation;
        try
        {
            SelectedOutlineNode = node;
            // In the suppressed path the setter skipped the breadcrumb, so it is set here. With
            // navigation enabled the setter already did it.
            if (!raiseNavigation && node != null)
                BreadcrumbText = node.BreadcrumbPath(" › ");
        }
        finally
        {
            _suppressOutlineSelectionEvent = false;
        }
    }

    private static HelpOutlineNodeModel? FindNodeById(
        IEnumerable<HelpOutlineNodeModel> roots,
        string id)
    {
        foreach (var root in roots)
        {
            var hit = FindNodeByIdRecursive(root, id);
            if (hit != null) return hit;
        }

        return null;
    }

    private static HelpOutlineNodeModel? FindNodeByIdRecursive(
        HelpOutlineNodeModel node,
        string id)
    {
        // Ids match case-insensitively, so anchors differing only in case resolve to the same
        // node.
        if (string.Equals(node.Id, id, StringComparison.OrdinalIgnoreCase))
            return node;

        foreach (var child in node.Children)
        {
            var hit = FindNodeByIdRecursive(child, id);
            if (hit != null) return hit;
        }

        return null;
    }
}
