using System.Diagnostics.CodeAnalysis;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Parsar fritt formeluttryck (utan radkoder) för användarblock.</summary>
public static class UserCellFormula
{
    /// <summary>True om råtext efter eventuell inledande '=' är en giltig formel med minst en operator, parentes eller funktionsanrop (inte bara ett tal).</summary>
    public static bool TryGetExpression(string? raw, [NotNullWhen(true)] out string? expression)
    {
        expression = null;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        var t = raw.Trim();
        string body;
        if (t.StartsWith('='))
        {
            body = t[1..].Trim();
        }
        else
        {
            body = t;
        }

        if (string.IsNullOrEmpty(body))
            return false;
        // Without brackets, text the value parser accepts (for example a number) is not a formula.
        // Only text it rejects is tried as a formula.
        if (!body.Contains('[') && !body.Contains(']'))
        {
            var cv = CellValue.FromInput(body);
            if (cv.Error == CellError.None)
                return false;
        }

        try
        {
            FormulaParser.Parse(body);
            // Stored without the leading '='.
            expression = body;
            return true;
        }
        catch (FormulaParseException)
        {
            return false;
        }
    }

    /// <summary>
    /// Validerar formelsyntax för ett cell-värde som börjar med '='.
    /// Returnerar null om formeln är giltig, annars ett felmeddelande.
    /// </summary>
    public static string? ValidateSyntax(string? raw)
    {
        // Blank input and a lone "=" count as valid.
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var t = raw.Trim();
        string body;
        if (t.StartsWith('='))
            body = t[1..].Trim();
        else
            body = t;

        if (string.IsNullOrEmpty(body))
            return null;
        // Text utan [, ] eller '='-prefix är värden — inte formler
        if (!body.Contains('[') && !body.Contains(']') && !t.StartsWith('='))
            return null;
        // With '=' but no brackets, a plain value such as "=5" passes without error.
        if (!body.Contains('[') && !body.Contains(']'))
        {
            var cv = CellValue.FromInput(body);
            if (cv.Error == CellError.None)
                return null;
        }

        try
        {
            FormulaParser.Parse(body);
            return null;
        }
        catch (FormulaParseException ex)
        {
            return ex.Message;
        }
    }
}
