/*
 * Shapes the help manifest YAML read by HelpManifestService: a version, the handbook file names
 * with their defaults, and topics that each name an anchor and the context ids that open them.
 * Topic.Anchor is settable because validation rewrites it.
 */
namespace Valravan.Welvoria.Services.Help;

public sealed class HelpManifest
{
    public int Version { get; set; } = 1;
    public HelpHandbook Handbook { get; set; } = new();
    public List<HelpTopic> Topics { get; set; } = new();
}

public sealed class HelpHandbook
{
    public string Type { get; set; } = "html";
    public string HtmlFile { get; set; } = "lathund.html";
    public string ThemeCssFile { get; set; } = "help-theme.css";
    public string PdfFile { get; set; } = "lathund.pdf";
}

public sealed class HelpTopic
{
    public string? VideoUrl { get; set; }
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Anchor { get; set; } = "";
    public List<string> Contexts { get; set; } = new();
}
