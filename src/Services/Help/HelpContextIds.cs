/*
 * String constants used as help context keys, each in dotted Category.Name form.
 */
namespace Valravan.Welvoria.Services.Help;

public static class HelpContextIds
{
    public const string StartupEmptyPlan = "Startup.EmptyPlan";
    public const string HelpGeneral = "Help.General";
    public const string PanelVagn = "Panel.Vagn";
    public const string WindowInvesteringsparametrar = "Window.Investeringsparametrar";
}
