/*
 * The attached Key property tags an element with a help key. While HelpDescribeMode has a click
 * map, every left press in a window is intercepted, except in HelpWindow. It walks from the
 * pressed element outward, collecting candidate strings, and the click map resolves them with a
 * fallback anchor. A resolved press is swallowed and reported through TargetResolved. The window
 * class handler is registered once and stays; deactivating only clears the map, so the handler
 * returns early.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Valravan.Welvoria.Services.Help;

namespace Valravan.Welvoria.UI.Views;

/// <summary>
/// Hjälpnyckel (ui_key) som ett element beskrivs med i läget "beskriv klick".
/// </summary>
public static class HelpDescribe
{
    /// <summary>
    /// Defaults to null, so GetKey returns null for untagged elements.
    /// </summary>
    public static readonly DependencyProperty KeyProperty = DependencyProperty.RegisterAttached(
        "Key", typeof(string), typeof(HelpDescribe), new PropertyMetadata(null));

    public static void SetKey(DependencyObject element, string? key) => element.SetValue(KeyProperty, key);

    public static string? GetKey(DependencyObject element) => (string?)element.GetValue(KeyProperty);
}

/// <summary>
/// Läget "beskriv klick": när det är aktivt fångas vänsterklick i programmets fönster (utom
/// hjälpfönstret). Klickets element slås upp i hjälpens click-map (hjälpnyckel, namn eller
/// text, inifrån och ut) och <see cref="TargetResolved"/> får det avsnitt som beskriver det.
/// </summary>
public static class HelpDescribeMode
{
    private static HelpClickMap? _clickMap;
    /// <summary>
    /// WPF offers no way to remove a class handler, so this flag keeps SetActive from registering
    /// it twice.
    /// </summary>
    private static bool _handlerRegistered;

    public static event EventHandler<HelpClickMapEntry>? TargetResolved;

    public static void SetActive(bool active, HelpClickMap clickMap)
    {
        // Passing false ignores the supplied map and has the same effect as Deactivate.
        _clickMap = active ? clickMap : null;
        if (active && !_handlerRegistered)
        {
            EventManager.RegisterClassHandler(
                typeof(Window),
                UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(OnPreviewMouseLeftButtonDown));
            _handlerRegistered = true;
        }
    }

    public static void Deactivate() => _clickMap = null;

    private static void OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Presses do nothing while inactive, inside the help window, or when the source is not a
        // DependencyObject.
        if (_clickMap == null || sender is HelpWindow || e.OriginalSource is not DependencyObject source)
            return;

        var entry = _clickMap.Resolve(CandidateKeys(source), HelpClickMapBuilder.FallbackAnchor);
        if (entry == null)
            return;

        // Handling the preview event keeps the press from reaching the control, so describing a
        // button does not also click it.
        e.Handled = true;
        TargetResolved?.Invoke(null, entry);
    }

    private static IEnumerable<string> CandidateKeys(DependencyObject source)
    {
        // Non-Visual elements, such as text runs, have no visual parent, so the walk uses their
        // logical parent instead.
        for (DependencyObject? d = source; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            // Per element, the order is: attached key, then at most one of string header, string
            // content or text, then element name. Inner elements come before outer ones.
            if (HelpDescribe.GetKey(d) is { Length: > 0 } key)
                yield return key;
            switch (d)
            {
                case HeaderedItemsControl { Header: string header }:
                    yield return header;
                    break;
                case ContentControl { Content: string content }:
                    yield return content;
                    break;
                case TextBlock { Text.Length: > 0 } text:
                    yield return text.Text;
                    break;
            }
            if (d is FrameworkElement { Name.Length: > 0 } named)
                yield return named.Name;
        }
    }
}
