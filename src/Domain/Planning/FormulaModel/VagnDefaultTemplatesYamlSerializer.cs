/*
 * Turns runtime vagn templates back into the YAML that VagnDefaultTemplatesBuilder reads, so the
 * embedded defaults can be regenerated from a plan. Only the four built-in ids are written, in a
 * fixed order. Each is written with an explicit sorted row-id list and no CSV column, and the
 * output is preceded by YAML comment lines.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Serialiserar inbyggda vagnmallar (körtid) till embedded-YAML-format — för att uppdatera
/// <c>Domain/Planning/formula_model/vagn_default_templates.yaml</c> via kod-export.
/// </summary>
public static class VagnDefaultTemplatesYamlSerializer
{
    /// <summary>
    /// Output order follows this array, not the order of the input list.
    /// </summary>
    private static readonly string[] BuiltinTemplateIdsOrdered =
    {
        "tmpl_nybyggnation",
        "tmpl_underhall",
        "tmpl_avyttring",
        "tmpl_alla_rader"
    };

    /// <summary>
    /// Uses the same underscored naming as the reader; OmitNull drops the null csv_column key from
    /// every entry.
    /// </summary>
    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build();

    /// <summary>
    /// Text med fyra poster i stabil ordning (csv_column alltid null; inbyggda mallar är explicit listor).
    /// </summary>
    public static string SerializeBuiltinTemplates(IReadOnlyList<VagnTemplateInstance> templates)
    {
        // Ids are matched case-insensitively; ToDictionary throws if two templates share an id up
        // to case.
        var byId = templates.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        var entries = new List<VagnDefaultTemplatesYamlEntry>();
        foreach (var id in BuiltinTemplateIdsOrdered)
        {
            if (!byId.TryGetValue(id, out var tpl))
                throw new InvalidOperationException($"Planen saknar inbyggd vagnmall med id «{id}». Öppna en plan som har standardmallarna NYBYGGNATION / UNDERHÅLL / AVYTTRING / ALLA RADER.");

            entries.Add(new VagnDefaultTemplatesYamlEntry
            {
                Id = tpl.Id,
                Name = tpl.Name,
                CsvColumn = null,
                VisibleRowIds = tpl.VisibleRowIds.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
            });
        }

        var root = new VagnDefaultTemplatesYamlRoot { Version = 1, Templates = entries };
        var body = Serializer.Serialize(root);
        var sb = new System.Text.StringBuilder();
        // Lines starting with # are YAML comments, so the reader skips them.
        sb.AppendLine("# Valravan — exporterade standardmallar för vagn (Nybyggnation, Underhåll, Avyttring, Alla rader).");
        sb.AppendLine("# Utvecklarresurs: kopiera innehåll till Domain/Planning/formula_model/vagn_default_templates.yaml.");
        sb.AppendLine("# Om visible_row_ids finns används den listan per mall; annars härleds rader från Vagnmallar.csv via csv_column.");
        sb.AppendLine(body);
        return sb.ToString();
    }
}
