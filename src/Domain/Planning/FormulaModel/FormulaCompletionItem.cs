namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>One autocomplete suggestion shown in the formula editor.</summary>
public class FormulaCompletionItem
{
    /// <summary>Label shown in the drop-down list.</summary>
    public string DisplayText { get; }

    /// <summary>Primary text inserted when the user confirms the suggestion.
    /// For cross-sheet entries this includes the trailing dot, e.g. "[Typ36].".</summary>
    public string InsertText { get; }

    public CompletionKind Kind { get; }

    /// <summary>Human-readable description shown as a tooltip. May be null.</summary>
    public string Description { get; }

    /// <summary>Alternative text (Swedish or English function name) shown in a second column.</summary>
    public string SecondaryText { get; }

    /// <summary>
    /// Values are stored exactly as passed, with no checks. Description and secondaryText stay null
    /// when omitted, so consumers of this item must handle a null tooltip and a null second column.
    /// </summary>
    public FormulaCompletionItem(string displayText, string insertText, CompletionKind kind,
        string description = null, string secondaryText = null)
    {
        DisplayText = displayText;
        InsertText = insertText;
        Kind = kind;
        Description = description;
        SecondaryText = secondaryText;
    }
}
