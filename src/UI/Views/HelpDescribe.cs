namespace Valravan.Welvoria.UI.Views;

public static class HelpDescribe
{
}

public static class HelpDescribeMode
{
}
