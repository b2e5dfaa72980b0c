namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Produces context-aware autocomplete suggestions for the GUI formula editor.
///
/// This provider works on raw text and an insertion caret position,
/// with no WPF dependency.
///
/// Triggers:
///   '['           — row-name completion (current sheet-type rows + cross-sheet types).
///   "[Typ]."      — row completion for the second row in a cross-sheet reference.
///   function name — function, row and sheet-type completion when the user starts an
///                   identifier outside brackets.
/// </summary>
public class FormulaCompletionProvider
{
    /// <summary>
    /// The replacement span starts at ReplacementStart and always ends at the caret. Bracket
    /// contexts can return an empty Items list, while the function context returns null instead.
    /// </summary>
    public record CompletionResult(
        IReadOnlyList<FormulaCompletionItem> Items,
        int ReplacementStart,
        int ReplacementLength);

    /// <summary>
    /// Static, so every provider instance shares this one list. It is copied into new lists before
    /// filtering.
    /// </summary>
    private static readonly List<FormulaCompletionItem> FunctionItems = BuildFunctionItems();

    private readonly NameRegistry _names;

    public FormulaCompletionProvider(NameRegistry names)
    {
        _names = names;
    }

    /// <summary>
    /// Returns completions for the current caret position, or null when nothing
    /// useful applies (in which case the caller should close any open popup).
    /// </summary>
    /// <param name="text">The full formula text.</param>
    /// <param name="caretIndex">0-based insertion caret position within <paramref name="text"/>.</param>
    /// <param name="currentSheetTypeId">
    /// The sheet type being edited. Supplies the local row-name completions.
    /// May be null; row completion then falls back to all rows.
    /// </param>
    public CompletionResult GetCompletions(string text, int caretIndex,
        string currentSheetTypeId = null, string currentSheetId = null)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Completions only apply to formula text. EXCEL patterns and free text
        // carry brackets or method syntax that must not trigger suggestions.
        if (!text.TrimStart().StartsWith('=')) return null;

        // Clamping the caret to 0..text.Length keeps Substring from throwing when the caller
        // passes a stale position.
        if (caretIndex > text.Length) caretIndex = text.Length;
        if (caretIndex < 0) caretIndex = 0;

        // Only text left of the caret is examined, so characters after it never affect the
        // suggestions.
        string left = text.Substring(0, caretIndex);

        // The bracket context wins whenever it yields a result. The function context is reached
        // only when there is no '[' or when the last ']' is not directly followed by '.'.
        var bracket = TryBracketContext(left, caretIndex, currentSheetTypeId, currentSheetId);
        if (bracket != null) return bracket;

        var fn = TryFunctionContext(left, caretIndex, currentSheetTypeId, currentSheetId);
        if (fn != null) return fn;

        return null;
    }

    // ── Bracket context ────────────────────────────────────────────────────

    private CompletionResult TryBracketContext(string left, int caretIndex,
        string currentSheetTypeId, string currentSheetId)
    {
        // If the last ']' comes before the last '[' (or there is no ']'), the caret is inside an
        // open bracket.
        int triggerPos = left.LastIndexOf('[');
        if (triggerPos < 0) return null;

        int lastClose = left.LastIndexOf(']');

        // Inside an open bracket (used for both first and cross-sheet second row).
        if (lastClose <= triggerPos)
        {
            string typed = left[(triggerPos + 1)..];

            // Second row of a cross-sheet reference: [Typ].[rad]
            int dotBefore = left.LastIndexOf('.', triggerPos);
            // This searches backwards from the '[' for a '.', then a ']' and its '['. Example:
            // "=[Typ36].[Ra" with caret 12 gives type token "Typ36" (1..7), typed "Ra", and a span
            // of 9..12.
            if (dotBefore > 0 && dotBefore == triggerPos - 1)
            {
                int closeBefore = left.LastIndexOf(']', dotBefore);
                if (closeBefore > 0 && closeBefore == dotBefore - 1)
                {
                    int openBefore = left.LastIndexOf('[', closeBefore);
                    if (openBefore >= 0)
                    {
                        string typeToken = left[(openBefore + 1)..closeBefore];
                        string typeId = ResolveOfferedSheetTypeId(typeToken);
                        // An unknown or excluded type token falls through to first-row completion.
                        if (typeId != null)
                        {
                            var rowItems = BuildRowItemsForSheetType(typeId);
                            var filtered = FilterItems(rowItems, typed);
                            return new CompletionResult(filtered, triggerPos, caretIndex - triggerPos);
                        }
                    }
                }
            }

            // First row — unqualified or fully-qualified.
            var items = new List<FormulaCompletionItem>();
            items.AddRange(BuildLocalRowItems(currentSheetTypeId, currentSheetId));
            // Sheet-type items insert "[id].", which leaves the caret right after the dot. The
            // next call then lands in TryCrossSheetAfterDot with an empty partial and offers every
            // row of that type.
            items.AddRange(BuildOfferedSheetTypeItems());
            var firstRowFiltered = FilterItems(items, typed);
            // The span starts at the typed '[' because the inserted "[...]" supplies its own
            // bracket.
            return new CompletionResult(firstRowFiltered, triggerPos, caretIndex - triggerPos);
        }

        // After the closing bracket, wait for the second '.' of a fully-qualified ref.
        return TryCrossSheetAfterDot(left, caretIndex, lastClose);
    }

    // Triggered by '.' immediately following ']' (fully-qualified reference).
    private CompletionResult TryCrossSheetAfterDot(string left, int caretIndex, int closeBracket)
    {
        // '.' must immediately follow ']' with nothing between them.
        if (closeBracket >= left.Length - 1) return null;
        // Example: for "=[Typ36].Ra", ']' is at 7 and '.' at 8. Rows of Typ36 filtered by "Ra"
        // replace 9..11.
        if (left[closeBracket + 1] != '.') return null;

        int dotAfterClose = closeBracket + 1;

        // Find the '[' that opens this sheet-type token.
        int openBracket = left.LastIndexOf('[', closeBracket);
        if (openBracket < 0) return null;

        string typeToken = left[(openBracket + 1)..closeBracket];
        string typeId = ResolveOfferedSheetTypeId(typeToken);
        if (typeId == null) return null;

        string partial = dotAfterClose + 1 < left.Length
            ? left[(dotAfterClose + 1)..]
            : "";

        // Already inside a second '[' → offer rows, anchor at that '['.
        int secondOpen = partial.IndexOf('[');
        if (secondOpen >= 0)
        {
            partial = partial[(secondOpen + 1)..];
            int replacementPos = dotAfterClose + 1 + secondOpen;
            return new CompletionResult(
                FilterItems(BuildRowItemsForSheetType(typeId), partial),
                replacementPos, caretIndex - replacementPos);
        }

        // Cursor is right after '.' — offer rows, replace from after the dot.
        return new CompletionResult(
            FilterItems(BuildRowItemsForSheetType(typeId), partial),
            dotAfterClose + 1, caretIndex - dotAfterClose - 1);
    }

    /// <summary>
    /// These are the characters after which an identifier may begin. A word after ')', '.', '[' or
    /// any other character gets no function completion.
    /// </summary>
    private static bool IsTriggerChar(char c)
    {
        return c is ' ' or '(' or '*' or '+' or ',' or '-' or '/' or '=';
    }

    // Handles the case where the cursor sits right after '.' that follows a bare
    // sheet-type name without brackets, e.g. Avskrivningar.
    private CompletionResult TryBracketFreeDotContext(string left, int caretIndex)
    {
        // At least one character must precede the final dot.
        if (caretIndex < 2) return null;
        if (left[caretIndex - 1] != '.') return null;

        int dotPos = caretIndex - 1;           // 0-based index of the final dot
        int tokenStart = dotPos;

        for (int i = dotPos - 1; i >= 0; i--)
        {
            char c = left[i];
            if (!(char.IsLetterOrDigit(c) || c == '_' || c == 'Å' || c == 'Ä' || c == 'Ö'
                || c == 'å' || c == 'ä' || c == 'ö')) break;
            tokenStart = i;
        }

        // Example: "=Avskrivningar." yields the token "Avskrivningar", which must resolve to an
        // offered sheet type.
        if (tokenStart >= dotPos) return null;   // no word chars found — not a type token

        string token = left[tokenStart..dotPos];
        string typeId = ResolveOfferedSheetTypeId(token);
        if (typeId == null) return null;

        // Offer all rows from the named type. Insert at caret (no replacement).
        return new CompletionResult(BuildRowItemsForSheetType(typeId), caretIndex, 0);
    }

    // ── Function / row context (identifier at current word) ───────────────

    private CompletionResult TryFunctionContext(string left, int caretIndex,
        string currentSheetTypeId, string currentSheetId)
    {
        // Walk backward from caret to find the start of the identifier word.
        int identStart = caretIndex;
        // left ends at the caret, so this scans the word directly before the caret.
        for (var i = left.Length - 1; i >= 0; i--)
        {
            char c = left[i];
            if (!(char.IsLetterOrDigit(c) || c == '_' || c == 'Å' || c == 'Ä' || c == 'Ö'
                   || c == 'å' || c == 'ä' || c == 'ö'))
                break;
            identStart = i;
        }

        // Cursor immediately after a trigger with no identifier typed yet — offer all.
        if (identStart >= caretIndex)
        {
            char prev = caretIndex > 0 ? left[caretIndex - 1] : '\0';

            // Trailing dot directly after a bare sheet-type name, e.g. "Avskrivningar.".
            if (prev == '.')
                return TryBracketFreeDotContext(left, caretIndex);

            // Example: "=" with the caret at 1 offers every function, row and sheet type at the
            // caret.
            if (!IsTriggerChar(prev)) return null;
            return new CompletionResult(
                BuildAllItems(currentSheetTypeId, currentSheetId), caretIndex, 0);
        }

        // A word starting with a digit, such as "12" or "3a", is treated as a number.
        if (char.IsDigit(left[identStart])) return null;   // standalone number — no completion
        char charBefore = identStart > 0 ? left[identStart - 1] : '\0';
        if (!IsTriggerChar(charBefore) && charBefore != '\0') return null;

        string partial = left[identStart..];
        if (partial.Length == 0) return null;

        var all = FilterItems(BuildAllItems(currentSheetTypeId, currentSheetId), partial);
        // Returning null here closes the popup when nothing matches.
        if (all.Count == 0) return null;

        // Example: "=SUM(fö" gives identStart 5 and replaces "fö" (5..7). This matches FÖREGÅENDE.
        return new CompletionResult(all, identStart, caretIndex - identStart);
    }

    // ── Item builders ─────────────────────────────────────────────────────

    private List<FormulaCompletionItem> BuildAllItems(
        string currentSheetTypeId, string currentSheetId)
    {
        var items = new List<FormulaCompletionItem>();

        // The order is functions, then local rows, then sheet types. The order only survives an
        // empty filter.
        items.AddRange(FunctionItems);

        foreach (var item in BuildLocalRowItems(currentSheetTypeId, currentSheetId))
            items.Add(item);

        foreach (var item in BuildOfferedSheetTypeItems())
            items.Add(item);

        return items;
    }

    private List<FormulaCompletionItem> BuildOfferedSheetTypeItems()
    {
        var items = new List<FormulaCompletionItem>();
        foreach (var (id, label) in _names.AllSheetTypeEntries)
        {
            // Excluded types are neither offered here nor resolved by ResolveOfferedSheetTypeId,
            // so typing one by hand gives no row list.
            if (NameRegistry.IsUnreliableCrossSheetQualifier(id))
                continue;
            items.Add(new FormulaCompletionItem(
                label,
                "[" + id + "].",
                CompletionKind.SheetType,
                description: "Korsreferens",
                secondaryText: id));
        }
        return items;
    }

    private List<FormulaCompletionItem> BuildLocalRowItems(string currentSheetTypeId, string currentSheetId)
    {
        // Without a current sheet type, every row is offered except those excluded from typeahead.
        var source = !string.IsNullOrEmpty(currentSheetTypeId)
            ? _names.GetCompletableRows(currentSheetTypeId, currentSheetId)
            : _names.AllRowEntries
                .Where(r => !NameRegistry.IsExcludedFromTypeahead(r.Id, r.Label));

        return source.Select(r => MakeRowItem(r.Id, r.Label)).ToList();
    }

    private List<FormulaCompletionItem> BuildRowItemsForSheetType(string typeId)
    {
        var rows = _names.GetCompletableRows(typeId, null);
        return rows.Select(r => MakeRowItem(r.Id, r.Label)).ToList();
    }

    private FormulaCompletionItem MakeRowItem(string id, string label)
    {
        // The hint only changes the label. Because filtering also searches DisplayText, typing
        // hint text still finds the row.
        string userBlock = _names.GetUserBlockHint(id);
        string displayText = string.IsNullOrEmpty(userBlock) ? label : label + " — " + userBlock;
        // Generated Guid row ids are not readable, so the label is inserted instead.
        string insertToken = IsGeneratedRowId(id) ? label : id;
        return new FormulaCompletionItem(displayText, "[" + insertToken + "]", CompletionKind.Row,
            secondaryText: id);
    }

    /// <summary>
    /// The "N" format is exactly 32 hex digits with no hyphens. Guids in other formats are inserted
    /// by id.
    /// </summary>
    private static bool IsGeneratedRowId(string id)
        => id.Length == 32 && Guid.TryParseExact(id, "N", out _);

    // Tries ID exact-match first, then label (case-insensitive).
    // Returns the canonical typeId, or null if not found.
    private string ResolveToSheetTypeId(string token)
    {
        // An id match on any type is checked before any label match, so a label equal to another
        // type's id resolves to that id.
        foreach (var (id, label) in _names.AllSheetTypeEntries)
        {
            if (string.Equals(token, id, StringComparison.OrdinalIgnoreCase))
                return id;
        }

        foreach (var (id, label) in _names.AllSheetTypeEntries)
        {
            if (string.Equals(token, label, StringComparison.OrdinalIgnoreCase))
                return id;
        }

        return null;
    }

    /// <summary>
    /// Resolves a sheet-type token, ignoring types that are unreliable as
    /// cross-sheet qualifiers.
    /// </summary>
    private string ResolveOfferedSheetTypeId(string token)
    {
        string typeId = ResolveToSheetTypeId(token);
        if (typeId != null && NameRegistry.IsUnreliableCrossSheetQualifier(typeId))
            return null;
        return typeId;
    }

    // ── Filtering & ordering ──────────────────────────────────────────────

    private static List<FormulaCompletionItem> FilterItems(IReadOnlyList<FormulaCompletionItem> items, string partial)
    {
        // An empty partial keeps the build order.
        if (string.IsNullOrEmpty(partial))
            return items.ToList();

        // Culture-aware comparison so Swedish characters match case-insensitively.
        // Keep items containing the text, prefix matches first.
        var ci = System.Globalization.CultureInfo.CurrentCulture.CompareInfo;
        // Matching looks at DisplayText and InsertText but not SecondaryText, so typing "IF" does
        // not find OM. Prefix matches on DisplayText sort first, then by DisplayText with the
        // default comparer.
        return items
            .Where(it => ci.IndexOf(it.DisplayText, partial, System.Globalization.CompareOptions.IgnoreCase) >= 0
                      || ci.IndexOf(it.InsertText, partial, System.Globalization.CompareOptions.IgnoreCase) >= 0)
            .OrderByDescending(it => ci.IsPrefix(it.DisplayText, partial, System.Globalization.CompareOptions.IgnoreCase))
            .ThenBy(it => it.DisplayText)
            .ToList();
    }

    // ── Function catalogue ────────────────────────────────────────────────

    // Returns the built-in function list. Called once at static-initialisation time;
    // never changes at runtime.
    private static List<FormulaCompletionItem> BuildFunctionItems() =>
    [
        Fn("OM",          "IF",                "OM(villkor, sant, falskt)",
           "Returnerar sant om villkoret uppfylls, annars falskt"),
        Fn("OMFEL",       "IFERROR",           "OMFEL(uttryck, fallback)",
           "Returnerar fallback om uttrycket ger fel"),
        Fn("FÖREGÅENDE",  "PREV",              "FÖREGÅENDE([rad])",
           "Värdet för angiven rad föregående år"),
        Fn("ÅR",          "YEAR",              "ÅR(årtal, [rad])",
           "Värdet för en rad ett specifikt kalenderår"),
        Fn("SUM",         null,                "SUM(a, b, ...)",
           "Summerar alla argument"),
        Fn("SUMMERA_ÅR",  "SUM_YEARS",         "SUMMERA_ÅR([rad])",
           "Summerar raden över alla planår"),
        Fn("PLAN_ÅR",     "PLAN_YEAR",         "PLAN_ÅR()",
           "Kalenderåret för cellen som beräknas"),
        Fn("PLAN_STARTÅR","PLAN_FIRST_YEAR",   "PLAN_STARTÅR()",
           "Planens startår"),
        Fn("INPUT",       null,                "INPUT()",
           "Cellens inmatningsvärde"),
        Fn("START_INPUT", null,                "START_INPUT()",
           "Basårscellens råinmatning (kr/kvm)"),
        Fn("PREV_INPUT",  null,                "PREV_INPUT()",
           "Föregående års inmatningsvärde"),
        Fn("RATE_PCT",    null,                "RATE_PCT()",
           "Procentvärde från vald procentkurva"),
    ];

    /// <summary>
    /// altName is null for functions that have no alternative name.
    /// </summary>
    private static FormulaCompletionItem Fn(string primaryName, string? altName,
        string syntax, string desc)
    {
        // The trailing "(" leaves the caret ready for the first argument.
        string insertText = primaryName + "(";
        // The first tooltip line is the syntax and the second is the explanation.
        string description = syntax + "\n" + desc;
        return new FormulaCompletionItem(
            displayText: primaryName,
            insertText: insertText,
            kind: CompletionKind.Function,
            description: description,
            secondaryText: altName);
    }
}
