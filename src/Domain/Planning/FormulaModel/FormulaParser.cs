using System.Collections.Generic;
using System.Globalization;
using System;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel
{
    /// <summary>
    /// Uzel stromu AST formule.
    /// </summary>
    public abstract record AstNode;

    /// <summary>
    /// Ciselna konstanta.
    /// </summary>
    public record NumberNode(double Value) : AstNode;

    /// <summary>
    /// Odkaz na radek, volitelne s listem (zapis list.radek).
    /// </summary>
    public record RowRefNode(string RowId, string SheetId = null) : AstNode;

    /// <summary>
    /// Binarni operace (aritmeticka nebo porovnani).
    /// </summary>
    public record BinaryNode(AstNode Left, string Op, AstNode Right) : AstNode;

    /// <summary>
    /// Unarni minus.
    /// </summary>
    public record UnaryMinusNode(AstNode Operand) : AstNode;

    /// <summary>
    /// Volani funkce s argumenty oddelenymi carkami.
    /// </summary>
    public record FuncCallNode(string Name, List<AstNode> Args) : AstNode;

    /// <summary>
    /// Parser formuli nad tokeny z lexeru (precedencni rozklad).
    /// </summary>
    public class FormulaParser
    {
        private readonly List<Token> _tokens;
        private int _pos;

        public FormulaParser(List<Token> tokens)
        {
            _tokens = tokens;
            _pos = 0;
        }

        public static AstNode Parse(string formula)
        {
            FormulaParser parser = new FormulaParser(new FormulaLexer(formula).Tokenize());
            AstNode result = parser.ParseExpression(0);
            if (parser._pos < parser._tokens.Count)
            {
                Token rest = parser.Current;
                if (rest.Type == TokenType.RParen || rest.Type == TokenType.Comma
                    || rest.Type == TokenType.Number || rest.Type == TokenType.RowRef
                    || rest.Type == TokenType.Func || rest.Type == TokenType.LParen)
                    throw new FormulaParseException($"Unexpected token {rest.Type} ('{rest.Value}') at position {rest.Position}");
            }
            return result;
        }

        private Token Current
        {
            get
            {
                // Past the end, the last token is returned again instead of throwing, so the token
                // list must not be empty.
                if (_pos >= _tokens.Count)
                    return _tokens[_tokens.Count - 1];
                return _tokens[_pos];
            }
        }

        private Token Advance()
        {
            Token token = Current;
            _pos++;
            return token;
        }

        private Token Expect(TokenType type)
        {
            if (Current.Type != type)
                throw new FormulaParseException($"Expected {type} but got {Current.Type} ('{Current.Value}') at position {Current.Position}");
            return Advance();
        }

        /// <summary>
        /// Precedence climbing: only operators binding at least as tightly as minPrecedence are
        /// taken here; looser ones are left for the caller.
        /// </summary>
        public AstNode ParseExpression(int minPrecedence)
        {
            AstNode left = ParseAtom();
            while (true)
            {
                Token token = Current;
                if (token.Type != TokenType.Operator && token.Type != TokenType.Comparison)
                    break;
                int precedence = GetPrecedence(token.Value);
                if (precedence < minPrecedence)
                    break;
                Advance();
                // Parsing the right side at precedence + 1 makes equal-precedence operators
                // left-associative, so 8-3-2 becomes (8-3)-2 = 3, not 8-(3-2) = 7.
                AstNode right = ParseExpression(precedence + 1);
                left = new BinaryNode(left, token.Value, right);
            }
            return left;
        }

        private AstNode ParseAtom()
        {
            Token token = Current;
            if (token.Type == TokenType.Number)
            {
                Advance();
                // Invariant culture keeps '.' as the decimal separator whatever the user's locale
                // is.
                return new NumberNode(double.Parse(token.Value, CultureInfo.InvariantCulture));
            }
            if (token.Type == TokenType.RowRef)
            {
                Advance();
                // Only the first dot splits, so "s.r.x" gives sheet "s" and row "r.x"; a token
                // without a dot is a row on no named sheet.
                string[] parts = token.Value.Split('.', 2, StringSplitOptions.None);
                if (parts.Length == 2)
                    return new RowRefNode(parts[1], parts[0]);
                return new RowRefNode(parts[0], null);
            }
            if (token.Type == TokenType.Func)
            {
                string name = token.Value;
                Advance();
                // A function name without '(' becomes a call with no arguments.
                if (Current.Type != TokenType.LParen)
                    return new FuncCallNode(name, new List<AstNode>());
                Expect(TokenType.LParen);
                List<AstNode> args = new List<AstNode>();
                if (Current.Type != TokenType.RParen)
                {
                    args.Add(ParseExpression(0));
                    while (Current.Type == TokenType.Comma)
                    {
                        Advance();
                        args.Add(ParseExpression(0));
                    }
                }
                Expect(TokenType.RParen);
                return new FuncCallNode(name, args);
            }
            if (token.Type == TokenType.LParen)
            {
                Advance();
                AstNode inner = ParseExpression(0);
                Expect(TokenType.RParen);
                return inner;
            }
            if (token.Type == TokenType.Operator && token.Value == "-")
            {
                Advance();
                // Unary minus wraps only the next atom, so it binds tighter than any binary
                // operator: -2*3 is (-2)*3, and "--x" nests twice.
                return new UnaryMinusNode(ParseAtom());
            }
            throw new FormulaParseException($"Unexpected token {token.Type} ('{token.Value}') at position {token.Position}");
        }

        private static int GetPrecedence(string op)
        {
            switch (op)
            {
                case ">=":
                case "<=":
                case "<>":
                case "<":
                case "=":
                case ">":
                    return 1;
                case "+":
                case "-":
                    return 2;
                case "*":
                case "/":
                    return 3;
                // Unlisted operators get 0, the loosest level, so they are combined only at the
                // top level or directly inside parentheses or arguments.
                default:
                    return 0;
            }
        }
    }

    public class FormulaParseException : Exception
    {
        public FormulaParseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Logika vkladani odkazu na kliknuty radek do rozpracovane formule (PointMode):
    /// je-li pred kurzorem misto, kam se ocekava dalsi operand, vrati se text odkazu
    /// k vlozeni; jinak volajici pouzije sve puvodni chovani.
    /// </summary>
    public static class FormulaPointMode
    {
        /// <summary>
        /// Je-li <paramref name="caretIndex"/> v <paramref name="text"/> formule na pozici,
        /// kam syntakticky patri dalsi operand (po operatoru, zavorce, carce), nastavi
        /// <paramref name="insertText"/> na referencni formu kliknuteho radku. Stoji-li pred
        /// kurzorem '[', doplni se jen id bunky a ']'. Je-li formula bez znaku rovnosti ("=")
        /// na zacatku nebo pred kurzorem stoji jiny znak, vraci false.
        /// </summary>
        /// <param name="formulaYear">Rok, pro ktery se formule edituje.</param>
        /// <param name="clickedYear">Rok, do ktereho patri kliknuty radek; je-li jeden z roku
        /// neznamy, pouzije se tvar [cellId].</param>
        public static bool TryBuildReferenceInsert(string text, int caretIndex, string cellId,
            out string insertText, int? formulaYear = null, int? clickedYear = null)
        {
            insertText = "";
            if (string.IsNullOrEmpty(cellId))
                return false;
            if (string.IsNullOrEmpty(text))
                return false;
            // Leading whitespace before the '=' is ignored.
            if (!text.TrimStart().StartsWith('='))
                return false;
            // An out-of-range caret is clamped to the start or end of the text instead of failing.
            if (caretIndex < 0)
                caretIndex = 0;
            if (caretIndex > text.Length)
                caretIndex = text.Length;
            // Trailing spaces are dropped, so in "=a + |" the character before the caret counts as
            // '+'.
            string before = text.Substring(0, caretIndex).TrimEnd();
            if (before.Length == 0)
                return false;
            char prev = before[before.Length - 1];
            // After '[' the caller has already opened a reference, so only the id and the closing
            // bracket are added, with no year form.
            if (prev == '[')
            {
                insertText = cellId + "]";
                return true;
            }
            if (prev == '=' || AcceptsOperandAfter(prev))
            {
                insertText = BuildYearAwareReference(cellId, formulaYear, clickedYear);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tvar reference podle roku: [cellId] pro stejny nebo neznamy rok,
        /// PREV([cellId]) pro predchozi rok, jinak YEAR(rok, [cellId]).
        /// </summary>
        public static string BuildYearAwareReference(string cellId, int? formulaYear,
            int? clickedYear)
        {
            // With no cell id nothing can be referenced, so the result is empty.
            if (string.IsNullOrEmpty(cellId))
                return "";
            if (formulaYear == null || clickedYear == null)
                return "[" + cellId + "]";
            if (clickedYear.Value == formulaYear.Value)
                return "[" + cellId + "]";
            // Only the year directly before counts as prior: with formula year 10, clicked 9 gives
            // PREV([c]), while 8 or 11 gives YEAR(8, [c]) or YEAR(11, [c]).
            if (clickedYear.Value == formulaYear.Value - 1)
                return "PREV([" + cellId + "])";
            return "YEAR(" + clickedYear.Value + ", [" + cellId + "])";
        }

        /// <summary>
        /// Za timto znakem muze bezprostredne nasledovat dalsi operand.
        /// Znak '[' se osetruje zvlast.
        /// </summary>
        private static bool AcceptsOperandAfter(char c)
        {
            // These characters end a term or open a group or an argument, so a new operand can
            // follow directly.
            switch (c)
            {
                case '+':
                case '-':
                case '*':
                case '/':
                case '^':
                case '(':
                case ',':
                case '=':
                case '<':
                case '>':
                case '&':
                case '%':
                    return true;
            }
            return false;
        }
    }
}
