/*
 * Object graph that YamlDotNet fills from core_model.yaml. Property names map to snake_case keys
 * via the loader's naming convention, and the defaults here apply to any key the file leaves out.
 * Sheet types hold sections of rows, and each row's formula may be a single string or a split
 * base-year/subsequent-year mapping.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public class CoreModel
{
    public string Version { get; set; } = "";
    public ModelSettings ModelSettings { get; set; } = new();
    public List<RateCurveTypeDefinition> RateCurveTypes { get; set; } = new();
    public Dictionary<string, EmbeddedRowGroup> EmbeddedRowGroups { get; set; } = new();
    /// <summary>
    /// Keyed by sheet-type id; CoreModelLookup resolves sheetTypeId through this dictionary.
    /// </summary>
    public Dictionary<string, SheetTypeDefinition> SheetTypes { get; set; } = new();

    /// <summary>Row inventory and regular-row ranges derived from <c>core_model.yaml</c> + embedded <c>table_structure.csv</c>.</summary>
    public TableStructureLayoutCatalog? LayoutCatalog { get; set; }
}

public class ModelSettings
{
    public bool InkluderaVagnarIFinansiering { get; set; }
    public double Skattesats { get; set; }
}

public class EmbeddedRowGroup
{
    public string Label { get; set; } = "";
    public string InsertBefore { get; set; } = "";
}

public class RateCurveTypeDefinition
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
}

public class SheetTypeDefinition
{
    public string Label { get; set; } = "";
    public string Category { get; set; } = "";
    public bool AllowMultiple { get; set; }
    public bool HasSummeraFlag { get; set; }
    public string? Inherits { get; set; }
    public FormulaByYear? DefaultInputFormula { get; set; }
    /// <summary>
    /// May be null for a sheet type that gets its rows from AggregatesFrom; the lookups then use
    /// the first source's sections.
    /// </summary>
    public List<SectionDefinition>? Sections { get; set; }
    public List<string>? AggregatesFrom { get; set; }
    public AggregationRule? AggregationRule { get; set; }
    public Dictionary<string, FormulaOverride>? FormulaOverrides { get; set; }
    public bool DynamicStartYear { get; set; }
}

public class FormulaByYear
{
    public string? BaseYear { get; set; }
    public string? SubsequentYear { get; set; }
}

public class AggregationRule
{
    public string? Input { get; set; }
    public string? InputFormula { get; set; }
    public string? SystemFormula { get; set; }
}

public class FormulaOverride
{
    public string Formula { get; set; } = "";
}

public class SectionDefinition
{
    public string? Heading { get; set; }
    public List<RowDefinition> Rows { get; set; } = new();
    public bool StartYearSensitive { get; set; }
}

public class RowDefinition
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Label { get; set; }
    public string? LegacyId { get; set; }
    public string? SubtotalGroup { get; set; }
    /// <summary>
    /// Left untyped because YAML may give either a scalar formula or a mapping with base_year and
    /// subsequent_year keys. The two getters below read each shape.
    /// </summary>
    public object? Formula { get; set; }
    public string? FormulaBaseYear { get; set; }
    public string? FormulaSubsequent { get; set; }
    /// <summary>
    /// A key missing from the YAML leaves this true, not false.
    /// </summary>
    public bool SubsequentInput { get; set; } = true;
    public bool BaseYearOnly { get; set; }
    public string? Display { get; set; }
    public string? RateCurveType { get; set; }

    /// <summary>
    /// Returns null when Formula is a mapping or absent.
    /// </summary>
    public string? GetSimpleFormula() => Formula as string;
    public FormulaByYear? GetFormulaByYear()
    {
        // YamlDotNet deserializes an untyped mapping as Dictionary<object, object>, so the keys
        // are looked up as the raw YAML key strings. A scalar formula gives null here.
        if (Formula is System.Collections.Generic.Dictionary<object, object> map)
        {
            return new FormulaByYear
            {
                BaseYear = map.TryGetValue("base_year", out var by) ? by?.ToString() : null,
                SubsequentYear = map.TryGetValue("subsequent_year", out var sy) ? sy?.ToString() : null,
            };
        }
        return null;
    }
}
