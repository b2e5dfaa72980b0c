/*
 * Loads the shipped help manifest and a temporary one. The tests check validation, lookup by
 * context and by click map, and the fallback used when an anchor is missing from the HTML.
 */
using Valravan.Welvoria.Services.Help;
using Xunit;

namespace Valravan.Welvoria.Tests;

public class HelpTests
{
    /// <summary>
    /// Resolved from the test output directory, so the manifest must be copied there with the
    /// build.
    /// </summary>
    private static readonly string ShippedManifest =
        Path.Combine(AppContext.BaseDirectory, "Assets", "Help", "help-manifest.v1.yaml");

    [Fact]
    public void ShippedManifest_LoadsWithoutErrors_AndEveryContextResolvesToItsTopic()
    {
        var catalog = HelpCatalog.TryLoad(ShippedManifest);

        Assert.NotNull(catalog);
        Assert.Empty(catalog!.LoadResult.Errors);
        Assert.Empty(catalog.LoadResult.Warnings);
        Assert.True(File.Exists(catalog.PdfPath));
        Assert.NotNull(catalog.FindTopicById(HelpStartupPolicy.KomIgångTopicId));
        foreach (var context in new[]
                 {
                     HelpContextIds.StartupEmptyPlan, HelpContextIds.HelpGeneral,
                     HelpContextIds.PanelVagn, HelpContextIds.WindowInvesteringsparametrar,
                     HelpActiveContextPolicy.Resolve(hasPlan: true, showInvestmentParametersWindow: true, showVagnSidePanel: false),
                 })
        {
            Assert.NotNull(catalog.FindTopicByContext(context));
        }

        // The click map resolves the key kom-igång to the anchor kom-igang, spelled without the å.
        var describeTarget = catalog.ClickMap.Resolve(new[] { "kom-igång" });
        Assert.Equal("kom-igang", describeTarget?.Anchor);
    }

    [Fact]
    public void AnchorMissingFromHtml_IsReportedAsWarning_AndFallsBackToFirstHeading()
    {
        var dir = Directory.CreateTempSubdirectory("welvoria-help").FullName;
        File.WriteAllText(Path.Combine(dir, "lathund.html"), "<h1 id=\"forsta\">Första</h1><h1 id=\"andra\">Andra</h1>");
        var manifestPath = Path.Combine(dir, "help-manifest.v1.yaml");
        // The manifest names an anchor that the lathund.html beside it does not contain.
        File.WriteAllText(manifestPath, "topics:\n  - id: t\n    anchor: saknas\n    contexts: [Help.General]\n");

        var result = new HelpManifestService().LoadAndValidate(manifestPath);

        Assert.Empty(result.Errors);
        Assert.Contains(result.Warnings, w => w.Contains("'saknas' not found"));
        // Loading still succeeds, with a warning, and the topic's anchor falls back to the first
        // heading id in the HTML, forsta.
        Assert.Equal("forsta", result.Manifest!.Topics[0].Anchor);

        // Once the HTML file beside the manifest is gone, TryLoad gives null instead of a catalog.
        File.Delete(Path.Combine(dir, "lathund.html"));
        Assert.Null(HelpCatalog.TryLoad(manifestPath));
    }
}
