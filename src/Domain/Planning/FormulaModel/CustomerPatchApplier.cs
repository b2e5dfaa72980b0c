/*
 * Writes customer patch entries into a plan's cells, matching each entry to a sheet by label and
 * skipping entries whose sheet or year the plan lacks. Skipped entries are reported through the
 * optional warnings collection, in Swedish. Entries applied later overwrite earlier ones for the
 * same cell.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class CustomerPatchApplier
{
    public static void Apply(PlanState plan, IEnumerable<CustomerPatchEntry> patches, ICollection<string>? warnings = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(patches);

        var yearSet = new HashSet<int>(plan.Settings.Years);
        foreach (var entry in patches)
        {
            // Entries with a blank sheet label, row id or value are skipped without a warning.
            if (string.IsNullOrWhiteSpace(entry.SheetLabel) || string.IsNullOrWhiteSpace(entry.RowId)
                || string.IsNullOrWhiteSpace(entry.Value))
                continue;

            // Labels are trimmed and compared case-insensitively, and the first matching sheet
            // wins. The row id is not checked against the sheet's rows.
            var sheet = plan.Sheets.FirstOrDefault(s =>
                string.Equals(s.Label.Trim(), entry.SheetLabel.Trim(), StringComparison.OrdinalIgnoreCase));
            if (sheet is null)
            {
                warnings?.Add($"Patch ignorerad: hittade inget blad med etikett «{entry.SheetLabel}».");
                continue;
            }

            if (!yearSet.Contains(entry.Year))
            {
                warnings?.Add($"Patch ignorerad: år {entry.Year} finns inte i planen (blad «{entry.SheetLabel}», rad «{entry.RowId}»).");
                continue;
            }

            // The value is stored as trimmed text, not parsed here.
            plan.Cells.Set(sheet.Id, entry.RowId, entry.Year, entry.Value.Trim());
        }
    }
}
