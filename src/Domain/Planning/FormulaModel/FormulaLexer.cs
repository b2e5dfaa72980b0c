/*
 * Splits formula text into tokens for the parser: numbers, bracketed row references, arithmetic
 * operators, comparisons, parentheses, commas and identifiers, followed by a final Eof token.
 * Tokenize walks the text once and dispatches on the current character to small readers that
 * advance the shared position. A running parenthesis depth lets ReadNumber treat a comma as a
 * decimal mark only outside parentheses. Each token records the offset where it starts.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public enum TokenType
{
    Number,
    RowRef,
    Operator,
    Comparison,
    LParen,
    RParen,
    Comma,
    Func,
    Eof
}

public readonly record struct Token(TokenType Type, string Value, int Position);

public class FormulaLexer
{
    private readonly string _input;
    private int _pos;
    /// <summary>
    /// Counts the '(' characters not yet closed. It never drops below zero, because a surplus ')'
    /// leaves it unchanged.
    /// </summary>
    private int _parenDepth;

    public FormulaLexer(string input)
    {
        // A null input is treated as empty and produces only the Eof token.
        _input = input ?? "";
        _pos = 0;
    }

    public List<Token> Tokenize()
    {
        var tokens = new List<Token>();
        while (_pos < _input.Length)
        {
            var c = _input[_pos];
            if (char.IsWhiteSpace(c))
            {
                _pos++;
                continue;
            }

            if (c == '[')
            {
                tokens.Add(ReadRowRef());
                continue;
            }

            // A leading dot starts a number only when a digit follows, so ".5" is read as a
            // number.
            if (char.IsDigit(c) || (c == '.' && _pos + 1 < _input.Length && char.IsDigit(_input[_pos + 1])))
            {
                tokens.Add(ReadNumber());
                continue;
            }

            if (c is '+' or '-' or '*' or '/')
            {
                tokens.Add(new Token(TokenType.Operator, c.ToString(), _pos));
                _pos++;
                continue;
            }

            // The pairs ">=", "<=" and "<>" each form one token, while "><" becomes two separate
            // tokens.
            if (c is '>' or '<')
            {
                var start = _pos;
                _pos++;
                if (_pos < _input.Length && _input[_pos] == '=')
                {
                    _pos++;
                    tokens.Add(new Token(TokenType.Comparison, _input.Substring(start, 2), start));
                }
                else if (c == '<' && _pos < _input.Length && _input[_pos] == '>')
                {
                    _pos++;
                    tokens.Add(new Token(TokenType.Comparison, "<>", start));
                }
                else
                {
                    tokens.Add(new Token(TokenType.Comparison, c.ToString(), start));
                }
                continue;
            }

            // Every '=' becomes a comparison token, including one at the very start of the
            // formula.
            if (c is '=')
            {
                tokens.Add(new Token(TokenType.Comparison, "=", _pos));
                _pos++;
                continue;
            }

            if (c == '(')
            {
                tokens.Add(new Token(TokenType.LParen, "(", _pos));
                _parenDepth++;
                _pos++;
                continue;
            }
            if (c == ')')
            {
                if (_parenDepth > 0) _parenDepth--;
                tokens.Add(new Token(TokenType.RParen, ")", _pos));
                _pos++;
                continue;
            }
            if (c == ',')
            {
                tokens.Add(new Token(TokenType.Comma, ",", _pos));
                _pos++;
                continue;
            }

            // An identifier becomes a Func token whether or not a parenthesis follows it.
            if (char.IsLetter(c) || c == '_' || c is 'Ö' or 'Ä' or 'Å' or 'ö' or 'ä' or 'å')
            {
                tokens.Add(ReadIdentifier());
                continue;
            }

            // Any other character is skipped without producing a token.
            _pos++;
        }

        tokens.Add(new Token(TokenType.Eof, "", _pos));
        return tokens;
    }

    private Token ReadRowRef()
    {
        var start = _pos;
        _pos++;
        var rowStart = _pos;
        while (_pos < _input.Length && _input[_pos] != ']')
            _pos++;
        // An unclosed bracket takes the rest of the text as the row id.
        var rowId = _input[rowStart.._pos];
        if (_pos < _input.Length) _pos++;

        // "[sheet].[row]" becomes one token with the value "sheet.row". A dot that is not followed
        // by '[' is consumed, and only the first name is returned.
        if (_pos < _input.Length && _input[_pos] == '.')
        {
            _pos++;
            if (_pos < _input.Length && _input[_pos] == '[')
            {
                _pos++;
                var secondStart = _pos;
                while (_pos < _input.Length && _input[_pos] != ']')
                    _pos++;
                var second = _input[secondStart.._pos];
                if (_pos < _input.Length) _pos++;
                return new Token(TokenType.RowRef, rowId + "." + second, start);
            }
        }

        return new Token(TokenType.RowRef, rowId, start);
    }

    private Token ReadNumber()
    {
        var start = _pos;
        while (_pos < _input.Length && char.IsDigit(_input[_pos])) _pos++;
        // At depth 0 the text "1,5" reads as 1.5, but inside SUM(1,5) the comma stays a separator
        // and produces two numbers. A comma in a number is rewritten as a dot in the token value.
        if (_pos < _input.Length && _input[_pos] == '.')
        {
            _pos++;
            while (_pos < _input.Length && char.IsDigit(_input[_pos])) _pos++;
        }
        else if (_parenDepth == 0 && _pos < _input.Length && _input[_pos] == ','
                 && _pos + 1 < _input.Length && char.IsDigit(_input[_pos + 1]))
        {
            _pos++;
            while (_pos < _input.Length && char.IsDigit(_input[_pos])) _pos++;
        }

        var raw = _input[start.._pos];
        return new Token(TokenType.Number, raw.Replace(',', '.'), start);
    }

    private Token ReadIdentifier()
    {
        var start = _pos;
        while (_pos < _input.Length && (char.IsLetterOrDigit(_input[_pos]) || _input[_pos] == '_'))
            _pos++;
        return new Token(TokenType.Func, _input[start.._pos], start);
    }
}
