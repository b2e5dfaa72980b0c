namespace Valravan.Welvoria.UI.Views;

public static class VagnBaseYearColumnHeader
{
}
