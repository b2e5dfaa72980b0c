using System.Collections.Generic;
using System.Linq;

namespace Valravan.Welvoria.UI.Formatting;

/// <summary>Månadsnamn på svenska (t.ex. tooltips i favoriter / jämförelse).</summary>
public static class SwedishMonthNames
{
    /// <summary>
    /// Index 0 is empty so that a month number is used directly as the index.
    /// </summary>
    private static readonly string[] Names =
    {
        "", "januari", "februari", "mars", "april", "maj", "juni",
        "juli", "augusti", "september", "oktober", "november", "december"
    };

    /// <summary>Månaderna 1–12 med samma texter som <see cref="Format"/>.</summary>
    public static IReadOnlyList<MonthNameOption> AllOptions { get; } =
        Enumerable.Range(1, 12)
            .Select(m => new MonthNameOption(m, Names[m]))
            .ToList();

    /// <summary>
    /// Months outside 1–12 give "?" instead of throwing.
    /// </summary>
    public static string Format(int month) => month is >= 1 and <= 12 ? Names[month] : "?";
}

/// <summary>En månad med nummer och namn; visas med sitt namn.</summary>
public sealed record MonthNameOption(int Number, string Name)
{
    /// <summary>
    /// The name is returned so that lists and combo boxes show it without a template.
    /// </summary>
    public override string ToString() => Name;
}
