/*
 * Builds the system vagn templates from two embedded text resources: a YAML list of templates and
 * a CSV matrix of row labels per template column. Each YAML entry either names its visible row ids
 * directly or points at a CSV column. That column's labels are mapped to canonical vagn row ids
 * through VagnRowIdResolver, and labels that cannot be mapped are dropped. Templates keep YAML
 * order, which also sets their SortOrder.
 */
using System.IO;
using System.Reflection;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Läser embedded <c>vagn_default_templates.yaml</c> och <c>Vagnmallar.csv</c> samt skapar vagnmallar.
/// Kolumnlabels i CSV kopplas till rader via <c>CoreModel</c> (kanonisk rad-ID) med felstavningsfallback.
/// </summary>
public static class VagnDefaultTemplatesBuilder
{
    private const string YamlResourceName = "Valravan.Welvoria.Domain.Planning.formula_model.vagn_default_templates.yaml";
    private const string CsvResourceName = "Valravan.Welvoria.Domain.Planning.formula_model.Vagnmallar.csv";

    public static List<VagnTemplateInstance> BuildFromEmbeddedResources(CoreModel model)
    {
        // Resources are looked up in the assembly that contains this class, by the exact manifest
        // names in the constants above.
        var asm = Assembly.GetAssembly(typeof(VagnDefaultTemplatesBuilder))
                  ?? throw new InvalidOperationException("Assembly not found.");

        var yaml = ReadResource(asm, YamlResourceName);
        var csv = ReadResource(asm, CsvResourceName);
        return Build(model, yaml, csv);
    }

    public static List<VagnTemplateInstance> Build(CoreModel model, string yamlText, string csvText)
    {
        // Underscored naming maps keys such as csv_column and visible_row_ids to the entry
        // properties; unknown keys are ignored instead of failing.
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        // A null result, such as from empty text, is treated as an error rather than as an empty
        // template list.
        var root = deserializer.Deserialize<VagnDefaultTemplatesYamlRoot>(yamlText)
                   ?? throw new InvalidOperationException("vagn_default_templates.yaml är tom eller ogiltig.");

        var colMap = VagnMallarCsvParser.ParseColumnToVisibleLabels(csvText);

        var list = new List<VagnTemplateInstance>();
        // SortOrder follows YAML order: the first template gets 0, the next 1, and so on.
        var sort = 0;
        foreach (var row in root.Templates)
        {
            // Row ids are collected case-insensitively, so ids that differ only in case are kept
            // once.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // An explicit list wins even when it is empty: an empty visible_row_ids gives a
            // template with no rows, and the CSV column is not consulted.
            if (row.VisibleRowIds != null)
            {
                foreach (var raw in row.VisibleRowIds)
                {
                    var t = raw?.Trim();
                    if (string.IsNullOrEmpty(t)) continue;
                    ids.Add(t);
                }
            }
            else if (!string.IsNullOrEmpty(row.CsvColumn) && colMap.TryGetValue(row.CsvColumn.Trim(), out var labels))
            {
                foreach (var radLabel in labels)
                {
                    var resolved = VagnRowIdResolver.TryMapRadLabelToRowId(model, radLabel);
                    if (resolved != null)
                        ids.Add(resolved);
                }
            }

            list.Add(new VagnTemplateInstance
            {
                Id = row.Id,
                Name = row.Name,
                SortOrder = sort++,
                IsSystem = true,
                VisibleRowIds = ids
            });
        }

        return list;
    }

    /// <summary>
    /// A missing resource throws with the resource name; the text is read as UTF-8.
    /// </summary>
    private static string ReadResource(Assembly assembly, string name)
    {
        using var stream = assembly.GetManifestResourceStream(name)
                           ?? throw new InvalidOperationException("Saknar embedded resource: " + name);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        return reader.ReadToEnd();
    }
}

public sealed class VagnDefaultTemplatesYamlRoot
{
    public int Version { get; set; }
    public List<VagnDefaultTemplatesYamlEntry> Templates { get; set; } = new();
}

public sealed class VagnDefaultTemplatesYamlEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? CsvColumn { get; set; }
    public List<string>? VisibleRowIds { get; set; }
}
