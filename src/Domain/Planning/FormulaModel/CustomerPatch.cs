/*
 * Stores customer-specific cell overrides as a JSON array in a "<base>_patches.json" file beside
 * the customer's data. Callers read the list, Upsert entries into it by sheet label, row id and
 * year, and Write the whole list back. The file is always rewritten completely; entries are never
 * merged with what is already on disk.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public sealed class CustomerPatchEntry
{
    [JsonPropertyName("sheet_label")]
    public string SheetLabel { get; set; } = "";

    [JsonPropertyName("row_id")]
    public string RowId { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "input";

    [JsonPropertyName("year")]
    public int Year { get; set; }

    [JsonPropertyName("value")]
    public string Value { get; set; } = "";
}

public static class CustomerPatchFile
{
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// For example, folder "C:\kund" with base name "plan" gives "C:\kund\plan_patches.json".
    /// </summary>
    public static string ResolvePath(string customerFolder, string baseName)
        => Path.Combine(customerFolder, $"{baseName}_patches.json");

    public static List<CustomerPatchEntry> Read(string patchFilePath)
    {
        if (!File.Exists(patchFilePath))
            return new List<CustomerPatchEntry>();

        // A missing file gives an empty list. Unreadable or invalid JSON throws, so a later Write
        // does not replace the existing file with whatever list the caller holds.
        try
        {
            var json = File.ReadAllText(patchFilePath);
            return JsonSerializer.Deserialize<List<CustomerPatchEntry>>(json, _jsonOptions) ?? new List<CustomerPatchEntry>();
        }
        catch (FileNotFoundException)
        {
            return new List<CustomerPatchEntry>();
        }
    }

    public static void Write(string patchFilePath, IEnumerable<CustomerPatchEntry> entries)
    {
        // The list is materialized first, so a lazy sequence is enumerated only once before
        // serializing.
        var list = entries.ToList();
        var json = JsonSerializer.Serialize(list, _jsonOptions);
        File.WriteAllText(patchFilePath, json);
    }

    /// <summary>
    /// Matches on sheet label and row id (case-sensitive ordinal) and on year. A match is replaced
    /// in place; otherwise the entry is appended. The list passed in is mutated and returned.
    /// </summary>
    public static List<CustomerPatchEntry> Upsert(List<CustomerPatchEntry> patches, CustomerPatchEntry entry)
    {
        for (int i = 0; i < patches.Count; i++)
        {
            if (string.Equals(patches[i].SheetLabel, entry.SheetLabel, StringComparison.Ordinal)
                && string.Equals(patches[i].RowId, entry.RowId, StringComparison.Ordinal)
                && patches[i].Year == entry.Year)
            {
                patches[i] = entry;
                return patches;
            }
        }
        patches.Add(entry);
        return patches;
    }
}
