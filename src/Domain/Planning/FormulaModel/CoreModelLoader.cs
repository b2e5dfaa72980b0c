/*
 * Loads the formula core model from the core_model.yaml resource embedded in this assembly and
 * attaches a layout catalog built from the embedded table_structure.csv. CoreModelLookup then
 * answers row queries against a loaded model: where a row is defined, which section heading it
 * falls under, and whether it sits in a start-year-sensitive section. Each lookup resolves a sheet
 * type's sections the same way: it uses the sheet type's own sections, or, when it has none, those
 * of the first sheet type it aggregates from.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public class CoreModelLoader : ICoreModelProvider
{
    private const string ResourceName = "Valravan.Welvoria.Domain.Planning.formula_model.core_model.yaml";

    private const string TableStructureResourceName =
        "Valravan.Welvoria.Domain.Planning.formula_model.table_structure.csv";

    /// <summary>
    /// Reads the resource and builds a new deserializer on every call, so each call returns a
    /// separate CoreModel instance.
    /// </summary>
    public CoreModel Load()
    {
        var assembly = System.Reflection.Assembly.GetAssembly(typeof(CoreModelLoader))
            ?? throw new InvalidOperationException("Could not locate CoreModelLoader assembly.");
        // A missing YAML resource is fatal. The message lists the resource names the assembly does
        // contain, to help trace a wrong path or build action.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded resource '{ResourceName}' not found. " +
                $"Available: [{string.Join(", ", assembly.GetManifestResourceNames())}]");
        using var reader = new StreamReader(stream);
        var yaml = reader.ReadToEnd();

        // snake_case YAML keys map onto PascalCase properties. Keys with no matching property are
        // skipped instead of failing the load.
        var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
            .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.UnderscoredNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        // An empty YAML document yields a default model with empty dictionaries instead of null.
        var model = deserializer.Deserialize<CoreModel>(yaml) ?? new CoreModel();

        // Layout metadata always comes from the bundled table_structure.csv.
        var csvStream = assembly.GetManifestResourceStream(TableStructureResourceName);
        // Without the CSV resource the model is still returned, but LayoutCatalog stays null.
        if (csvStream != null)
        {
            using var csvReader = new StreamReader(csvStream);
            model.LayoutCatalog = TableStructureLayoutCatalog.Build(model, csvReader.ReadToEnd());
        }

        return model;
    }
}

public static class CoreModelLookup
{
    /// <summary>
    /// Returns null when the sheet type is unknown, when no sections can be resolved, or when the
    /// row id is not found. Ids are compared case-sensitively, and the first match in section order
    /// wins.
    /// </summary>
    public static RowDefinition? FindRow(CoreModel model, string sheetTypeId, string rowId)
    {
        var sheetType = model.SheetTypes.GetValueOrDefault(sheetTypeId);
        if (sheetType == null)
            return null;

        var sections = sheetType.Sections;
        // Only the first AggregatesFrom entry is consulted, and only one level deep: if that
        // source also has no sections, the result is null.
        if (sections == null && sheetType.AggregatesFrom is { Count: > 0 }
            && model.SheetTypes.TryGetValue(sheetType.AggregatesFrom[0], out var source))
            sections = source.Sections;
        if (sections == null)
            return null;

        foreach (var section in sections)
        {
            foreach (var row in section.Rows)
            {
                if (row.Id == rowId)
                    return row;
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves sections the same way as FindRow. The heading may itself be null even when the row
    /// is found.
    /// </summary>
    public static string? FindSectionHeadingForRow(CoreModel model, string sheetTypeId, string rowId)
    {
        var sheetType = model.SheetTypes.GetValueOrDefault(sheetTypeId);
        if (sheetType == null)
            return null;

        var sections = sheetType.Sections;
        if (sections == null && sheetType.AggregatesFrom is { Count: > 0 }
            && model.SheetTypes.TryGetValue(sheetType.AggregatesFrom[0], out var source))
            sections = source.Sections;
        if (sections == null)
            return null;

        foreach (var section in sections)
        {
            foreach (var row in section.Rows)
            {
                if (row.Id == rowId) return section.Heading;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns true only if the row appears in a section flagged StartYearSensitive. A row that is
    /// missing and a row in an unflagged section both give false.
    /// </summary>
    public static bool IsRowStartYearSensitive(CoreModel model, string sheetTypeId, string rowId)
    {
        var sheetType = model.SheetTypes.GetValueOrDefault(sheetTypeId);
        if (sheetType == null)
            return false;

        var sections = sheetType.Sections;
        if (sections == null && sheetType.AggregatesFrom is { Count: > 0 }
            && model.SheetTypes.TryGetValue(sheetType.AggregatesFrom[0], out var source))
            sections = source.Sections;
        if (sections == null)
            return false;

        foreach (var section in sections)
        {
            if (!section.StartYearSensitive) continue;
            foreach (var row in section.Rows)
            {
                if (row.Id == rowId) return true;
            }
        }
        return false;
    }
}
