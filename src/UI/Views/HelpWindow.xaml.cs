/*
 * Shows a help document in a WebView2 control next to an outline tree, with a custom title bar
 * that can fill the work area or shrink to a floating bar. The view model owns outline selection,
 * search text and zoom. The window turns those into navigations and injected scripts, and scripts
 * in the page post zoom and breadcrumb messages back. Requests made before the web view is ready,
 * or before a document has loaded, are held in _pendingAnchor and replayed from Loaded or
 * NavigationCompleted. _suppressTreeSelectionHandler stops selection changes made by code from
 * coming back through the tree as new navigations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Valravan.Welvoria.Services;
using Valravan.Welvoria.Services.Help;
using Valravan.Welvoria.UI.Diagnostics;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// Window height while collapsed to the floating bar; at this height only the title bar row is
    /// left, because ContentRow is set to zero height.
    /// </summary>
    private const double CollapsedHeight = 44;

    // Segoe MDL2 Assets glyphs.
    private const string GlyphMaximize = "\uE922";
    /// <summary>
    /// Also shown on the minimize button while the window is collapsed, where that button expands
    /// it again.
    /// </summary>
    private const string GlyphRestore = "\uE923";
    private const string GlyphMinimize = "\uE921";

    private readonly HelpWindowViewModel _vm;
    /// <summary>
    /// Set only after the environment is created and ConfigureWebViewAsync has finished; until then
    /// navigations are parked in _pendingAnchor.
    /// </summary>
    private bool _webViewReady;
    /// <summary>
    /// True after a successful NavigationCompleted and cleared when a new document navigation
    /// starts; highlighting and in-page scrolling wait for it.
    /// </summary>
    private bool _documentLoaded;
    /// <summary>
    /// Anchor to scroll to once the current document finishes loading; NavigationCompleted reads it
    /// and clears it.
    /// </summary>
    private string? _pendingAnchor;
    /// <summary>
    /// Set by ShowDescribeTarget and read once by ScrollToSearchOrAnchorAsync, which then scrolls
    /// straight to the anchor instead of to a search hit.
    /// </summary>
    private bool _pendingDescribeJump;
    /// <summary>
    /// Compared case-insensitively with the requested path so that a document already on screen is
    /// scrolled rather than reloaded.
    /// </summary>
    private string? _lastNavigatedDocumentPath;
    private bool _applyingNavLayout;
    private bool _suppressTreeSelectionHandler;
    private bool _isCollapsed;
    /// <summary>
    /// Maximizing here sets the window bounds to the work area and leaves WindowState alone;
    /// _restoreBounds keeps the bounds from before maximizing.
    /// </summary>
    private bool _isCustomMaximized;
    private Rect _restoreBounds;
    /// <summary>
    /// Bounds to return to when the floating bar expands; when the window was maximized, these are
    /// the bounds from before maximizing.
    /// </summary>
    private Rect _preCollapseBounds;
    /// <summary>
    /// Width the navigation column returns to when it is expanded; the 240 default is used if no
    /// wider value was ever saved.
    /// </summary>
    private GridLength _navWidthBeforeCollapse = new(240);
    private ResizeMode _preCollapseResizeMode = ResizeMode.CanResizeWithGrip;
    /// <summary>
    /// Filled in ConfigureWebViewAsync and injected again after each load by
    /// EnsureThemeAppliedAsync.
    /// </summary>
    private string _themeCss = "";

    public HelpWindow(HelpCatalog catalog)
    {
        InitializeComponent();
        _vm = new HelpWindowViewModel(catalog);
        DataContext = _vm;
        _vm.OutlineNavigationRequested += OnOutlineNavigationRequested;
        _vm.PropertyChanged += Vm_PropertyChanged;
        _vm.ZoomChanged += OnZoomChanged;
        _vm.DescribeClicksChanged += OnDescribeClicksChanged;
        // Each handler added in this constructor is removed again in HelpWindow_Closed.
        HelpDescribeMode.TargetResolved += OnDescribeTargetResolved;
        PreviewKeyDown += HelpWindow_PreviewKeyDown;
        PreviewMouseWheel += HelpWindow_PreviewMouseWheel;
        // WebView2 setup runs in Loaded, after the window and its HelpWebView control exist.
        Loaded += HelpWindow_Loaded;
        Closed += HelpWindow_Closed;
        StateChanged += OnWindowStateChanged;
    }

    public void ShowTopic(string topicId)
    {
        _vm.SelectTopicById(topicId);
        Title = _vm.BreadcrumbText;
    }

    /// <summary>
    /// The entry has an empty outline anchor, so ShowDescribeTarget falls back to this anchor when
    /// it selects the outline node; a null anchor becomes an empty string.
    /// </summary>
    public void ShowAnchor(string anchor) =>
        ShowDescribeTarget(new HelpClickMapEntry(anchor ?? "", "", "", Array.Empty<string>(), null));

    /// <summary>
    /// Opens the window on a click-map target: expands it if collapsed, selects the matching
    /// outline node, scrolls the document to the entry's anchor, then shows and activates the
    /// window.
    /// </summary>
    public void ShowDescribeTarget(HelpClickMapEntry entry)
    {
        if (_isCollapsed)
            ExpandFromCollapsed();

        _pendingDescribeJump = true;
        var outlineAnchor = string.IsNullOrWhiteSpace(entry.OutlineAnchor) ? entry.Anchor : entry.OutlineAnchor;
        // Raised before the outline node is selected, so the tree's SelectedItemChanged for that
        // selection is ignored and does not start a second navigation.
        _suppressTreeSelectionHandler = true;
        try
        {
            // raiseNavigation is false because the navigation is done right below, against
            // entry.Anchor, which can differ from the outline anchor.
            _vm.SelectOutlineByAnchor(outlineAnchor, raiseNavigation: false);
            Title = _vm.BreadcrumbText;
            // Fire and forget because this method is synchronous; NavigateDescribeTargetAsync
            // clears the suppression flag itself when it finishes.
            if (_webViewReady)
                _ = NavigateDescribeTargetAsync(entry.Anchor);
            else
                _pendingAnchor = entry.Anchor;
        }
        finally
        {
            // When no navigation was started, the flag is cleared at Input priority, which runs
            // after pending binding, render and layout work, so tree updates from this selection
            // still see it raised.
            if (!_webViewReady)
            {
                Dispatcher.BeginInvoke(
                    new Action(() => _suppressTreeSelectionHandler = false),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        if (!IsVisible)
            Show();

        Activate();
    }

    /// <summary>
    /// Always loads the catalog's single HTML file; the flag is cleared at Background priority
    /// after the navigation or scroll, so tree selection changes queued meanwhile are still
    /// ignored.
    /// </summary>
    private async Task NavigateDescribeTargetAsync(string? anchor)
    {
        try
        {
            await NavigateToDocumentAsync(_vm.Catalog.HtmlPath, anchor);
        }
        finally
        {
            await Dispatcher.InvokeAsync(
                () => _suppressTreeSelectionHandler = false,
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Turns describe mode on with the catalog's click map, or off. Topmost is left alone while
    /// collapsed, because the floating bar sets and clears it itself.
    /// </summary>
    private void OnDescribeClicksChanged(object? sender, bool enabled)
    {
        if (enabled)
        {
            HelpDescribeMode.SetActive(true, _vm.Catalog.ClickMap);
            if (!_isCollapsed)
                Topmost = true;
        }
        else
        {
            HelpDescribeMode.Deactivate();
            if (!_isCollapsed)
                Topmost = false;
        }
    }

    private void OnDescribeTargetResolved(object? sender, HelpClickMapEntry entry)
    {
        // The event can arrive on another thread; the call is moved to the UI thread and made
        // synchronously before ShowDescribeTarget touches any controls.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => OnDescribeTargetResolved(sender, entry));
            return;
        }

        ShowDescribeTarget(entry);
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(HelpWindowViewModel.NavCollapsed))
        {
            ApplyNavLayout();
            return;
        }

        if (e.PropertyName == nameof(HelpWindowViewModel.BreadcrumbText))
        {
            Title = _vm.BreadcrumbText;
            return;
        }

        // Fire and forget; ApplySearchHighlightAsync returns at once while no document is loaded,
        // and NavigationCompleted applies the search text later.
        if (e.PropertyName == nameof(HelpWindowViewModel.SearchText))
            _ = ApplySearchHighlightAsync();
    }

    /// <summary>
    /// async void event handler, so every failure is caught here and shown in LoadErrorText in
    /// place of the web view.
    /// </summary>
    private async void HelpWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var userDataFolder = GetWebView2UserDataFolder();
            Directory.CreateDirectory(userDataFolder);
            // A null browser folder makes WebView2 use the installed runtime; the user data folder
            // comes from GetWebView2UserDataFolder.
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                userDataFolder);

            await HelpWebView.EnsureCoreWebView2Async(environment);
            await ConfigureWebViewAsync(_vm.Catalog.AssetsRoot);

            _webViewReady = true;
            ApplyNavLayout();

            // A selected outline node wins over a parked anchor: NavigateToDocumentAsync sets
            // _pendingAnchor to the node's id and replaces any anchor parked earlier.
            if (_vm.SelectedOutlineNode != null)
                await NavigateToOutlineAsync(_vm.SelectedOutlineNode);
            else if (!string.IsNullOrWhiteSpace(_pendingAnchor))
                await NavigateToDocumentAsync(_vm.Catalog.HtmlPath, _pendingAnchor);
        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.Loaded", "webview_runtime_missing", new { ex.Message });
            ShowLoadError(
                "Kunde inte starta hjälpvyn. Microsoft Edge WebView2 Runtime saknas — " +
                "installera den från Microsoft och öppna hjälpen igen.");
        }
        catch (Exception ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.Loaded", "webview_init_failed",
                new { type = ex.GetType().FullName, ex.Message, hr = $"0x{ex.HResult:X8}" });
            ShowLoadError(
                "Kunde inte starta hjälpvyn (WebView2)." + Environment.NewLine +
                ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Per-user WebView2 data folder under the local application data folder; Loaded creates it
    /// before building the environment.
    /// </summary>
    internal static string GetWebView2UserDataFolder() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Valravan",
            "WebView2");

    private void HelpWindow_Closed(object? sender, EventArgs e)
    {
        _vm.OutlineNavigationRequested -= OnOutlineNavigationRequested;
        _vm.PropertyChanged -= Vm_PropertyChanged;
        _vm.ZoomChanged -= OnZoomChanged;
        _vm.DescribeClicksChanged -= OnDescribeClicksChanged;
        HelpDescribeMode.TargetResolved -= OnDescribeTargetResolved;
        // Turns describe mode off as well, so it does not stay active once the help window is
        // gone.
        HelpDescribeMode.Deactivate();
        PreviewKeyDown -= HelpWindow_PreviewKeyDown;
        PreviewMouseWheel -= HelpWindow_PreviewMouseWheel;
        StateChanged -= OnWindowStateChanged;

        // CoreWebView2 stays null if initialization never finished, and then there are no handlers
        // to remove.
        if (HelpWebView.CoreWebView2 != null)
        {
            HelpWebView.CoreWebView2.NavigationStarting -= CoreWebView2_NavigationStarting;
            HelpWebView.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
            HelpWebView.CoreWebView2.NewWindowRequested -= CoreWebView2_NewWindowRequested;
            HelpWebView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
        }
    }

    private void OnZoomChanged(object? sender, EventArgs e) => ApplyZoomFactorToWebView();

    /// <summary>
    /// Pushes the view model's UiZoomScale into the web view. The 0.001 tolerance skips a write
    /// when the factor already matches, e.g. 1.25 against 1.2500004.
    /// </summary>
    private void ApplyZoomFactorToWebView()
    {
        if (!_webViewReady || HelpWebView.CoreWebView2 is null)
            return;

        var scale = _vm.UiZoomScale;
        if (Math.Abs(HelpWebView.ZoomFactor - scale) < 0.001)
            return;
        HelpWebView.ZoomFactor = scale;
    }

    private void HelpWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Needs Ctrl alone; Ctrl+Shift or Ctrl+Alt do not match, because Modifiers must equal
        // Control exactly.
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        if (e.Key is Key.OemPlus or Key.Add)
        {
            _vm.ZoomInFromShortcut();
            e.Handled = true;
        }
        else if (e.Key is Key.OemMinus or Key.Subtract)
        {
            _vm.ZoomOutFromShortcut();
            e.Handled = true;
        }
        else if (e.Key is Key.D0 or Key.NumPad0)
        {
            _vm.ZoomResetFromShortcut();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Ctrl+wheel over WPF content. A positive Delta (wheel turned away from the user) zooms in,
    /// and any other value, zero included, zooms out.
    /// </summary>
    private void HelpWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers != ModifierKeys.Control)
            return;

        e.Handled = true;
        if (e.Delta > 0)
            _vm.ZoomInFromShortcut();
        else
            _vm.ZoomOutFromShortcut();
    }

    /// <summary>
    /// Prepares a fresh CoreWebView2: turns off the browser's own menus, dev tools, status bar and
    /// zoom, maps the virtual hosts, hooks events, loads the theme CSS and registers the scripts
    /// that run on each new document.
    /// </summary>
    private async Task ConfigureWebViewAsync(string assetsRoot)
    {
        var webView = HelpWebView.CoreWebView2!;
        webView.Settings.AreDefaultContextMenusEnabled = false;
        webView.Settings.AreDevToolsEnabled = false;
        webView.Settings.IsStatusBarEnabled = false;
        webView.Settings.IsZoomControlEnabled = false;
        // Tag holds the assets root for the navigation checks in NavigationStarting and
        // NewWindowRequested.
        Tag = assetsRoot;

        webView.SetVirtualHostNameToFolderMapping(
            "valravan.help",
            assetsRoot,
            CoreWebView2HostResourceAccessKind.Allow);

        // A second host exposes the Windows font folder so the page can load font files from it by
        // URL; it is skipped if the folder is missing.
        var windowsFonts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
        if (Directory.Exists(windowsFonts))
        {
            webView.SetVirtualHostNameToFolderMapping(
                "valravan.fonts",
                windowsFonts,
                CoreWebView2HostResourceAccessKind.Allow);
        }

        // Each handler is removed before it is added, so running this method again leaves only one
        // of each.
        webView.NavigationStarting -= CoreWebView2_NavigationStarting;
        webView.NavigationStarting += CoreWebView2_NavigationStarting;
        webView.NavigationCompleted -= CoreWebView2_NavigationCompleted;
        webView.NavigationCompleted += CoreWebView2_NavigationCompleted;
        webView.NewWindowRequested -= CoreWebView2_NewWindowRequested;
        webView.NewWindowRequested += CoreWebView2_NewWindowRequested;
        webView.WebMessageReceived -= CoreWebView2_WebMessageReceived;
        webView.WebMessageReceived += CoreWebView2_WebMessageReceived;

        // Without a theme file, a built-in fallback sets Segoe UI fonts and a dark blue color for
        // headings and links.
        _themeCss = File.Exists(_vm.Catalog.ThemeCssPath)
            ? File.ReadAllText(_vm.Catalog.ThemeCssPath)
            : "html,body,p,li,td,th,h1,h2,h3,h4,h5,h6{font-family:\"Segoe UI\",Arial,sans-serif!important}\r\n" +
              "h1,h2,h3,h4,h5,h6{color:#1E3A5F}\r\n" +
              "a,a:visited{color:#1E3A5F}";

        // Serializing to JSON turns the CSS into an escaped JavaScript string literal that can be
        // pasted straight into the script text.
        var themeJson = JsonSerializer.Serialize(_themeCss);
        var stylesScript =
            @"(function () {
  if (document.querySelector('style[data-valravan-help-theme]')) return;
  var s = document.createElement('style');
  s.setAttribute('data-valravan-help-theme', '1');
  s.textContent = " + themeJson + @";
  (document.head || document.documentElement).appendChild(s);
})();";

        // Registered scripts run on each new document before the page's own scripts; the style
        // script does nothing if a marked theme style already exists.
        await webView.AddScriptToExecuteOnDocumentCreatedAsync(stylesScript);
        await webView.AddScriptToExecuteOnDocumentCreatedAsync(BuildScrollSpyBootstrapScript());
        await webView.AddScriptToExecuteOnDocumentCreatedAsync(BuildZoomShortcutBootstrapScript());
        await webView.AddScriptToExecuteOnDocumentCreatedAsync(BuildFootnoteBootstrapScript());
        ApplyZoomFactorToWebView();
    }

    /// <summary>
    /// HelpNavigationPolicy decides which URIs may load. An empty or unparsable URI is passed on as
    /// null, and any URI it refuses is cancelled and logged.
    /// </summary>
    private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var assetsRoot = Tag as string ?? _vm.Catalog.AssetsRoot;
        Uri? uri = null;
        if (!string.IsNullOrWhiteSpace(e.Uri))
            Uri.TryCreate(e.Uri, UriKind.Absolute, out uri);
        if (HelpNavigationPolicy.IsAllowed(uri, assetsRoot))
            return;

        e.Cancel = true;
        DebugAgentLog.Write("H7", "HelpWindow.NavigationStarting", "blocked_external_navigation", new { e.Uri });
    }

    /// <summary>
    /// After a successful load, the page is prepared in a set order: theme, heading ids, scroll
    /// spy, footnotes, search marks, zoom, and only then the parked anchor.
    /// </summary>
    private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            // A cancelled navigation leaves the current page in place, so no error is shown.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                return;
            ShowLoadError("Kunde inte ladda hjälpinnehållet.");
            return;
        }

        LoadErrorText.Visibility = Visibility.Collapsed;
        HelpWebView.Visibility = Visibility.Visible;
        _documentLoaded = true;
        await EnsureThemeAppliedAsync();
        // Ids must be on the headings before the scroll spy runs, since it only tracks h1–h3 that
        // have an id, and before any scroll or highlight looks a section up by id.
        await EnsureHeadingIdsAsync();
        await EnsureScrollSpyInstalledAsync();
        await EnsureFootnotesInstalledAsync();
        await ApplySearchHighlightAsync();
        ApplyZoomFactorToWebView();

        if (!string.IsNullOrWhiteSpace(_pendingAnchor))
        {
            // Cleared before the await, so a navigation started while scrolling can park its own
            // anchor without losing it.
            var anchor = _pendingAnchor;
            _pendingAnchor = null;
            await ScrollToSearchOrAnchorAsync(anchor);
        }
    }

    /// <summary>
    /// Handles JSON string messages posted by the injected scripts: "zoom" carries a dir of in, out
    /// or reset, and "breadcrumb" carries the active heading's anchor and title path. Any other
    /// type is ignored, and any exception, malformed JSON included, is logged and the message
    /// dropped.
    /// </summary>
    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var json = e.TryGetWebMessageAsString();
            if (string.IsNullOrWhiteSpace(json))
                return;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl))
                return;

            var type = typeEl.GetString();
            if (string.Equals(type, "zoom", StringComparison.OrdinalIgnoreCase))
            {
                var dir = root.TryGetProperty("dir", out var dirEl) ? dirEl.GetString() : null;
                Dispatcher.Invoke(() =>
                {
                    if (string.Equals(dir, "in", StringComparison.OrdinalIgnoreCase))
                        _vm.ZoomInFromShortcut();
                    else if (string.Equals(dir, "out", StringComparison.OrdinalIgnoreCase))
                        _vm.ZoomOutFromShortcut();
                    else if (string.Equals(dir, "reset", StringComparison.OrdinalIgnoreCase))
                        _vm.ZoomResetFromShortcut();
                });
                return;
            }

            if (!string.Equals(type, "breadcrumb", StringComparison.OrdinalIgnoreCase))
                return;

            string? anchor = null;
            if (root.TryGetProperty("anchor", out var anchorEl) &&
                anchorEl.ValueKind == JsonValueKind.String)
            {
                anchor = anchorEl.GetString();
            }

            List<string>? titles = null;
            if (root.TryGetProperty("path", out var pathEl) &&
                pathEl.ValueKind == JsonValueKind.Array)
            {
                // Blank titles are dropped, so a heading with no text does not leave an empty
                // crumb in the path.
                titles = new List<string>();
                foreach (var item in pathEl.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var t = item.GetString();
                        if (!string.IsNullOrWhiteSpace(t))
                            titles.Add(t);
                    }
                }
            }

            Dispatcher.Invoke(() =>
            {
                // SyncFromScroll can move the tree selection; without the flag that selection
                // would start a navigation and pull the page back while the user scrolls.
                _suppressTreeSelectionHandler = true;
                try
                {
                    // The tree is scrolled only when SyncFromScroll returns true.
                    if (_vm.SyncFromScroll(anchor, titles))
                        ScrollSelectedOutlineIntoView();
                }
                finally
                {
                    _suppressTreeSelectionHandler = false;
                }
            });
        }
        catch (Exception ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.WebMessageReceived", "breadcrumb_parse_failed", new { ex.Message });
        }
    }

    /// <summary>
    /// Brings the selected node's tree item into view. If its container does not exist yet, it
    /// tries once more at Loaded priority, after layout, and gives up if the selection has changed
    /// by then.
    /// </summary>
    private void ScrollSelectedOutlineIntoView()
    {
        var selected = _vm.SelectedOutlineNode;
        if (selected == null)
            return;

        OutlineTree.UpdateLayout();
        var item = FindTreeViewItem(OutlineTree, selected);
        if (item != null)
        {
            item.BringIntoView();
            return;
        }

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!ReferenceEquals(_vm.SelectedOutlineNode, selected))
                return;

            OutlineTree.UpdateLayout();
            var deferred = FindTreeViewItem(OutlineTree, selected);
            deferred?.BringIntoView();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Depth-first search over generated containers only; children of a parent that has no
    /// container yet are skipped, so items under collapsed or virtualized branches may not be
    /// found.
    /// </summary>
    private static TreeViewItem? FindTreeViewItem(ItemsControl parent, object item)
    {
        if (parent.ItemContainerGenerator.ContainerFromItem(item) is TreeViewItem direct)
            return direct;

        foreach (var child in parent.Items)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(child) is not TreeViewItem childContainer)
                continue;
            var found = FindTreeViewItem(childContainer, item);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Unlike the bootstrap style script, this one replaces the text of an existing theme style, so
    /// the current _themeCss always wins after a load.
    /// </summary>
    private async Task EnsureThemeAppliedAsync()
    {
        if (HelpWebView.CoreWebView2 is null || string.IsNullOrWhiteSpace(_themeCss))
            return;

        var themeJson = JsonSerializer.Serialize(_themeCss);
        var script =
            @"(function () {
  var existing = document.querySelector('style[data-valravan-help-theme]');
  if (existing) { existing.textContent = " + themeJson + @"; return; }
  var s = document.createElement('style');
  s.setAttribute('data-valravan-help-theme', '1');
  s.textContent = " + themeJson + @";
  (document.head || document.documentElement).appendChild(s);
})();";

        try
        {
            await HelpWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.EnsureThemeApplied", "theme_inject_failed", new { ex.Message });
        }
    }

    /// <summary>
    /// Gives outline ids to headings that have none by matching level and normalized text. For
    /// example, {id:"install", title:"Install  Guide", level:2} gives id "install" to the first
    /// id-less &lt;h2&gt; whose text reads "install guide". Outline ids already in the document are
    /// skipped, and headings that already have an id are never renamed.
    /// </summary>
    private async Task EnsureHeadingIdsAsync()
    {
        if (HelpWebView.CoreWebView2 is null)
            return;

        var mapJson = JsonSerializer.Serialize(
            _vm.GetOutlineIdMap().Select(x => new { id = x.Id, title = x.Title, level = x.Level }).ToList());
        var script =
            @"(function () {
  var map = " + mapJson + @";
  function norm(s) {
    return (s || '').replace(/\s+/g, ' ').trim().toLowerCase();
  }
  var headings = Array.prototype.slice.call(document.querySelectorAll('h1,h2,h3'));
  var used = {};
  headings.forEach(function (el) { if (el.id) used[el.id] = true; });
  map.forEach(function (item) {
    if (document.getElementById(item.id)) { used[item.id] = true; return; }
    var want = norm(item.title);
    var tag = 'h' + item.level;
    for (var i = 0; i < headings.length; i++) {
      var el = headings[i];
      if (el.tagName.toLowerCase() !== tag) continue;
      if (el.id && used[el.id] && el.id !== item.id) continue;
      if (norm(el.textContent) !== want) continue;
      if (!el.id || el.id === item.id) {
        el.id = item.id;
        used[item.id] = true;
        break;
      }
    }
  });
})();";

        try
        {
            await HelpWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.EnsureHeadingIds", "id_ensure_failed", new { ex.Message });
        }
    }

    /// <summary>
    /// Only sets a window flag; the scroll listener itself is installed after load by
    /// EnsureScrollSpyInstalledAsync, which checks its own flag.
    /// </summary>
    private static string BuildScrollSpyBootstrapScript() =>
        @"(function () {
  if (window.__valravanHelpScrollSpy) return;
  window.__valravanHelpScrollSpy = true;
})();";

    /// <summary>
    /// Inside the page, WPF's preview events do not see Ctrl+wheel or Ctrl+key, so this script
    /// blocks the browser's default zoom and posts a "zoom" message that
    /// CoreWebView2_WebMessageReceived passes to the view model. Capture mode runs it ahead of page
    /// handlers, and passive:false is needed for preventDefault on wheel events.
    /// </summary>
    private static string BuildZoomShortcutBootstrapScript() =>
        @"(function () {
  if (window.__valravanHelpZoomHooks) return;
  window.__valravanHelpZoomHooks = true;
  function post(dir) {
    try {
      if (!window.chrome || !window.chrome.webview) return;
      window.chrome.webview.postMessage(JSON.stringify({ type: 'zoom', dir: dir }));
    } catch (e) {}
  }
  document.addEventListener('wheel', function (e) {
    if (!e.ctrlKey) return;
    e.preventDefault();
    post(e.deltaY < 0 ? 'in' : 'out');
  }, { passive: false, capture: true });
  document.addEventListener('keydown', function (e) {
    if (!e.ctrlKey || e.altKey || e.metaKey) return;
    var k = e.key;
    if (k === '+' || k === '=' || k === 'Add') {
      e.preventDefault();
      post('in');
    } else if (k === '-' || k === '_' || k === 'Subtract') {
      e.preventDefault();
      post('out');
    } else if (k === '0') {
      e.preventDefault();
      post('reset');
    }
  }, true);
})();";

    /// <summary>
    /// Each footnote reference gets a tooltip with the footnote text minus its back-links, and
    /// clicks on it no longer jump. data-valravan-fn keeps a second bind call, made after load,
    /// from adding handlers twice.
    /// </summary>
    private static string BuildFootnoteBootstrapScript() =>
        @"(function () {
  function footnoteText(id) {
    var el = document.getElementById(id);
    if (!el) return '';
    var clone = el.cloneNode(true);
    var backs = clone.querySelectorAll('a.footnote-back');
    for (var i = 0; i < backs.length; i++) backs[i].remove();
    return (clone.textContent || '').replace(/\s+/g, ' ').trim();
  }
  function bind() {
    var refs = document.querySelectorAll('a.footnote-ref');
    for (var i = 0; i < refs.length; i++) {
      var a = refs[i];
      if (a.getAttribute('data-valravan-fn') === '1') continue;
      a.setAttribute('data-valravan-fn', '1');
      var href = a.getAttribute('href') || '';
      var id = href.replace(/^#/, '');
      var text = footnoteText(id);
      if (text) a.setAttribute('title', text);
      a.addEventListener('click', function (e) {
        e.preventDefault();
        e.stopPropagation();
      });
    }
  }
  window.__valravanHelpBindFootnotes = bind;
  if (document.readyState === 'loading')
    document.addEventListener('DOMContentLoaded', bind);
  else bind();
})();";

    /// <summary>
    /// Calls the bind function set up by the footnote bootstrap, if it exists; references already
    /// marked are skipped, so only ones added since the first bind are handled.
    /// </summary>
    private async Task EnsureFootnotesInstalledAsync()
    {
        if (HelpWebView.CoreWebView2 is null)
            return;

        try
        {
            await HelpWebView.CoreWebView2.ExecuteScriptAsync(
                "(function () { if (typeof window.__valravanHelpBindFootnotes === 'function') window.__valravanHelpBindFootnotes(); })();");
        }
        catch (Exception ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.EnsureFootnotes", "footnote_bind_failed", new { ex.Message });
        }
    }

    /// <summary>
    /// Installs the scroll spy once per document; a new navigation gives a new window object, so
    /// the flag starts unset again.
    /// </summary>
    private async Task EnsureScrollSpyInstalledAsync()
    {
        if (HelpWebView.CoreWebView2 is null)
            return;

        // The active heading is the last id-bearing h1–h3 whose top is at or above 24px from the
        // viewport top, or the first heading if none is. Its path is built by walking back to each
        // earlier heading of lower level. With h1 A, h2 B, h3 C, h3 D and D active, the path is
        // [A, B, D]. A message is posted only when the "anchor|path" key changes.
        // __valravanHelpPinAndTick holds a given id as active for 600 ms after a programmatic
        // scroll.
        const string script = @"(function () {
  if (window.__valravanHelpScrollSpyInstalled) return;
  window.__valravanHelpScrollSpyInstalled = true;
  var lastKey = '';
  function headingLevel(el) {
    var n = parseInt((el.tagName || '').substring(1), 10);
    return isNaN(n) ? 99 : n;
  }
  function collect() {
    return Array.prototype.slice.call(document.querySelectorAll('h1,h2,h3'))
      .filter(function (el) { return !!el.id; });
  }
  function activeHeading(headings) {
    if (!headings.length) return null;
    var y = 24;
    var current = headings[0];
    for (var i = 0; i < headings.length; i++) {
      var rect = headings[i].getBoundingClientRect();
      if (rect.top <= y) current = headings[i];
      else break;
    }
    return current;
  }
  function breadcrumbFor(el, headings) {
    if (!el) return { anchor: null, path: [] };
    var level = headingLevel(el);
    var pathEls = [el];
    for (var i = headings.indexOf(el) - 1; i >= 0; i--) {
      var h = headings[i];
      var hl = headingLevel(h);
      if (hl < level) {
        pathEls.unshift(h);
        level = hl;
        if (level <= 1) break;
      }
    }
    return {
      anchor: el.id || null,
      path: pathEls.map(function (x) {
        return (x.textContent || '').replace(/\s+/g, ' ').trim();
      })
    };
  }
  function tick() {
    try {
      if (!window.chrome || !window.chrome.webview) return;
      var headings = collect();
      if (window.__valravanHelpPinUntil && Date.now() > window.__valravanHelpPinUntil)
        window.__valravanHelpPinnedId = null;
      var pinned = window.__valravanHelpPinnedId
        ? document.getElementById(window.__valravanHelpPinnedId)
        : null;
      var active = pinned || activeHeading(headings);
      var payload = breadcrumbFor(active, headings);
      var key = (payload.anchor || '') + '|' + (payload.path || []).join('>');
      if (key === lastKey) return;
      lastKey = key;
      window.chrome.webview.postMessage(JSON.stringify({
        type: 'breadcrumb',
        anchor: payload.anchor,
        path: payload.path
      }));
    } catch (e) {}
  }
  window.__valravanHelpPinAndTick = function (id) {
    window.__valravanHelpPinnedId = id || null;
    window.__valravanHelpPinUntil = Date.now() + 600;
    tick();
  };
  window.addEventListener('scroll', tick, { passive: true });
  document.addEventListener('scroll', tick, { passive: true, capture: true });
  setTimeout(tick, 0);
})();";

        try
        {
            await HelpWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.EnsureScrollSpy", "scroll_spy_failed", new { ex.Message });
        }
    }

    /// <summary>
    /// Handled is always set, so no popup window ever opens. An allowed URI loads in this web view,
    /// a refused one is logged, and one that cannot be parsed is dropped silently.
    /// </summary>
    private void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        var assetsRoot = Tag as string ?? _vm.Catalog.AssetsRoot;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            return;
        if (!HelpNavigationPolicy.IsAllowed(uri, assetsRoot))
        {
            DebugAgentLog.Write("H7", "HelpWindow.NewWindowRequested", "blocked_external_new_window", new { e.Uri });
            return;
        }

        HelpWebView.CoreWebView2?.Navigate(e.Uri);
    }

    /// <summary>
    /// async void handler for view model navigation requests. Before the web view is ready only the
    /// node id is parked; afterwards the document is navigated and the tree is scrolled to the
    /// node.
    /// </summary>
    private async void OnOutlineNavigationRequested(object? sender, HelpOutlineNodeModel node)
    {
        Title = _vm.BreadcrumbText;
        if (!_webViewReady)
        {
            _pendingAnchor = node.Id;
            return;
        }

        await NavigateToOutlineAsync(node);
        ScrollSelectedOutlineIntoView();
    }

    private Task NavigateToOutlineAsync(HelpOutlineNodeModel node) =>
        NavigateToDocumentAsync(_vm.Catalog.HtmlPath, node.Id);

    /// <summary>
    /// Loads htmlPath, or only scrolls when that same file is already loaded. During a load that is
    /// still in progress, a second request navigates again. The URL has no fragment: scrolling
    /// waits for NavigationCompleted, after EnsureHeadingIdsAsync may have given the target heading
    /// its id.
    /// </summary>
    private async Task NavigateToDocumentAsync(string htmlPath, string? anchor)
    {
        if (!_webViewReady || HelpWebView.CoreWebView2 is null)
        {
            _pendingAnchor = anchor;
            return;
        }

        if (!File.Exists(htmlPath))
        {
            ShowLoadError($"Hjälpfilen saknas: {htmlPath}");
            return;
        }

        if (string.Equals(_lastNavigatedDocumentPath, htmlPath, StringComparison.OrdinalIgnoreCase) && _documentLoaded)
        {
            await ScrollToSearchOrAnchorAsync(anchor);
            return;
        }

        _pendingAnchor = anchor;
        _documentLoaded = false;
        _lastNavigatedDocumentPath = htmlPath;
        var uri = HelpNavigationPolicy.BuildHelpHostDocumentUri(Path.GetFileName(htmlPath), anchor: null);
        HelpWebView.CoreWebView2.Navigate(uri.AbsoluteUri);
    }

    /// <summary>
    /// Picks how to reach the anchor. With search text, a section anchor and no describe jump, it
    /// scrolls to the first hit in that section. A describe jump with no search text first removes
    /// old marks. Every other case scrolls to the anchor's heading. A describe jump with search
    /// text leaves the marks and goes straight to the anchor.
    /// </summary>
    private async Task ScrollToSearchOrAnchorAsync(string? anchor)
    {
        var describeJump = _pendingDescribeJump;
        _pendingDescribeJump = false;

        var query = _vm.SearchText?.Trim() ?? "";
        if (!describeJump && query.Length > 0 && !string.IsNullOrWhiteSpace(anchor))
        {
            await ApplySearchHighlightAsync(scrollToSectionId: anchor);
            ScrollSelectedOutlineIntoView();
            return;
        }

        if (describeJump && query.Length == 0)
            await ApplySearchHighlightAsync(scrollToSectionId: null);

        await ScrollToAnchorAsync(anchor);
        ScrollSelectedOutlineIntoView();
    }

    /// <summary>
    /// Removes old marks, then wraps each case-insensitive match in non-blank text outside script,
    /// style and noscript in a mark element. Matches never cross text nodes and never overlap:
    /// "aaa" searched for "aa" gives one hit. A section runs from its heading to the next heading
    /// of the same or higher rank, so an h2 section ends at the next h2 or h1 and takes in its h3s.
    /// With a section id, the first hit inside it is centered; with no hit, the heading scrolls to
    /// the top.
    /// </summary>
    private async Task ApplySearchHighlightAsync(string? scrollToSectionId = null)
    {
        if (!_webViewReady || !_documentLoaded || HelpWebView.CoreWebView2 is null)
            return;

        // Empty search text still runs the script, which then only clears earlier marks.
        var queryJson = JsonSerializer.Serialize(_vm.SearchText?.Trim() ?? "");
        var sectionJson = JsonSerializer.Serialize(scrollToSectionId ?? "");
        var script =
            @"(function () {
  var query = " + queryJson + @";
  var sectionId = " + sectionJson + @";
  function ensureStyle() {
    if (document.querySelector('style[data-valravan-help-search]')) return;
    var s = document.createElement('style');
    s.setAttribute('data-valravan-help-search', '1');
    s.textContent = 'mark.valravan-help-hit{background:#FFE082;color:inherit;padding:0 .05em;border-radius:2px}';
    (document.head || document.documentElement).appendChild(s);
  }
  function unwrapMarks(root) {
    var marks = root.querySelectorAll('mark.valravan-help-hit');
    for (var i = marks.length - 1; i >= 0; i--) {
      var m = marks[i];
      var parent = m.parentNode;
      if (!parent) continue;
      while (m.firstChild) parent.insertBefore(m.firstChild, m);
      parent.removeChild(m);
      parent.normalize();
    }
  }
  function headingLevel(el) {
    var n = parseInt((el.tagName || '').substring(1), 10);
    return isNaN(n) ? 99 : n;
  }
  function sectionRange(sectionId) {
    var start = document.getElementById(sectionId);
    if (!start) return null;
    var level = headingLevel(start);
    var end = null;
    var all = Array.prototype.slice.call(document.querySelectorAll('h1,h2,h3'));
    var idx = all.indexOf(start);
    for (var i = idx + 1; i < all.length; i++) {
      if (headingLevel(all[i]) <= level) { end = all[i]; break; }
    }
    return { start: start, end: end };
  }
  function nodeInSection(node, range) {
    if (!range) return false;
    var el = node.nodeType === 3 ? node.parentElement : node;
    if (!el) return false;
    if (el === range.start || (range.start.contains && range.start.contains(el))) return true;
    var afterStart = !!(range.start.compareDocumentPosition(el) & Node.DOCUMENT_POSITION_FOLLOWING);
    if (!afterStart) return false;
    if (!range.end) return true;
    if (el === range.end || (range.end.contains && range.end.contains(el))) return false;
    return !(range.end.compareDocumentPosition(el) & Node.DOCUMENT_POSITION_FOLLOWING);
  }
  ensureStyle();
  unwrapMarks(document.body || document.documentElement);
  if (!query) return;
  var root = document.body || document.documentElement;
  var walker = document.createTreeWalker(root, NodeFilter.SHOW_TEXT, {
    acceptNode: function (n) {
      if (!n.nodeValue || !n.nodeValue.trim()) return NodeFilter.FILTER_REJECT;
      var p = n.parentElement;
      if (!p) return NodeFilter.FILTER_REJECT;
      var tag = (p.tagName || '').toLowerCase();
      if (tag === 'script' || tag === 'style' || tag === 'noscript') return NodeFilter.FILTER_REJECT;
      return NodeFilter.FILTER_ACCEPT;
    }
  });
  var q = query.toLowerCase();
  var nodes = [];
  while (walker.nextNode()) nodes.push(walker.currentNode);
  var firstInSection = null;
  var range = sectionId ? sectionRange(sectionId) : null;
  for (var ni = 0; ni < nodes.length; ni++) {
    var textNode = nodes[ni];
    var text = textNode.nodeValue;
    var lower = text.toLowerCase();
    var idx = lower.indexOf(q);
    if (idx < 0) continue;
    var frag = document.createDocumentFragment();
    var cursor = 0;
    while (idx >= 0) {
      if (idx > cursor) frag.appendChild(document.createTextNode(text.slice(cursor, idx)));
      var mark = document.createElement('mark');
      mark.className = 'valravan-help-hit';
      mark.textContent = text.slice(idx, idx + query.length);
      frag.appendChild(mark);
      if (sectionId && !firstInSection && nodeInSection(textNode, range)) firstInSection = mark;
      cursor = idx + query.length;
      idx = lower.indexOf(q, cursor);
    }
    if (cursor < text.length) frag.appendChild(document.createTextNode(text.slice(cursor)));
    textNode.parentNode.replaceChild(frag, textNode);
  }
  if (!sectionId) return;
  if (firstInSection) {
    firstInSection.scrollIntoView({ behavior: 'instant', block: 'center' });
  } else {
    var el = document.getElementById(sectionId);
    if (el) el.scrollIntoView({ behavior: 'instant', block: 'start' });
  }
})();";

        try
        {
            await HelpWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.ApplySearchHighlight", "highlight_failed", new { ex.Message });
        }
    }

    /// <summary>
    /// Scrolls the heading with this id to the top, sets location.hash, and pins the scroll spy to
    /// it so the breadcrumb reports this heading. A missing id or a blank anchor does nothing.
    /// </summary>
    private async Task ScrollToAnchorAsync(string? anchor)
    {
        if (string.IsNullOrWhiteSpace(anchor) || HelpWebView.CoreWebView2 is null)
            return;

        var anchorJson = JsonSerializer.Serialize(anchor);
        var script =
            @"(function () {
  var id = " + anchorJson + @";
  var el = document.getElementById(id);
  if (el) {
    el.scrollIntoView({ behavior: 'instant', block: 'start' });
    try { location.hash = id; } catch (e) {}
    if (typeof window.__valravanHelpPinAndTick === 'function') window.__valravanHelpPinAndTick(id);
  }
})();";

        try
        {
            await HelpWebView.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            DebugAgentLog.Write("H7", "HelpWindow.ScrollToAnchor", "scroll_failed", new { anchor, ex.Message });
        }
    }

    /// <summary>
    /// Hides the web view behind the message; the next successful NavigationCompleted shows the web
    /// view again.
    /// </summary>
    private void ShowLoadError(string message)
    {
        LoadErrorText.Text = message;
        LoadErrorText.Visibility = Visibility.Visible;
        HelpWebView.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Passes a user's tree selection to the view model. It is ignored while code is moving the
    /// selection, and also when the node is already selected, so echoes from the view model's own
    /// selection are not written back.
    /// </summary>
    private void OutlineTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_suppressTreeSelectionHandler)
            return;
        if (e.NewValue is HelpOutlineNodeModel node)
        {
            if (ReferenceEquals(_vm.SelectedOutlineNode, node))
                return;
            _vm.SelectedOutlineNode = node;
        }
    }

    /// <summary>Ctrl+vänsterklick växlar alla trädnoder (alla rotgrenar expanderas/kollapsas).</summary>
    private void OutlineTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!IsControlKeyDown())
            return;

        var item = FindAncestorTreeViewItem(e.OriginalSource as DependencyObject);
        if (item == null)
            return;

        if (item.DataContext is not HelpOutlineNodeModel clicked)
            return;
        // A leaf is ignored and the event left unhandled, so Ctrl+click on it still selects it.
        // For a branch, its current state sets the direction: clicking a collapsed branch expands
        // every root recursively.
        if (clicked.Children.Count == 0)
            return;

        e.Handled = true;
        var expand = !clicked.IsExpanded;
        foreach (var root in _vm.OutlineRoots)
            root.SetIsExpandedRecursive(expand);
    }

    private static bool IsControlKeyDown() =>
        Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

    /// <summary>
    /// Walks up the visual tree from the clicked element to the nearest TreeViewItem, or returns
    /// null at the root.
    /// </summary>
    private static TreeViewItem? FindAncestorTreeViewItem(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is TreeViewItem item)
                return item;
            source = VisualTreeHelper.GetParent(source);
        }

        return null;
    }

    private void NavCollapseButton_Click(object sender, RoutedEventArgs e) =>
        _vm.ToggleNavCollapsed();

    /// <summary>
    /// Shows the navigation column either as a 28px strip with the splitter hidden, or at its saved
    /// width with an 8px splitter; the reader column always takes the rest and is at least 120px
    /// wide. The guard returns at once if this is called again while it is still running.
    /// </summary>
    private void ApplyNavLayout()
    {
        if (_applyingNavLayout)
            return;

        _applyingNavLayout = true;
        try
        {
            if (_vm.NavCollapsed)
            {
                // Only widths above 40 are saved, so the 28px strip never becomes the width to
                // restore.
                if (NavColumn.Width.Value > 40)
                    _navWidthBeforeCollapse = NavColumn.Width;

                NavColumn.Width = new GridLength(28);
                NavColumn.MinWidth = 28;
                SplitterColumn.Width = new GridLength(0);
                NavSplitter.Visibility = Visibility.Collapsed;
                ReaderColumn.Width = new GridLength(1, GridUnitType.Star);
                ReaderColumn.MinWidth = 120;
            }
            else
            {
                var restore = _navWidthBeforeCollapse.Value > 40
                    ? _navWidthBeforeCollapse
                    : new GridLength(240);
                NavColumn.Width = restore;
                NavColumn.MinWidth = 160;
                SplitterColumn.Width = new GridLength(8);
                NavSplitter.Visibility = Visibility.Visible;
                ReaderColumn.Width = new GridLength(1, GridUnitType.Star);
                ReaderColumn.MinWidth = 120;
            }
        }
        finally
        {
            _applyingNavLayout = false;
        }
    }

    /// <summary>WPF title-bar chrome: double-click toggles maximize (or restores while collapsed).</summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        if (e.ClickCount == 2)
        {
            if (_isCollapsed)
                ExpandFromCollapsed();
            else
                ToggleWindowMaximize();
            e.Handled = true;
            return;
        }

        // Dragging from a maximized window restores it first and keeps the cursor at the same
        // relative spot. E.g. a click at x=960 on a 1920-wide window gives ratio 0.5; at a
        // restored width of 800, Left becomes cursorX − 400. Top is set 12px above the cursor so
        // the cursor lands inside the title bar.
        if (_isCustomMaximized && !_isCollapsed)
        {
            var cursorOnScreen = PointToScreen(e.GetPosition(this));
            var grabRatio = ActualWidth > 0 ? e.GetPosition(this).X / ActualWidth : 0.5;
            RestoreFromCustomMaximize();
            Left = cursorOnScreen.X - Width * grabRatio;
            Top = cursorOnScreen.Y - 12;
            ClampToWorkArea();
        }

        // Runs on every single left click in the title bar, which holds the left button down, so
        // the window follows the mouse.
        DragMove();
    }

    /// <summary>
    /// Copies the PDF that ships with the install to a path the user picks; the file name comes
    /// from the distribution version string. If the PDF is missing or the copy fails, an error
    /// dialog is shown.
    /// </summary>
    private void SavePdfButton_Click(object sender, RoutedEventArgs e)
    {
        var dialogs = new WpfDialogService();
        var pdfPath = _vm.Catalog.PdfPath;
        if (string.IsNullOrWhiteSpace(pdfPath) || !File.Exists(pdfPath))
        {
            dialogs.ShowError(
                "Lathunden som PDF saknas i installationen. Kör scripts\\update_help.ps1 för att generera den.",
                "Spara lathund");
            return;
        }

        var fileName = HelpPdfExport.DefaultSaveFileName(DistributionIdentityService.Instance.VersionString);
        var target = dialogs.ShowSaveDialog("PDF (*.pdf)|*.pdf", "Spara lathund som PDF", fileName);
        if (string.IsNullOrWhiteSpace(target))
            return;

        try
        {
            File.Copy(pdfPath, target, overwrite: true);
        }
        catch (Exception ex)
        {
            dialogs.ShowError("Kunde inte spara PDF: " + ex.Message, "Spara lathund");
        }
    }

    /// <summary>
    /// Minimize does not hand the window to the taskbar; it toggles between the floating bar and
    /// the full window.
    /// </summary>
    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isCollapsed)
        {
            ExpandFromCollapsed();
            return;
        }

        CollapseToFloatingBar();
    }

    private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isCollapsed)
        {
            ExpandFromCollapsed();
            return;
        }

        ToggleWindowMaximize();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// A minimize from the system (taskbar or keyboard) is set back to Normal and turned into the
    /// floating bar, so the window never stays minimized.
    /// </summary>
    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
            if (!_isCollapsed)
                CollapseToFloatingBar();
        }
    }

    /// <summary>
    /// Shrinks the window to the topmost title bar: it saves bounds and resize mode, hides the
    /// content and removes resizing. A maximized window first gives up its maximize and saves its
    /// pre-maximize bounds, so expanding returns to a normal window.
    /// </summary>
    private void CollapseToFloatingBar()
    {
        if (_isCollapsed)
            return;

        if (_isCustomMaximized)
        {
            _preCollapseBounds = _restoreBounds;
            _isCustomMaximized = false;
            UpdateMaximizeRestoreChrome();
        }
        else
        {
            _preCollapseBounds = new Rect(Left, Top, Width, Height);
        }

        _preCollapseResizeMode = ResizeMode;
        _isCollapsed = true;
        ContentRoot.Visibility = Visibility.Collapsed;
        ContentRow.Height = new GridLength(0);
        ResizeMode = ResizeMode.NoResize;
        MinHeight = CollapsedHeight;
        Height = CollapsedHeight;
        Topmost = true;

        MinimizeButton.ToolTip = "Återställ";
        if (MinimizeButton.Content is TextBlock minGlyph)
            minGlyph.Text = GlyphRestore;
        UpdateMaximizeRestoreChrome();
    }

    /// <summary>
    /// Puts back the content, resize mode and saved bounds. MinHeight is set to 360 first, so the
    /// restored height is at least 360; the result is then clamped to the work area.
    /// </summary>
    private void ExpandFromCollapsed()
    {
        if (!_isCollapsed)
            return;

        _isCollapsed = false;
        Topmost = false;
        ContentRoot.Visibility = Visibility.Visible;
        ContentRow.Height = new GridLength(1, GridUnitType.Star);
        ResizeMode = _preCollapseResizeMode;
        MinHeight = 360;
        Left = _preCollapseBounds.Left;
        Top = _preCollapseBounds.Top;
        Width = Math.Max(_preCollapseBounds.Width, MinWidth);
        Height = Math.Max(_preCollapseBounds.Height, MinHeight);
        ClampToWorkArea();

        MinimizeButton.ToolTip = "Minimera";
        if (MinimizeButton.Content is TextBlock minGlyph)
            minGlyph.Text = GlyphMinimize;
        UpdateMaximizeRestoreChrome();
    }

    private void ToggleWindowMaximize()
    {
        if (_isCustomMaximized)
            RestoreFromCustomMaximize();
        else
            MaximizeToWorkArea();
    }

    /// <summary>
    /// Saves the current bounds and fills SystemParameters.WorkArea, which is the primary monitor's
    /// work area, minus the taskbar.
    /// </summary>
    private void MaximizeToWorkArea()
    {
        _restoreBounds = new Rect(Left, Top, Width, Height);
        var area = SystemParameters.WorkArea;
        Left = area.Left;
        Top = area.Top;
        Width = area.Width;
        Height = area.Height;
        _isCustomMaximized = true;
        UpdateMaximizeRestoreChrome();
    }

    /// <summary>
    /// Goes back to the saved bounds, but never smaller than MinWidth and MinHeight.
    /// </summary>
    private void RestoreFromCustomMaximize()
    {
        Left = _restoreBounds.Left;
        Top = _restoreBounds.Top;
        Width = Math.Max(_restoreBounds.Width, MinWidth);
        Height = Math.Max(_restoreBounds.Height, MinHeight);
        _isCustomMaximized = false;
        UpdateMaximizeRestoreChrome();
    }

    /// <summary>
    /// Sets the maximize button's glyph and tooltip from _isCustomMaximized; it is called after
    /// each change to that flag.
    /// </summary>
    private void UpdateMaximizeRestoreChrome()
    {
        if (_isCustomMaximized)
        {
            MaximizeRestoreButton.ToolTip = "Återställ";
            MaximizeRestoreGlyph.Text = GlyphRestore;
        }
        else
        {
            MaximizeRestoreButton.ToolTip = "Maximera";
            MaximizeRestoreGlyph.Text = GlyphMaximize;
        }
    }

    /// <summary>
    /// Size is limited first, then position, so the shifts below always fit. E.g. with a work area
    /// from 0 to 1920, Left 1500 and Width 800, Left becomes 1120.
    /// </summary>
    private void ClampToWorkArea()
    {
        var area = SystemParameters.WorkArea;
        if (Width > area.Width)
            Width = area.Width;
        if (Height > area.Height)
            Height = area.Height;
        if (Left < area.Left)
            Left = area.Left;
        if (Top < area.Top)
            Top = area.Top;
        if (Left + Width > area.Right)
            Left = area.Right - Width;
        if (Top + Height > area.Bottom)
            Top = area.Bottom - Height;
    }

}
