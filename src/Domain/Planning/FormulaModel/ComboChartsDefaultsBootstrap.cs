/*
 * Appends the default combo charts from the YAML resource embedded in this assembly to a plan's
 * chart list. If the resource is missing, or none of its charts survive deserialization, the plan
 * is left unchanged. Existing charts are neither checked for duplicates nor replaced, so each call
 * adds another copy of every default chart.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class ComboChartsDefaultsBootstrap
{
    internal const string ResourceName = "Valravan.Welvoria.Domain.Planning.formula_model.default_combo_charts.yaml";

    public static void EnsureDefaults(PlanState plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        using var stream = (Assembly.GetAssembly(typeof(ComboChartsDefaultsBootstrap))
                               ?? throw new InvalidOperationException("Assembly not found."))
                               .GetManifestResourceStream(ResourceName);
        // A missing resource is not an error here: the plan simply gets no defaults.
        if (stream is null) return;
        var charts = ComboChartsYamlSerializer.DeserializeCharts(ReadToEndUtf8(stream));
        if (charts.Count == 0) return;

        // New charts continue numbering after the existing ones: with 3 charts already present,
        // the defaults get SortOrder 3, 4, 5…
        int nextSortOrder = plan.Charts.Count;
        for (int i = 0; i < charts.Count; i++)
        {
            var chart = charts[i];
            chart.SortOrder = nextSortOrder + i;
            plan.Charts.Add(chart);
        }
    }

    private static string ReadToEndUtf8(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
