namespace Valravan.Welvoria.Services.Help;

/// <summary>
/// Aktivt kontext för aktuell dialog (ner i en dialog = "nu" i hjälp).
/// </summary>
public static class HelpActiveContextPolicy
{
    public static string Resolve(
        bool hasPlan,
        bool showInvestmentParametersWindow,
        bool showVagnSidePanel)
    {
        // Order sets precedence: the parameters window beats the side panel, and either one beats
        // the empty-plan context.
        if (showInvestmentParametersWindow)
            return "Window.Investeringsparametrar";

        if (showVagnSidePanel)
            return "Panel.Vagn";

        if (!hasPlan)
            return "Startup.EmptyPlan";

        return "Help.General";
    }
}
