/*
 * Converts combo charts between ChartDefinition and a snake_case YAML format used for the embedded
 * defaults and for exports. Export writes only Combo-kind charts plus a comment header. Import
 * rebuilds ChartDefinition objects, silently dropping or defaulting anything it cannot use instead
 * of failing. A round trip does not keep Id or SortOrder: import assigns a new GUID, and callers
 * such as the bootstrap set the order.
 */
using System.Text;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Top-level YAML document; Version is written as 1 on export but is not checked on import.
/// </summary>
public sealed class ComboChartsYamlRoot
{
    public int Version { get; set; } = 1;
    public List<ComboChartsYamlChart> Charts { get; set; } = new();
}

/// <summary>Wire format for a combo chart inside embedded default YAML and exports.</summary>
public sealed class ComboChartsYamlChart
{
    public string Name { get; set; } = "";
    public string ChartType { get; set; } = "Bar";
    public string Kind { get; set; } = nameof(ChartKind.Combo);
    public List<string> ScenarioIds { get; set; } = new();
    public List<ComboChartsYamlRow> Rows { get; set; } = new();
}

public sealed class ComboChartsYamlRow
{
    public string SheetId { get; set; } = "";
    public string RowId { get; set; } = "";
    public string? SeriesRubrik { get; set; }
    public string SeriesChartType { get; set; } = "Bar";
    public string Axis { get; set; } = nameof(ChartAxis.Left);
}

public static class ComboChartsYamlSerializer
{
    /// <summary>
    /// Underscored naming maps keys such as sheet_id or scenario_ids onto these properties; unknown
    /// keys are ignored rather than rejected.
    /// </summary>
    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .Build();

    public static string SerializeComboCharts(IReadOnlyList<ChartDefinition> charts)
    {
        // Charts of any other kind are left out of the export.
        var combos = charts.Where(c => c.Kind == ChartKind.Combo).ToList();
        var root = new ComboChartsYamlRoot
        {
            Version = 1,
            Charts = combos.Select(ToYamlChart).ToList(),
        };
        var body = Serializer.Serialize(root);
        var sb = new StringBuilder();
        // These lines are YAML comments, so the deserializer skips them when the export is read
        // back.
        sb.AppendLine("# Valravan — exporterade kombinationsdiagram. Utvecklarresurs: kopiera innehåll till");
        sb.AppendLine("# Domain/Planning/formula_model/default_combo_charts.yaml om du vill skicka med standarddiagram i nya .valravan2-filer.");
        sb.AppendLine(body);
        return sb.ToString();
    }

    public static IReadOnlyList<ChartDefinition> DeserializeCharts(string yaml)
    {
        // An empty document deserializes to null and is treated as having no charts.
        var root = Deserializer.Deserialize<ComboChartsYamlRoot>(yaml) ?? new ComboChartsYamlRoot();
        var results = new List<ChartDefinition>();
        foreach (var c in root.Charts)
        {
            // A blank kind is accepted as Combo. Any other value must parse (ignoring case) to
            // Combo, or the whole chart is skipped.
            if (!string.IsNullOrWhiteSpace(c.Kind) &&
                !(Enum.TryParse<ChartKind>(c.Kind, ignoreCase: true, out var kind) && kind == ChartKind.Combo))
                continue;
            if (c.Rows.Count == 0) continue;
            // An unrecognized chart type falls back to Bar rather than rejecting the chart.
            var ct = Enum.TryParse<ChartType>(c.ChartType, ignoreCase: true, out var parsed) ? parsed : ChartType.Bar;
            var def = new ChartDefinition
            {
                Id = Guid.NewGuid().ToString(),
                Name = c.Name ?? "",
                ChartType = ct,
                Kind = ChartKind.Combo,
                ScenarioIds = c.ScenarioIds?.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()).ToList()
                              ?? new List<string>(),
            };
            foreach (var row in c.Rows)
            {
                // Rows missing a sheet or row id are dropped one by one. The series type and axis
                // fall back to Bar and Left.
                if (string.IsNullOrWhiteSpace(row.SheetId) || string.IsNullOrWhiteSpace(row.RowId)) continue;
                var st = Enum.TryParse<ChartType>(row.SeriesChartType, ignoreCase: true, out var srt) ? srt : ChartType.Bar;
                var ax = Enum.TryParse<ChartAxis>(row.Axis, ignoreCase: true, out var axp) ? axp : ChartAxis.Left;
                def.RowReferences.Add(new ChartRowReference
                {
                    SheetId = row.SheetId.Trim(),
                    RowId = row.RowId.Trim(),
                    SeriesChartType = st,
                    Axis = ax,
                    SeriesRubrik = string.IsNullOrWhiteSpace(row.SeriesRubrik) ? null : row.SeriesRubrik.Trim(),
                });
            }
            // A chart is kept only if at least one row survived: a chart whose rows all lack ids
            // disappears, just like one with an empty row list.
            if (def.RowReferences.Count > 0) results.Add(def);
        }
        return results;
    }

    /// <summary>
    /// Enums are written by name. A whitespace-only series title is written as null, so it is
    /// omitted on re-import as well.
    /// </summary>
    private static ComboChartsYamlChart ToYamlChart(ChartDefinition c) => new()
    {
        Name = c.Name,
        ChartType = c.ChartType.ToString(),
        Kind = c.Kind.ToString(),
        ScenarioIds = new List<string>(c.ScenarioIds),
        Rows = c.RowReferences.Select(r => new ComboChartsYamlRow
        {
            SheetId = r.SheetId,
            RowId = r.RowId,
            SeriesRubrik = string.IsNullOrWhiteSpace(r.SeriesRubrik) ? null : r.SeriesRubrik,
            SeriesChartType = r.SeriesChartType.ToString(),
            Axis = r.Axis.ToString(),
        }).ToList(),
    };
}
