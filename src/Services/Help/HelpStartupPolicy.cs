namespace Valravan.Welvoria.Services.Help;

/// <summary>
/// Startläge för hjälpfönstret när det öppnats utan särskild <c>contextId</c>.
/// </summary>
public static class HelpStartupPolicy
{
    public const string KomIgångTopicId = "kom-igang";

    /// <summary>
    /// Visa startlänken när platshållaren för tomt innehåll visas och inget dokument laddas.
    /// </summary>
    public static bool ShouldShowEmptyStartHelpLink(bool showsEmptyContentPlaceholder, bool isDocumentLoading)
        => showsEmptyContentPlaceholder && !isDocumentLoading;
}
