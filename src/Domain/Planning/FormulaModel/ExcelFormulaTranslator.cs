/*
 * Rewrites an Excel cell formula into the planning DSL, or reports failure so the caller can keep
 * the original text. TryTranslate returns bare numeric literals as they are, then tries one fixed
 * IFERROR shape over the Kassaflödesanalys and Summa vagnar sheets. Otherwise it tokenizes the
 * text and runs a recursive-descent parser over +, -, *, /, parentheses, ranges, SUM and IFERROR.
 * Each cell reference goes through the TranslationContext delegates. A reference in the formula's
 * own column becomes a bracketed row id, any other column becomes a YEAR(year, id) lookup, and
 * cross-sheet ids are prefixed with a sheet type id. Tokenizer errors travel as a private
 * exception that is caught and turned into a false result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Translates a conservative subset of Excel formulas into the planning DSL (same-sheet and cross-sheet refs; other columns map to year refs).
/// Unsupported constructs return false so the caller can leave the formula unchanged.
/// </summary>
public sealed class ExcelFormulaTranslator {
    /// <summary>
    /// Supplies the lookups that turn Excel rows, columns and sheet names into DSL ids and years. A
    /// delegate that returns null or an empty id makes that reference fail, and with it the
    /// translation.
    /// </summary>
    public sealed class TranslationContext {
        /// <summary>
        /// Maps a 1-based row on the formula's own sheet to the id written in brackets. It is
        /// consulted only when ResolveCellRef is unset and the row is not the host row.
        /// </summary>
        public required Func<int, string> ResolveRowToValravanId { get; init; }
        /// <summary>
        /// Maps a 1-based column to the year used in YEAR(year, [id]); a null result rejects the
        /// reference.
        /// </summary>
        public required Func<int, int?> ResolveColumnToYear { get; init; }

        /// <summary>1-based column of the cell that owns this formula (same-column refs map to [valravanRowId]).</summary>
        public required int FormulaCellColumn { get; init; }

        /// <summary>
        /// When positive and a referenced row equals it, FormulaHostRowId is used instead of
        /// calling ResolveRowToValravanId, provided that id is non-empty.
        /// </summary>
        public int FormulaCellRow { get; init; }
        public string? FormulaHostRowId { get; init; }
        /// <summary>
        /// When set, takes (column, row), and its result replaces all same-sheet row and column
        /// mapping and is emitted as [result]. An empty result fails the reference.
        /// </summary>
        public Func<int, int, string>? ResolveCellRef { get; init; }

        /// <summary>
        /// Must be set for any formula containing '!' or a single quote, or TryTranslate gives up
        /// before parsing. Maps an Excel sheet name to the type id written as [typeId].[rowId].
        /// </summary>
        public Func<string, string>? ResolveSheetNameToTypeId { get; init; }
        /// <summary>
        /// Returns the row id for a row on a named sheet; cross-sheet references always fail
        /// without it.
        /// </summary>
        public Func<string, int, string?>? ResolveRowToValravanIdOnSheet { get; init; }
        /// <summary>
        /// Optional. Without it, cross-sheet references outside the formula's column cannot become
        /// YEAR lookups and fail.
        /// </summary>
        public Func<string, int, int?>? ResolveColumnToYearOnSheet { get; init; }
    }

    /// <summary>
    /// Returns true with dsl set, or false with dsl null. For example, "=42" gives "42" with no
    /// leading '='. "=A1+1", with the formula in column A and ResolveCellRef unset, gives "=[id] +
    /// 1".
    /// </summary>
    public bool TryTranslate(string excelFormula, TranslationContext context, out string dsl) {
        // Satisfies the out contract on every early return, so callers must check the bool before
        // reading dsl.
        dsl = null!;
        if (string.IsNullOrWhiteSpace(excelFormula)) {
            return false;
        }

        var s = excelFormula.Trim();
        // Only one leading '=' is stripped, and the text is trimmed again, so "= 5" becomes "5".
        if (s.StartsWith('=')) {
            s = s[1..].Trim();
        }

        if (s.Length == 0) {
            return false;
        }

        // Pure numbers are returned without the '=' prefix that parsed formulas receive.
        if (TryParsePureNumericLiteral(s, out var literal)) {
            dsl = literal;
            return true;
        }

        // A quote or '!' anywhere counts as a cross-sheet hint. Without a sheet resolver such
        // formulas are refused outright rather than partly translated.
        var mentionsCrossSheet = s.Contains('!') || s.Contains('\'');
        if (mentionsCrossSheet && context.ResolveSheetNameToTypeId == null) {
            return false;
        }

        // The fixed IFERROR shape is tried before general parsing. It needs both sheet-level
        // resolvers and rejects other text within a few string checks.
        if (TryTranslatePaverkanMarknadsvardePattern(s, context, out dsl)) {
            return true;
        }

        List<Tok> tokens;
        try {
            // Tokenize throws on unsupported characters, on string literals other than "", and on
            // unknown function names; the throw is caught here instead of reaching the caller.
            tokens = Tokenize(s);
        } catch (UnsupportedFormulaException) {
            return TryTranslatePaverkanMarknadsvardePattern(s, context, out dsl);
        }

        var parser = new Parser(tokens, context);
        if (parser.TryParse(out var body)) {
            dsl = "=" + body;
            return true;
        }

        return TryTranslatePaverkanMarknadsvardePattern(s, context, out dsl);
    }

    /// <summary>
    /// Recognizes only IFERROR(-(S!X+S!Y)-'Summa vagnar'!Z, fallback), where both S names contain
    /// "Kassaflödesanalys", and rebuilds it from resolved references. Example:
    /// IFERROR(-('Kassaflödesanalys'!C10+'Kassaflödesanalys'!C11)-'Summa vagnar'!C5,"") with the
    /// formula in column C yields =IFERROR(-([k].[a] + [k].[b]) - [s].[c], 0). Here k and s are the
    /// resolved type ids, and a, b, c the resolved row ids.
    /// </summary>
    private static bool TryTranslatePaverkanMarknadsvardePattern(string body, TranslationContext context, out string dsl) {
        dsl = null!;
        if (context.ResolveSheetNameToTypeId == null || context.ResolveRowToValravanIdOnSheet == null) {
            return false;
        }

        // The prefix check ignores case, so "iferror(" also matches, but a space before the
        // parenthesis does not.
        if (!body.StartsWith("IFERROR(", System.StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        // The first "-(" opens the negated sum, and innerStart is moved just past it.
        var innerStart = body.IndexOf("-(", System.StringComparison.Ordinal);
        if (innerStart < 0) {
            return false;
        }

        innerStart += 2;
        // The sum ends at the first ")-" after that point. The text between is split at its first
        // '+' into the two cross-sheet references.
        var innerEnd = body.IndexOf(")-", innerStart, System.StringComparison.Ordinal);
        if (innerEnd < 0) {
            return false;
        }

        string inner = body[innerStart..innerEnd];
        var plus = inner.IndexOf('+');
        if (plus < 0) {
            return false;
        }

        // Each half must be a Sheet!A1 or 'Sheet'!A1 reference without '$' markers. A zero column
        // or row rejects the match.
        if (!TryParseCrossSheetCellRef(inner[..plus].Trim(), out var refSheetA, out var colA, out var rowA)
            || !TryParseCrossSheetCellRef(inner[(plus + 1)..].Trim(), out var refSheetB, out var colB, out var rowB)) {
            return false;
        }

        // This is a substring match. The type id, however, is looked up under the exact name
        // "Kassaflödesanalys" in the next step.
        if (!refSheetA.Contains("Kassaflödesanalys", System.StringComparison.OrdinalIgnoreCase)
            || !refSheetB.Contains("Kassaflödesanalys", System.StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        var sheetA = context.ResolveSheetNameToTypeId("Kassaflödesanalys");
        if (sheetA == null) {
            return false;
        }

        // A summand whose row id or year cannot be resolved becomes the literal 0 instead of
        // failing the match.
        var refA = ResolveCrossSheetCellRef(context, refSheetA, colA, rowA, sheetA) ?? "0";
        var refB = ResolveCrossSheetCellRef(context, refSheetB, colB, rowB, sheetA) ?? "0";

        // "Summa vagnar" must follow the ")-" with only whitespace or one opening quote between. A
        // missing name gives -1, which is below innerEnd + 2 and so also fails.
        var summaVagnarPos = body.IndexOf("Summa vagnar", System.StringComparison.OrdinalIgnoreCase);
        if (summaVagnarPos < innerEnd + 2 || body[(innerEnd + 2)..summaVagnarPos].Trim() is not ("" or "'")) {
            return false;
        }

        // The third address follows the first '!' after the sheet name and is read as letters,
        // then digits, with no '$' allowed.
        var bang = body.IndexOf('!', summaVagnarPos);
        if (bang < 0 || bang + 1 >= body.Length) {
            return false;
        }

        var i = bang + 1;
        var st = i;
        while (i < body.Length && char.IsLetter(body[i])) {
            i++;
        }

        if (i == st) {
            return false;
        }

        var et = i;
        while (i < body.Length && char.IsDigit(body[i])) {
            i++;
        }

        if (i == et) {
            return false;
        }

        // What remains must be ", fallback)"; any other text before the comma rejects the match.
        var tail = body[i..].TrimStart();
        if (!tail.StartsWith(',') || !tail.EndsWith(')')) {
            return false;
        }

        // The fallback is the text between the comma and the final ')'. "" becomes 0, and anything
        // else must be a plain signed decimal number.
        var fallbackText = tail[1..^1].Trim();
        string fallback;
        if (fallbackText == "\"\"") {
            fallback = "0";
        } else if (!TryParsePureNumericLiteral(fallbackText, out fallback)) {
            return false;
        }

        var colLetters = body[st..et];
        var rowText = body[et..i];
        var col = ExcelColumnLettersToNumber(colLetters);
        if (!int.TryParse(rowText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var row) || col <= 0 || row <= 0) {
            return false;
        }

        var sheetC = context.ResolveSheetNameToTypeId("Summa vagnar");
        if (sheetC == null) {
            return false;
        }

        var rowCId = context.ResolveRowToValravanIdOnSheet("Summa vagnar", row);
        if (string.IsNullOrEmpty(rowCId)) {
            return false;
        }

        // Built like ResolveCrossSheetCellRef, except that here an unresolved year fails the whole
        // match instead of becoming 0.
        var refC = context.FormulaCellColumn > 0 && col == context.FormulaCellColumn
            ? $"[{sheetC}].[{rowCId}]"
            : ResolveCrossSheetYearRef(context, "Summa vagnar", col, sheetC, rowCId);

        if (refC == null) {
            return false;
        }

        // Always re-emitted in this normalized form, keeping the source's numeric fallback ("" maps
        // to 0).
        dsl = $"=IFERROR(-({refA} + {refB}) - {refC}, {fallback})";
        return true;
    }

    /// <summary>
    /// Parses one Sheet!A1 or 'Sheet'!A1 token, trimming quotes from the name and ignoring any
    /// characters after the row digits. Example: "'Kassaflödesanalys'!AB12" gives col 28 and row
    /// 12.
    /// </summary>
    private static bool TryParseCrossSheetCellRef(string token, out string sheetName, out int col, out int row) {
        sheetName = "";
        col = 0;
        row = 0;
        var bang = token.IndexOf('!');
        // bang <= 0 rejects both a missing '!' and an empty sheet name; a '!' at the very end
        // leaves no address.
        if (bang <= 0 || bang + 1 >= token.Length) {
            return false;
        }

        sheetName = token[..bang].Trim().Trim('\'');
        var addr = token[(bang + 1)..].Trim();
        var ci = 0;
        while (ci < addr.Length && char.IsLetter(addr[ci])) {
            ci++;
        }

        if (ci == 0) {
            return false;
        }

        var ri = ci;
        while (ri < addr.Length && char.IsDigit(addr[ri])) {
            ri++;
        }

        if (ri == ci) {
            return false;
        }

        col = ExcelColumnLettersToNumber(addr[..ci]);
        return col > 0 && int.TryParse(addr[ci..ri], NumberStyles.Integer, CultureInfo.InvariantCulture, out row) && row > 0;
    }

    /// <summary>
    /// A same-column reference becomes [typeId].[rowId], and other columns go through the per-sheet
    /// year lookup. Returns null when either the row id or the year is missing.
    /// </summary>
    private static string? ResolveCrossSheetCellRef(
        TranslationContext context, string excelSheetName, int col, int row, string sheetTypeId) {
        // Callers reach this only after checking that ResolveRowToValravanIdOnSheet is not null.
        var pid = context.ResolveRowToValravanIdOnSheet!(excelSheetName, row);
        if (string.IsNullOrEmpty(pid)) {
            return null;
        }

        if (context.FormulaCellColumn > 0 && col == context.FormulaCellColumn) {
            return $"[{sheetTypeId}].[{pid}]";
        }

        return ResolveCrossSheetYearRef(context, excelSheetName, col, sheetTypeId, pid);
    }

    /// <summary>
    /// Returns null when no per-sheet year resolver is configured or it gives no year for the
    /// column.
    /// </summary>
    private static string? ResolveCrossSheetYearRef(
        TranslationContext context, string excelSheetName, int col, string sheetTypeId, string valravanRowId) {
        if (context.ResolveColumnToYearOnSheet == null) {
            return null;
        }

        var y = context.ResolveColumnToYearOnSheet(excelSheetName, col);
        return y is int yv ? $"YEAR({yv}, [{sheetTypeId}].[{valravanRowId}])" : null;
    }

    /// <summary>
    /// Base-26 letters without a zero digit: A=1, Z=26, AA=27, AB=1*26+2=28. Any character outside
    /// A–Z after upper-casing returns 0, which callers treat as invalid.
    /// </summary>
    private static int ExcelColumnLettersToNumber(string letters) {
        var sum = 0;
        var u = letters.ToUpperInvariant();
        for (var k = 0; k < u.Length; k++) {
            var ch = u[k];
            if (ch is < 'A' or > 'Z') {
                return 0;
            }

            sum = sum * 26 + (ch - 'A' + 1);
        }

        return sum;
    }

    /// <summary>
    /// Accepts only text that parses as an invariant-culture double and uses nothing but digits,
    /// signs and '.'. So "1e3" and "Infinity" are refused, while "-2.5" is kept verbatim.
    /// </summary>
    private static bool TryParsePureNumericLiteral(string body, out string literal) {
        literal = "";
        var t = body.Trim();
        if (t.Length == 0) {
            return false;
        }

        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) {
            return false;
        }

        foreach (var ch in t) {
            if (!(char.IsDigit(ch) || ch is '+' or '-' or '.')) {
                return false;
            }
        }

        literal = t;
        return true;
    }

    /// <summary>
    /// Col and Row are 1-based coordinates for CellRef tokens and 0 otherwise. Text holds the
    /// column letters of same-sheet refs and is empty for cross-sheet ones, whose name sits in
    /// Sheet.
    /// </summary>
    private readonly record struct Tok(TokKind Kind, string Text, int Col, int Row, string? Sheet = null);

    /// <summary>
    /// A single left-to-right scan that returns the whole token list or throws
    /// UnsupportedFormulaException at the first character it cannot classify.
    /// </summary>
    private static List<Tok> Tokenize(string s) {
        var tokens = new List<Tok>();
        var i = 0;
        while (i < s.Length) {
            var c = s[i];
            if (char.IsWhiteSpace(c)) {
                i++;
                continue;
            }

            if (c is '*' or '+' or '-' or '/') {
                tokens.Add(new Tok(TokKind.Op, c.ToString(), 0, 0));
                i++;
                continue;
            }

            if (c == '(') {
                tokens.Add(new Tok(TokKind.LParen, "(", 0, 0));
                i++;
                continue;
            }

            if (c == ')') {
                tokens.Add(new Tok(TokKind.RParen, ")", 0, 0));
                i++;
                continue;
            }

            if (c == ',') {
                tokens.Add(new Tok(TokKind.Comma, ",", 0, 0));
                i++;
                continue;
            }

            if (c == ':') {
                tokens.Add(new Tok(TokKind.Colon, ":", 0, 0));
                i++;
                continue;
            }

            // Only the empty string "" is allowed, and it becomes the number 0, so IFERROR(x,"")
            // translates as IFERROR(x, 0).
            if (c == '"') {
                if (i + 1 < s.Length && s[i + 1] == '"') {
                    tokens.Add(new Tok(TokKind.Number, "0", 0, 0));
                    i += 2;
                    continue;
                }

                throw new UnsupportedFormulaException();
            }

            // A quoted sheet name runs to the next quote and must be followed by '!' and a cell
            // address. For example, 'My Sheet'!$B$3 becomes a CellRef with col 2 and row 3.
            if (c == '\'') {
                var j = i + 1;
                var nameStart = j;
                while (j < s.Length && s[j] != '\'') {
                    j++;
                }

                if (j >= s.Length) {
                    throw new UnsupportedFormulaException();
                }

                var sheetName = s[nameStart..j];
                j++;
                if (j >= s.Length || s[j] != '!') {
                    throw new UnsupportedFormulaException();
                }

                j++;
                if (!TryReadCellAddress(s, ref j, out var crossCol, out var crossRow)) {
                    throw new UnsupportedFormulaException();
                }

                tokens.Add(new Tok(TokKind.CellRef, "", crossCol, crossRow, sheetName));
                i = j;
                continue;
            }

            // A percentage is folded into the number here, so "5%" becomes 0.05.
            if (char.IsDigit(c) || c == '.') {
                if (!TryReadNumberToken(s, ref i, out var numText)) {
                    throw new UnsupportedFormulaException();
                }

                tokens.Add(new Tok(TokKind.Number, numText, 0, 0));
                continue;
            }

            // A run of letters and '$' is read as one word and classified by what follows. Digits
            // make a same-sheet cell ref, '!' makes an unquoted sheet name, and anything else must
            // be a known function name.
            if (c == '$' || char.IsLetter(c)) {
                var start = i;
                while (i < s.Length && (s[i] == '$' || char.IsLetter(s[i]))) {
                    i++;
                }

                // '$' absolute markers are dropped, so $B$7 and B7 tokenize identically.
                var letters = s[start..i].Replace("$", "", System.StringComparison.Ordinal);
                if (i < s.Length && char.IsDigit(s[i])) {
                    if (i < s.Length && s[i] == '$') {
                        i++;
                    }

                    var rs = i;
                    while (i < s.Length && char.IsDigit(s[i])) {
                        i++;
                    }

                    // Example: "AB12" gives letters "AB", col 28 and row 12.
                    var col = ColumnLettersToNumber(letters);
                    var row = int.Parse(s[rs..i], CultureInfo.InvariantCulture);
                    if (col <= 0 || row <= 0) {
                        throw new UnsupportedFormulaException();
                    }

                    tokens.Add(new Tok(TokKind.CellRef, letters, col, row));
                    continue;
                }

                // Unquoted sheet names can hold only letters, with any '$' removed, since the word
                // loop stops at anything else.
                if (i < s.Length && s[i] == '!') {
                    i++;
                    if (!TryReadCellAddress(s, ref i, out var crossCol, out var crossRow)) {
                        throw new UnsupportedFormulaException();
                    }

                    tokens.Add(new Tok(TokKind.CellRef, "", crossCol, crossRow, letters));
                    continue;
                }

                // The localized names SUMMA and OMFEL are accepted alongside SUM and IFERROR and
                // written out under the English names.
                if (string.Equals(letters, "SUM", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(letters, "SUMMA", System.StringComparison.OrdinalIgnoreCase)) {
                    tokens.Add(new Tok(TokKind.Func, "SUM", 0, 0));
                    continue;
                }
                if (string.Equals(letters, "IFERROR", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(letters, "OMFEL", System.StringComparison.OrdinalIgnoreCase)) {
                    tokens.Add(new Tok(TokKind.Func, "IFERROR", 0, 0));
                    continue;
                }

                throw new UnsupportedFormulaException();
            }

            throw new UnsupportedFormulaException();
        }

        return tokens;
    }

    /// <summary>
    /// Reads a run of digits and dots starting at i and leaves i after it, or after a trailing '%',
    /// whose value is divided by 100. For example, "12.5%" yields "0.125"; without '%' the text is
    /// returned unparsed.
    /// </summary>
    private static bool TryReadNumberToken(string s, ref int i, out string numberText) {
        numberText = "";
        if (i >= s.Length || (!char.IsDigit(s[i]) && s[i] != '.')) {
            return false;
        }

        var start = i;
        while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) {
            i++;
        }

        var raw = s[start..i];
        if (i < s.Length && s[i] == '%') {
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) {
                return false;
            }

            var frac = d / 100d;
            numberText = frac.ToString(CultureInfo.InvariantCulture);
            i++;
            return true;
        }

        numberText = raw;
        return true;
    }

    /// <summary>
    /// Applies the same base-26 rule for the tokenizer: "C" is 3, "AA" is 27, and 0 signals a
    /// non-letter.
    /// </summary>
    public static int ColumnLettersToNumber(string letters) {
        var sum = 0;
        var u = letters.ToUpperInvariant();
        for (var k = 0; k < u.Length; k++) {
            var ch = u[k];
            if (ch < 'A' || ch > 'Z') {
                return 0;
            }

            sum = sum * 26 + (ch - 'A' + 1);
        }

        return sum;
    }

    /// <summary>
    /// Reads an optional '$', letters, an optional '$' and digits, advancing i past them. Returns
    /// false when a part is missing or the column or row is 0.
    /// </summary>
    private static bool TryReadCellAddress(string s, ref int i, out int col, out int row) {
        col = 0;
        row = 0;
        if (i < s.Length && s[i] == '$') {
            i++;
        }

        var letterStart = i;
        while (i < s.Length && char.IsLetter(s[i])) {
            i++;
        }

        if (i == letterStart) {
            return false;
        }

        var letters = s[letterStart..i];

        if (i < s.Length && s[i] == '$') {
            i++;
        }

        var digitStart = i;
        while (i < s.Length && char.IsDigit(s[i])) {
            i++;
        }

        if (i == digitStart) {
            return false;
        }

        col = ColumnLettersToNumber(letters);
        row = int.Parse(s[digitStart..i], CultureInfo.InvariantCulture);
        return col > 0 && row > 0;
    }

    /// <summary>
    /// Thrown by Tokenize to abandon a formula; TryTranslate catches it around tokenizing, and
    /// Parser.TryParse around parsing.
    /// </summary>
    private sealed class UnsupportedFormulaException : System.Exception {
    }

    private enum TokKind {
        Number,
        CellRef,
        Op,
        LParen,
        RParen,
        Comma,
        Colon,
        Func,
    }

    /// <summary>
    /// Recursive-descent parser with the usual precedence: ParseExpr takes + and -, ParseTerm takes
    /// * and /, and ParseFactor takes unary signs, numbers, references, ranges, parentheses and
    /// functions. _pos is the shared cursor that each method advances past the tokens it
    /// recognizes.
    /// </summary>
    private sealed class Parser(List<Tok> tokens, TranslationContext ctx) {
        private readonly List<Tok> _tokens = tokens;
        private readonly TranslationContext _ctx = ctx;
        private int _pos;

        /// <summary>
        /// output is the DSL text without a leading '='. Leftover tokens, as in "A1 B1", make the
        /// parse fail.
        /// </summary>
        public bool TryParse(out string output) {
            output = "";
            try {
                var sb = new StringBuilder();
                if (!ParseExpr(sb)) {
                    return false;
                }

                if (_pos != _tokens.Count) {
                    return false;
                }

                output = sb.ToString();
                return true;
            }
            catch (UnsupportedFormulaException) {
                return false;
            }
        }

        private Tok? Peek => _pos < _tokens.Count ? _tokens[_pos] : null;

        private bool ParseExpr(StringBuilder sb) {
            if (!ParseTerm(sb)) {
                return false;
            }

            // This loop is left-associative: "1-2-3" is emitted as "1 - 2 - 3", with spaces around
            // each binary operator.
            while (Peek is { Kind: TokKind.Op, Text: "+" or "-" } t) {
                _pos++;
                sb.Append(' ').Append(t.Text).Append(' ');
                if (!ParseTerm(sb)) {
                    return false;
                }
            }

            return true;
        }

        private bool ParseTerm(StringBuilder sb) {
            if (!ParseFactor(sb)) {
                return false;
            }

            // Handling * and / inside ParseTerm gives them precedence while keeping text order, so
            // "1+2*3" stays "1 + 2 * 3".
            while (Peek is { Kind: TokKind.Op, Text: "*" or "/" } t) {
                _pos++;
                sb.Append(' ').Append(t.Text).Append(' ');
                if (!ParseFactor(sb)) {
                    return false;
                }
            }

            return true;
        }

        private bool ParseFactor(StringBuilder sb) {
            var tk = Peek;
            if (tk == null) {
                return false;
            }

            switch (tk.Value.Kind) {
                // Unary minus is written directly before its operand, so "-A1" in the formula's
                // column becomes "-[id]"; unary plus is dropped.
                case TokKind.Op when tk.Value.Text == "-":
                    _pos++;
                    sb.Append('-');
                    return ParseFactor(sb);
                case TokKind.Op when tk.Value.Text == "+":
                    _pos++;
                    return ParseFactor(sb);
                case TokKind.Number:
                    _pos++;
                    sb.Append(tk.Value.Text);
                    return true;
                case TokKind.CellRef: {
                        _pos++;
                        // A CellRef followed by ':' and another CellRef is a range, which outside
                        // SUM becomes an explicit SUM over its rows.
                        if (Peek is { Kind: TokKind.Colon } && _pos + 1 < _tokens.Count && _tokens[_pos + 1] is { Kind: TokKind.CellRef }) {
                            var first = tk.Value;
                            _pos++;
                            var second = _tokens[_pos];
                            _pos++;
                            return EmitRangeSum(sb, first, second);
                        }

                        return EmitRef(sb, tk.Value);
                    }
                case TokKind.LParen:
                    _pos++;
                    sb.Append('(');
                    if (!ParseExpr(sb)) {
                        return false;
                    }

                    if (Peek is not { Kind: TokKind.RParen }) {
                        return false;
                    }

                    _pos++;
                    sb.Append(')');
                    return true;
                // IFERROR is told apart by its token text; every other Func token is SUM, the only
                // other name the tokenizer emits.
                case TokKind.Func when tk.Value.Text == "IFERROR":
                    return ParseIfError(sb);
                case TokKind.Func:
                    return ParseSum(sb);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Expects IFERROR ( expr , expr ) and re-emits it as IFERROR(first, second). Each argument
        /// is parsed into its own buffer, so sb is written only when the whole call succeeds.
        /// </summary>
        private bool ParseIfError(StringBuilder sb) {
            _pos++;
            if (Peek is not { Kind: TokKind.LParen }) {
                return false;
            }

            _pos++;
            var first = new StringBuilder();
            if (!ParseExpr(first)) {
                return false;
            }

            if (Peek is not { Kind: TokKind.Comma }) {
                return false;
            }

            _pos++;
            var second = new StringBuilder();
            if (!ParseExpr(second)) {
                return false;
            }

            if (Peek is not { Kind: TokKind.RParen }) {
                return false;
            }

            _pos++;
            sb.Append("IFERROR(").Append(first).Append(", ").Append(second).Append(')');
            return true;
        }

        /// <summary>
        /// Arguments may be ranges, expanded row by row, or any expression, and each becomes one
        /// comma-separated entry. Example: SUM(B2:B3, 5) in column B gives SUM([r2], [r3], 5), with
        /// r2 and r3 being the row ids. An empty SUM() fails because ParseExpr cannot start at ')'.
        /// </summary>
        private bool ParseSum(StringBuilder sb) {
            _pos++;
            if (Peek is not { Kind: TokKind.LParen }) {
                return false;
            }

            _pos++;
            var args = new List<string>();
            while (true) {
                // A range is detected by looking two tokens ahead; a lone reference argument falls
                // through to ParseExpr.
                if (Peek is { Kind: TokKind.CellRef } first && _pos + 1 < _tokens.Count &&
                    _tokens[_pos + 1] is { Kind: TokKind.Colon }) {
                    _pos += 2;
                    if (Peek is not { Kind: TokKind.CellRef } second) {
                        return false;
                    }

                    _pos++;
                    if (!ExpandRange(first, second, args)) {
                        return false;
                    }
                }
                else {
                    var argSb = new StringBuilder();
                    if (!ParseExpr(argSb)) {
                        return false;
                    }

                    args.Add(argSb.ToString());
                }

                if (Peek is not { Kind: TokKind.Comma }) {
                    break;
                }

                _pos++;
            }

            if (Peek is not { Kind: TokKind.RParen }) {
                return false;
            }

            _pos++;
            if (args.Count == 0) {
                return false;
            }

            sb.Append("SUM(").Append(string.Join(", ", args)).Append(')');
            return true;
        }

        /// <summary>
        /// Only single-column ranges are allowed, and row order may be reversed: B4:B2 covers rows
        /// 2 to 4. Rows whose reference cannot be emitted are skipped, and the call returns false
        /// only when args is still empty afterwards.
        /// </summary>
        private bool ExpandRange(Tok first, Tok second, List<string> args) {
            if (first.Col != second.Col) {
                return false;
            }

            var r0 = System.Math.Min(first.Row, second.Row);
            var r1 = System.Math.Max(first.Row, second.Row);
            for (var r = r0; r <= r1; r++) {
                var leaf = new Tok(TokKind.CellRef, first.Text, first.Col, r, first.Sheet);
                var argSb = new StringBuilder();
                if (EmitRef(argSb, leaf)) {
                    args.Add(argSb.ToString());
                }
            }

            return args.Count > 0;
        }

        /// <summary>
        /// Standalone ranges must be on the formula's own sheet and in one column. For example,
        /// B2:B4 becomes SUM([r2], [r3], [r4]) when B is the formula's column.
        /// </summary>
        private bool EmitRangeSum(StringBuilder sb, Tok first, Tok second) {
            if (first.Sheet != null || second.Sheet != null) {
                return false;
            }

            if (first.Col != second.Col) {
                return false;
            }

            var args = new List<string>();
            if (!ExpandRange(first, second, args)) {
                return false;
            }

            sb.Append("SUM(").Append(string.Join(", ", args)).Append(')');
            return true;
        }

        /// <summary>
        /// Same-sheet refs are resolved through ResolveCellRef if it is configured. Otherwise the
        /// row id (host row first) is combined with either the formula column or a year. Example:
        /// C7 with the formula in column B and ResolveColumnToYear(3) returning y gives YEAR(y,
        /// [id]), where id belongs to row 7.
        /// </summary>
        private bool EmitRef(StringBuilder sb, Tok cell) {
            if (cell.Sheet != null) {
                return EmitCrossSheetRef(sb, cell);
            }

            if (_ctx.ResolveCellRef != null) {
                var cref = _ctx.ResolveCellRef(cell.Col, cell.Row);
                if (string.IsNullOrEmpty(cref)) {
                    return false;
                }

                sb.Append('[').Append(cref).Append(']');
                return true;
            }

            string valravanId;
            // The host row id is used only when both FormulaCellRow and FormulaHostRowId are set;
            // otherwise the row resolver must give a non-empty id.
            if (_ctx.FormulaCellRow > 0 && cell.Row == _ctx.FormulaCellRow && !string.IsNullOrEmpty(_ctx.FormulaHostRowId)) {
                valravanId = _ctx.FormulaHostRowId;
            } else {
                valravanId = _ctx.ResolveRowToValravanId(cell.Row);
                if (string.IsNullOrEmpty(valravanId)) {
                    return false;
                }
            }

            if (cell.Col == _ctx.FormulaCellColumn) {
                sb.Append('[').Append(valravanId).Append(']');
                return true;
            }

            var year = _ctx.ResolveColumnToYear(cell.Col);
            if (year == null) {
                return false;
            }

            sb.Append("YEAR(").Append(year.Value.ToString(CultureInfo.InvariantCulture)).Append(", [")
                .Append(valravanId).Append("])");
            return true;
        }

        /// <summary>
        /// Both sheet resolvers are required. A same-column reference becomes [typeId].[rowId]; any
        /// other column needs the optional per-sheet year resolver and yields YEAR(y,
        /// [typeId].[rowId]).
        /// </summary>
        private bool EmitCrossSheetRef(StringBuilder sb, Tok cell) {
            if (_ctx.ResolveSheetNameToTypeId == null || _ctx.ResolveRowToValravanIdOnSheet == null) {
                return false;
            }

            var sheetName = cell.Sheet!;
            var sheetTypeId = _ctx.ResolveSheetNameToTypeId(sheetName);
            if (string.IsNullOrEmpty(sheetTypeId)) {
                return false;
            }

            var valravanId = _ctx.ResolveRowToValravanIdOnSheet(sheetName, cell.Row);
            if (string.IsNullOrEmpty(valravanId)) {
                return false;
            }

            if (cell.Col == _ctx.FormulaCellColumn) {
                sb.Append('[').Append(sheetTypeId).Append("].[").Append(valravanId).Append(']');
                return true;
            }

            var year = _ctx.ResolveColumnToYearOnSheet?.Invoke(sheetName, cell.Col);
            if (year == null) {
                return false;
            }

            sb.Append("YEAR(").Append(year.Value.ToString(CultureInfo.InvariantCulture)).Append(", [")
                .Append(sheetTypeId).Append("].[").Append(valravanId).Append("])");
            return true;
        }
    }
}
