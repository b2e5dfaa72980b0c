namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// En KVM-mall bestående av radidentifierare och värden för sektioner (intäkter/kostnader).
/// </summary>
public class KvmTemplate
{
    public required string Id { get; set; }
    public string Label { get; set; } = "";
    public int SortOrder { get; set; }

    /// <summary>
    /// Values keyed by row ID.
    /// </summary>
    public Dictionary<string, double> Values { get; set; } = [];

    /// <summary>Clone this template (deep copy).</summary>
    public KvmTemplate Clone()
    {
        return new KvmTemplate
        {
            Id = Id,
            Label = Label,
            SortOrder = SortOrder,
            Values = new Dictionary<string, double>(Values)
        };
    }
}

/// <summary>
/// Datamodell för KVM-mallar och deras bundna blad-sektioner inom en plan.
/// </summary>
public class KvmTemplateStore
{
    /// <summary>
    /// All defined KVM templates.
    /// </summary>
    public List<KvmTemplate> Templates { get; set; } = [];

    /// <summary>
    /// Maps (SHEET_ID, SECTION_HEADING) → TEMPLATE_ID
    /// Key format: "SHEET_ID\u001FSECTION_HEADING" (unit separator to avoid collision)
    /// </summary>
    public Dictionary<string, string> SectionBindings { get; set; } = [];

    /// <summary>
    /// Section identifiers used across the application.
    /// </summary>
    public const string SectionIntakter = "HYRESINTÄKTER";
    public const string SectionKostnader = "FASTIGHETSKOSTNADER";

    /// <summary>
    /// Generate a binding key from sheet ID and section heading.
    /// </summary>
    public static string BindingKey(string sheetId, string sectionHeading)
    {
        // The U+001F separator keeps ("A", "B C") and ("A B", "C") apart, provided neither part
        // contains U+001F.
        return $"{sheetId}\u001F{sectionHeading}";
    }

    /// <summary>
    /// Get the template bound to a specific sheet section, or null if not linked.
    /// </summary>
    public string? GetBoundTemplateId(string sheetId, string sectionHeading)
    {
        var key = BindingKey(sheetId, sectionHeading);
        return SectionBindings.TryGetValue(key, out var templateId) ? templateId : null;
    }

    /// <summary>
    /// Check if a sheet section is linked to any KVM template.
    /// </summary>
    public bool IsSectionLinked(string sheetId, string sectionHeading)
    {
        return GetBoundTemplateId(sheetId, sectionHeading) != null;
    }

    /// <summary>
    /// Link a sheet section to a KVM template.
    /// </summary>
    public void LinkSection(string sheetId, string sectionHeading, string templateId)
    {
        var key = BindingKey(sheetId, sectionHeading);
        // This overwrites any earlier binding, so a section is bound to at most one template.
        SectionBindings[key] = templateId;
    }

    /// <summary>
    /// Unlink a sheet section from its bound template (detach).
    /// </summary>
    public void UnlinkSection(string sheetId, string sectionHeading)
    {
        var key = BindingKey(sheetId, sectionHeading);
        SectionBindings.Remove(key);
    }

    /// <summary>
    /// Get all (sheetId, sectionHeading) pairs linked to a specific template.
    /// </summary>
    public IReadOnlyList<(string sheetId, string sectionHeading)> GetLinkedSections(string templateId)
    {
        return SectionBindings
            .Where(kvp => kvp.Value == templateId)
            .Select(kvp =>
            {
                // The count of 2 splits only at the first separator, so a heading that contains
                // U+001F stays whole. A key without a separator would make parts[1] throw.
                var parts = kvp.Key.Split('\u001F', 2);
                return (parts[0], parts[1]); // sheetId, sectionHeading
            })
            .ToList();
    }

    /// <summary>
    /// Check if a template is used anywhere.
    /// </summary>
    public bool IsTemplateLinked(string templateId)
    {
        return SectionBindings.ContainsValue(templateId);
    }

    /// <summary>
    /// Find a template by ID.
    /// </summary>
    public KvmTemplate? FindTemplate(string templateId)
    {
        // If ids repeat, the first template in list order wins.
        return Templates.FirstOrDefault(t => t.Id == templateId);
    }

    /// <summary>
    /// Remove all bindings for a sheet.
    /// </summary>
    public void RemoveAllBindingsForSheet(string sheetId)
    {
        // The keys are copied to a list first because removing entries while enumerating the
        // dictionary throws.
        var keysToRemove = SectionBindings.Keys
            .Where(k => k.StartsWith(sheetId + "\u001F", StringComparison.Ordinal))
            .ToList();
        foreach (var key in keysToRemove)
        {
            SectionBindings.Remove(key);
        }
    }

    /// <summary>
    /// Clone this store (deep copy of templates and bindings).
    /// </summary>
    public KvmTemplateStore Clone()
    {
        var clone = new KvmTemplateStore
        {
            Templates = [.. Templates.Select(t => t.Clone())],
            SectionBindings = new Dictionary<string, string>(SectionBindings)
        };
        return clone;
    }

    /// <summary>
    /// Copy templates and bindings from another store into this one.
    /// </summary>
    public void LoadFrom(KvmTemplateStore source)
    {
        // Templates gets a new list of clones, while SectionBindings keeps its dictionary instance
        // and only its entries are replaced.
        Templates = [.. source.Templates.Select(t => t.Clone())];
        SectionBindings.Clear();
        foreach (var (key, value) in source.SectionBindings)
        {
            SectionBindings[key] = value;
        }
    }
}
