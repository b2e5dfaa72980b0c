/*
 * Shows formula completion suggestions in a popup placed at a text box. After AttachTo hooks the
 * box, each user edit asks the provider for completions at the caret using the current sheet
 * context, and ShowResult opens or closes the list and reports the state through OnStateChanged.
 * While the list is open, arrow keys, Tab, Enter, Escape and mouse clicks act on it, and applying
 * an item splices its insert text over the replacement range saved from the last result. No
 * suggestions appear until SetProvider has been called.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Views;

public partial class FormulaAutoCompletePopup : Popup
{
    /// <summary>
    /// The one text box currently hooked; AttachTo replaces it and Detach clears it.
    /// </summary>
    private TextBox? _attachedTextBox;
    private FormulaCompletionProvider? _provider;
    /// <summary>
    /// The result last shown; its replacement range is what ApplyCompletion overwrites.
    /// </summary>
    private FormulaCompletionProvider.CompletionResult? _lastResult;
    /// <summary>
    /// True only while ApplyCompletion assigns Text, so the resulting TextChanged raises neither
    /// OnTextUpdated nor a new lookup.
    /// </summary>
    private bool _suppressTextChanged;

    /// <summary>
    /// Receives whether the popup is open and, only when it is open with a function item selected,
    /// that function's name.
    /// </summary>
    public Action<bool, string?>? OnStateChanged { get; set; }
    /// <summary>
    /// Receives the text after each user edit and after each applied completion.
    /// </summary>
    public Action<string>? OnTextUpdated { get; set; }
    public Func<(string? SheetTypeId, string? SheetId)>? SheetContextProvider { get; set; }

    public FormulaAutoCompletePopup()
    {
        InitializeComponent();
        CompletionList.PreviewMouseLeftButtonUp += OnListItemClicked;
        CompletionList.SelectionChanged += OnSelectionChanged;
    }

    public void SetProvider(FormulaCompletionProvider provider)
    {
        _provider = provider;
    }

    public void AttachTo(TextBox textBox)
    {
        // Unhooks the previous box first so it stops driving this popup.
        if (_attachedTextBox is not null)
        {
            Detach();
        }

        _attachedTextBox = textBox;
        PlacementTarget = textBox;

        _attachedTextBox.TextChanged += OnTextChanged;
        _attachedTextBox.PreviewKeyDown += OnTextBoxPreviewKeyDown;
        _attachedTextBox.LostFocus += OnTextBoxLostFocus;
    }

    public void Detach()
    {
        if (_attachedTextBox is null)
        {
            return;
        }

        _attachedTextBox.TextChanged -= OnTextChanged;
        _attachedTextBox.PreviewKeyDown -= OnTextBoxPreviewKeyDown;
        _attachedTextBox.LostFocus -= OnTextBoxLostFocus;
        _attachedTextBox = null;
        IsOpen = false;
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_attachedTextBox is null)
        {
            return;
        }

        var text = _attachedTextBox.Text;

        // OnTextUpdated is raised even without a provider; only the lookup needs one.
        if (!_suppressTextChanged)
        {
            OnTextUpdated?.Invoke(text);
        }

        if (_suppressTextChanged || _provider is null)
        {
            return;
        }

        var caret = _attachedTextBox.CaretIndex;
        // Without a context provider, completions are requested with null sheet type and sheet ids.
        var ctx = SheetContextProvider?.Invoke() ?? (null, null);
        var result = _provider.GetCompletions(text, caret, ctx.SheetTypeId, ctx.SheetId);

        ShowResult(result);
    }

    /// <summary>
    /// Reruns the lookup for the current text and caret without waiting for an edit.
    /// </summary>
    public void RefreshCompletions()
    {
        if (_attachedTextBox is null || _provider is null)
        {
            return;
        }

        var ctx = SheetContextProvider?.Invoke() ?? (null, null);
        var result = _provider.GetCompletions(
            _attachedTextBox.Text,
            _attachedTextBox.CaretIndex,
            ctx.SheetTypeId,
            ctx.SheetId);
        ShowResult(result);
    }

    private void ShowResult(FormulaCompletionProvider.CompletionResult? result)
    {
        _lastResult = result;

        // Empty results close the popup and leave the old items bound, but key handling is gated
        // on IsOpen, so they can't be applied.
        if (result is null || result.Items.Count == 0)
        {
            IsOpen = false;
            OnStateChanged?.Invoke(false, null);
            return;
        }

        CompletionList.ItemsSource = result.Items
            .Select(i => new CompletionListItem(i))
            .ToList();

        if (CompletionList.Items.Count > 0)
        {
            // The first suggestion is preselected so Tab or Enter applies it at once.
            CompletionList.SelectedIndex = 0;
        }

        IsOpen = true;
        NotifySelectionState();
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        NotifySelectionState();
    }

    private void NotifySelectionState()
    {
        if (!IsOpen)
        {
            OnStateChanged?.Invoke(false, null);
            return;
        }

        string? functionName = null;
        if (CompletionList.SelectedItem is CompletionListItem { Source.Kind: CompletionKind.Function } item)
        {
            // insertText for functions ends with "(" — extract function name
            functionName = item.Source.InsertText.TrimEnd('(');
        }

        OnStateChanged?.Invoke(true, functionName);
    }

    private void OnTextBoxPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsOpen || CompletionList.Items.Count == 0)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                // Down stops at the last item and Up at the first, with no wrap-around; both are
                // marked handled so the text box caret doesn't move.
                if (CompletionList.SelectedIndex < CompletionList.Items.Count - 1)
                {
                    CompletionList.SelectedIndex++;
                }
                CompletionList.ScrollIntoView(CompletionList.SelectedItem);
                e.Handled = true;
                break;

            case Key.Up:
                if (CompletionList.SelectedIndex > 0)
                {
                    CompletionList.SelectedIndex--;
                }
                CompletionList.ScrollIntoView(CompletionList.SelectedItem);
                e.Handled = true;
                break;

            // Tab and Enter are consumed only when an item is selected; otherwise they reach the
            // text box.
            case Key.Tab:
            case Key.Enter:
                if (CompletionList.SelectedItem is CompletionListItem selected)
                {
                    ApplyCompletion(selected.Source);
                    e.Handled = true;
                }

                break;

            case Key.Escape:
                Dismiss();
                e.Handled = true;
                break;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Dismiss();
        e.Handled = true;
    }

    /// <summary>
    /// Closes the list and puts focus back in the text box on the dispatcher at Input priority,
    /// after the current event has finished.
    /// </summary>
    private void Dismiss()
    {
        IsOpen = false;
        OnStateChanged?.Invoke(false, null);
        if (_attachedTextBox is null)
        {
            return;
        }

        var tb = _attachedTextBox;
        tb.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            tb.Focus();
            Keyboard.Focus(tb);
        });
    }

    private void ApplyCompletion(FormulaCompletionItem item)
    {
        if (_attachedTextBox is null || _lastResult is null)
        {
            return;
        }

        var tb = _attachedTextBox;
        _suppressTextChanged = true;

        try
        {
            var text = tb.Text;
            // Start and length were computed against the text when the result was produced.
            var start = _lastResult.ReplacementStart;
            var length = _lastResult.ReplacementLength;

            // Shortens the range if the text has shrunk since then, e.g. length 10, start 8,
            // length 4 becomes length 2 and replaces the last two characters.
            if (start + length > text.Length)
            {
                length = text.Length - start;
            }

            // E.g. text "=SU", start 1, length 2 and insert text "SUM(" give "=SUM(" with the
            // caret at 5.
            tb.Text = text[..start] + item.InsertText + text[(start + length)..];
            tb.CaretIndex = start + item.InsertText.Length;
        }
        finally
        {
            // Cleared in finally so later edits still trigger lookups even if the assignment
            // throws.
            _suppressTextChanged = false;
        }

        IsOpen = false;
        OnStateChanged?.Invoke(false, null);
        // Raised here because the suppressed TextChanged skipped it, so listeners see the final
        // text once.
        OnTextUpdated?.Invoke(tb.Text);

        tb.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            tb.Focus();
            Keyboard.Focus(tb);
        });
    }

    private void OnListItemClicked(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject hit)
        {
            return;
        }

        // Finds the list item under the click. If none is found, the current selection is applied
        // only while the pointer is over it, so a click on the scrollbar or empty list space
        // inserts nothing.
        if (ItemsControl.ContainerFromElement(CompletionList, hit) is ListBoxItem { Content: CompletionListItem clicked })
        {
            CompletionList.SelectedItem = clicked;
            ApplyCompletion(clicked.Source);
            e.Handled = true;
            return;
        }

        if (CompletionList.SelectedItem is CompletionListItem selected
            && CompletionList.ItemContainerGenerator.ContainerFromItem(selected) is ListBoxItem { IsMouseOver: true })
        {
            ApplyCompletion(selected.Source);
            e.Handled = true;
        }
    }

    private void OnTextBoxLostFocus(object sender, RoutedEventArgs e)
    {
        // Deferred so focus has moved to its new target before deciding whether to close.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, CloseIfFocusLeft);
    }

    private void CloseIfFocusLeft()
    {
        if (_attachedTextBox is null || !IsOpen)
        {
            return;
        }

        // Stays open while focus is back in the box or the mouse is over the popup, so a click on
        // the list isn't lost to the close.
        if (_attachedTextBox.IsKeyboardFocusWithin)
        {
            return;
        }

        if (IsMouseOverPopupContent())
        {
            return;
        }

        IsOpen = false;
        OnStateChanged?.Invoke(false, null);
    }

    private bool IsMouseOverPopupContent()
    {
        // Checks the child content and then the popup itself.
        if (Child is UIElement content && content.IsMouseOver)
        {
            return true;
        }

        return IsMouseOver;
    }

    /// <summary>
    /// Closes the list and reports it closed without refocusing the text box.
    /// </summary>
    public void OnEditEnding()
    {
        IsOpen = false;
        OnStateChanged?.Invoke(false, null);
    }
}
