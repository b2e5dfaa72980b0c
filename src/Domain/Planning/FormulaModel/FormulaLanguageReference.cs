/*
 * Supplies the in-app help for the formula language: a guide built from headed sections plus a
 * closing tip, and one documentation entry per function with syntax, description, example and
 * category. The user-facing text is in Swedish. Function names carry both the English and the
 * Swedish spellings that FormulaEvaluator accepts. FindByName lets callers fetch a single entry by
 * either spelling.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Immutable description of one formula function. NameSv is null when the function has no Swedish
/// alias, as for SUM and INPUT.
/// </summary>
public class FunctionDoc
{
    public string NameEn { get; }
    public string? NameSv { get; }
    public string Syntax { get; }
    public string Description { get; }
    public string Example { get; }
    public string Category { get; }

    public FunctionDoc(string nameEn, string? nameSv, string syntax, string description, string example, string category)
    {
        NameEn = nameEn;
        NameSv = nameSv;
        Syntax = syntax;
        Description = description;
        Example = example;
        Category = category;
    }

    /// <summary>
    /// Prefers the Swedish alias, so IF displays as OM, while SUM, which has no alias, displays as
    /// SUM.
    /// </summary>
    public string DisplayName => NameSv ?? NameEn;
    /// <summary>
    /// Shows both names only when they differ ignoring case: IF with OM gives "IF (OM)", and SUM
    /// with a null alias gives "SUM".
    /// </summary>
    public string HelpTitle => NameSv == null || string.Equals(NameSv, NameEn, StringComparison.OrdinalIgnoreCase)
        ? NameEn
        : NameEn + " (" + NameSv + ")";
}

public static class FormulaLanguageReference
{
    /// <summary>
    /// FormulaHandlingGuide does not include this title, so callers must show it separately from
    /// the guide text.
    /// </summary>
    public const string FormulaHandlingGuideTitle = "Så här hanterar du formler";

    /// <summary>
    /// Added once after all sections, separated from them by a blank line.
    /// </summary>
    public const string FormulaHandlingGuideTip =
        "Tips: klicka på ett funktionsnamn i listan till vänster för beskrivning och exempel.";

    /// <summary>
    /// One block of the guide, whose heading and body are joined by a newline when the text is
    /// assembled.
    /// </summary>
    public sealed record FormulaGuideSection(string Heading, string Body);

    /// <summary>
    /// The list order is the order the sections appear in FormulaHandlingGuide. The last section
    /// describes the decimal rule that FormulaLexer applies, where a comma separates arguments
    /// inside function parentheses and can be a decimal mark outside them.
    /// </summary>
    public static readonly IReadOnlyList<FormulaGuideSection> FormulaHandlingGuideSections =
    [
        new(
            "Var du skriver",
            "Du kan skriva formler i cellen eller i formelfältet ovanför tabellen. Börja alltid med =. Ett enkelt uttryck går bra i cellen; längre formler är oftast enklare i formelfältet, där du ser hela raden och får samma förslag medan du skriver."),
        new(
            "Namn på rader",
            "Rader refereras med namn inom hakparenteser, till exempel [Driftnetto]. Börja skriva radnamnet — när du väljer i listan sätts referensen in korrekt. För värde från en annan tabell skriver du typ.rad, till exempel balansrakning.summa_fastigheter (blir [balansrakning].[summa_fastigheter] när du valt i listan). När det finns flera AO eller vagnar använder du Summa AO respektive Summa vagnar — inte bladtypen AO eller Vagn."),
        new(
            "Förslag medan du skriver",
            "Efter = visas en lista med rader och funktioner som matchar det du skrivit. Piltangenter flyttar markeringen, Enter eller Tab infogar, Esc (eller krysset) stänger listan utan att välja."),
        new(
            "Klicka för att infoga referens",
            "När formeln är öppen kan du klicka på en annan cell i samma tabell — inklusive i Egna hjälpfält — för att sätta in en referens. Klick utanför den aktiva tabellen infogar ingen referens."),
        new(
            "Kort om skrivregler",
            "Formel börjar med =.\n" +
            "Operatorer: + - * /   och jämförelser: > < >= <= = <>\n" +
            "Decimal: punkt (1.5) eller komma (1,5).\n" +
            "Inuti funktioner är komma avskiljare mellan argument — använd då punkt för decimal, till exempel SUM(1.5, 2).")
    ];

    /// <summary>
    /// Rebuilt on every read. Each section becomes its heading, a newline and its body; sections
    /// are separated by a blank line, and the tip follows after one more.
    /// </summary>
    public static string FormulaHandlingGuide =>
        string.Join(
            "\n\n",
            FormulaHandlingGuideSections.Select(s => s.Heading + "\n" + s.Body))
        + "\n\n" + FormulaHandlingGuideTip;

    /// <summary>
    /// Returns exactly the FormulaHandlingGuide text under a second name.
    /// </summary>
    public static string SyntaxReference => FormulaHandlingGuide;

    /// <summary>
    /// FindByName searches these entries in list order, and Category groups them under four
    /// distinct values. The descriptions match the evaluator's behaviour, for example IF's non-zero
    /// test and PREV() returning the previous-year input. SETTING, SUM_GROUP and AGGREGATE are
    /// evaluated by FormulaEvaluator but have no entry here, so FindByName returns null for them.
    /// </summary>
    public static readonly IReadOnlyList<FunctionDoc> Functions =
    [
        new FunctionDoc(
            nameEn: "IF",
            nameSv: "OM",
            syntax: "IF(villkor, sant_värde, falskt_värde)",
            description: "Väljer mellan två värden beroende på om ett villkor stämmer. Fungerar som IF i Excel: är villkoret sant får du det första värdet, annars det andra. Villkoret räknas som sant när resultatet skiljer sig från noll.",
            example: "=IF([Driftnetto] > 0, [Driftnetto], 0)",
            category: "Villkor"),
        new FunctionDoc(
            nameEn: "IFERROR",
            nameSv: "OMFEL",
            syntax: "IFERROR(uttryck, fallback)",
            description: "Beräknar ett uttryck och ger dig ett reservvärde om något går fel — till exempel division med noll eller en saknad radreferens. Motsvarar IFERROR i Excel och är bra när du vill undvika felmarkeringar i resultatet.",
            example: "=IFERROR([Driftnetto] / [Summa yta], 0)",
            category: "Villkor"),
        new FunctionDoc(
            nameEn: "PREV",
            nameSv: "FÖREGÅENDE",
            syntax: "PREV([rad])  eller  PREV()",
            description: "Hämtar värdet från föregående år. Med radnamn: det värdet på den raden året innan. Utan argument: föregående års inmatning i just den cell du redigerar. Används ofta för IB/UB-kedjor och rullande värden.",
            example: "=PREV([Skuld UB])",
            category: "Tid"),
        new FunctionDoc(
            nameEn: "YEAR",
            nameSv: "ÅR",
            syntax: "YEAR(årtal, [rad])",
            description: "Hämtar värdet för en rad ett valt kalenderår. Använd när du behöver jämföra med eller låsa mot ett specifikt år — inte bara året före. Andra argumentet ska vara en radreferens med hakparenteser.",
            example: "=YEAR(2024, [bostadsintakter])",
            category: "Tid"),
        new FunctionDoc(
            nameEn: "PLAN_YEAR",
            nameSv: "PLAN_ÅR",
            syntax: "PLAN_YEAR()",
            description: "Ger kalenderåret för den kolumn som beräknas just nu. Används ofta tillsammans med PLAN_FIRST_YEAR för att skilja basåret från senare prognosår.",
            example: "=IF(PLAN_YEAR() = PLAN_FIRST_YEAR(), 0, PREV([ub]))",
            category: "Tid"),
        new FunctionDoc(
            nameEn: "PLAN_FIRST_YEAR",
            nameSv: "PLAN_STARTÅR",
            syntax: "PLAN_FIRST_YEAR()",
            description: "Ger planens startår (första budgetåret). Tillsammans med PLAN_YEAR kan du styra vad som ska gälla bara i basåret respektive i senare år.",
            example: "=IF(PLAN_YEAR() = PLAN_FIRST_YEAR(), [ib], PREV())",
            category: "Tid"),
        new FunctionDoc(
            nameEn: "SUM_YEARS",
            nameSv: "SUMMERA_ÅR",
            syntax: "SUM_YEARS([rad])",
            description: "Summerar radens värde över alla år i planen. Motsvarar ungefär totalsumman över årskolumnerna — praktiskt när du vill lägga hela planperioden i en cell (t.ex. i basåret).",
            example: "=IF(PLAN_YEAR() = PLAN_FIRST_YEAR(), SUM_YEARS([overblick].[nettoinvestering_nybygg]), 0)",
            category: "Tid"),
        new FunctionDoc(
            nameEn: "SUM",
            nameSv: null,
            syntax: "SUM(a, b, ...)",
            description: "Summerar alla argument du anger. Fungerar som SUM i Excel — lägg till så många tal eller radreferenser du behöver.",
            example: "=SUM([Underhåll], [Lägenhetsunderhåll])",
            category: "Matematik"),
        new FunctionDoc(
            nameEn: "INPUT",
            nameSv: null,
            syntax: "INPUT()",
            description: "Ger det numeriska värde som är inmatat i cellen. Används i formler när du vill utgå från det du själv har skrivit in, snarare än ett beräknat resultat från en annan rad.",
            example: "=INPUT() * 1.02",
            category: "Cellvärde"),
        new FunctionDoc(
            nameEn: "START_INPUT",
            nameSv: null,
            syntax: "START_INPUT()",
            description: "Ger basårscellens råa inmatning. På vagn används det ofta för kr/kvm-värdet i startåret, som sedan kan räknas upp över prognosåren.",
            example: "=START_INPUT() * (1 + RATE_PCT())",
            category: "Cellvärde"),
        new FunctionDoc(
            nameEn: "PREV_INPUT",
            nameSv: null,
            syntax: "PREV_INPUT()",
            description: "Ger föregående års inmatningsvärde för samma cell. Praktiskt när du bygger vidare på det du matade in året innan, utan att hämta hela radens beräknade resultat.",
            example: "=PREV_INPUT() * (1 + RATE_PCT())",
            category: "Cellvärde"),
        new FunctionDoc(
            nameEn: "RATE_PCT",
            nameSv: null,
            syntax: "RATE_PCT()",
            description: "Ger procentvärdet från den procentkurva som är kopplad till aktuell rad och år (t.ex. hyres- eller kostnadsutveckling). Används ofta för att räkna upp en inmatning.",
            example: "=PREV_INPUT() * (1 + RATE_PCT())",
            category: "Cellvärde")
    ];

    public static FunctionDoc? FindByName(string name)
    {
        // Matching ignores case against both the English and the Swedish name, so "om", "If" and
        // "IF" all find the IF entry. The first match wins, and null means there is no entry.
        var upper = name.ToUpperInvariant();
        return Functions.FirstOrDefault(f =>
            string.Equals(f.NameEn, upper, StringComparison.OrdinalIgnoreCase)
            || f.NameSv != null && string.Equals(f.NameSv, upper, StringComparison.OrdinalIgnoreCase));
    }
}
