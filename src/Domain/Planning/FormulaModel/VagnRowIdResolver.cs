/*
 * Maps a row text from the template CSV to a row id of the vagn sheet type, and lists that type's
 * rows for the UI. Matching runs two passes over all sections: an exact case-insensitive id match
 * first, then a label match through TableStructureLayoutCatalog.NamesMatch.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// Lokal matchning av CSV-kolumnlabel mot rad-identifikatorer (felstavning, mellanslag).
/// </summary>
public static class VagnRowIdResolver
{
    /// <summary>Försök matcha en rad-text från CSV mot kanonisk rad-ID i <see cref="SheetTypeDefinition">vagn</see>.</summary>
    public static string? TryMapRadLabelToRowId(CoreModel model, string csvRadLabel)
    {
        var key = csvRadLabel.Trim();
        if (string.IsNullOrEmpty(key))
            return null;

        // Without a vagn sheet type or its sections, nothing can match.
        if (!model.SheetTypes.TryGetValue("vagn", out var st) || st.Sections == null)
            return null;

        foreach (var sec in st.Sections)
        {
            foreach (var row in sec.Rows)
            {
                if (string.Equals(row.Id, key, StringComparison.OrdinalIgnoreCase))
                    return row.Id;
            }
        }

        // Label matching starts only after every id has been tried, so an exact id anywhere beats
        // a label match earlier in the list; the first accepted label wins.
        foreach (var sec in st.Sections)
        {
            foreach (var row in sec.Rows)
            {
                if (TableStructureLayoutCatalog.NamesMatch(key, row.Label))
                    return row.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Listar vagnens rader per sektion: radens definitionslabel, annars namnet enligt planens <see cref="NameRegistry"/>.
    /// </summary>
    public static List<(string SheetHeading, string RowId, string Label, bool Heading)> EnumerateVagnRowsForUi(
        CoreModel model,
        PlanState plan)
    {
        var list = new List<(string, string, string, bool)>();

        if (!model.SheetTypes.TryGetValue("vagn", out var st) || st.Sections == null)
            return list;

        // Built once per call and used only for rows whose definition label is blank.
        var names = NameRegistry.Build(model, plan);

        foreach (var sec in st.Sections)
        {
            var head = sec.Heading?.Trim() ?? "";
            foreach (var row in sec.Rows)
            {
                // Heading rows are kept in the list and flagged rather than skipped.
                var isHead = string.Equals(row.Type, "heading", StringComparison.OrdinalIgnoreCase);
                var label = !string.IsNullOrWhiteSpace(row.Label)
                    ? row.Label.Trim()
                    : names.GetRowLabel(row.Id);
                list.Add((head, row.Id, label, isHead));
            }
        }

        return list;
    }
}
