/*
 * Collects the cells of a plan that hold user formulas into per-sheet groups for a list view.
 * Structured cells come from the plan's cell store, and user-block cells come from each sheet's
 * right and bottom helper regions. Each source is bucketed by sheet id. Build merges both sources
 * into one ordinal-keyed dictionary, then sorts entries by display label and groups by sheet
 * label, both with current-culture ignore-case comparison. The HasAny checks run the same full
 * builds and only look at the group count.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public static class UserFormulaCatalog
{
    public static bool HasAny(CoreModel model, PlanState plan)
    {
        // Structured cells are checked first; when any are found, the user-block scan is skipped.
        return HasAnyStructured(model, plan) || HasAnyUserBlock(model, plan);
    }

    public static bool HasAnyStructured(CoreModel model, PlanState plan)
    {
        return BuildStructured(model, plan).Count > 0;
    }

    public static bool HasAnyUserBlock(CoreModel model, PlanState plan)
    {
        return BuildUserBlock(model, plan).Count > 0;
    }
    public static IReadOnlyList<UserFormulaSheetGroup> Build(
        CoreModel model,
        PlanState plan,
        bool includeUserBlocks)
    {
        // Sheet ids are compared ordinally, so ids that differ only in case form separate groups.
        var acc = new Dictionary<string, List<UserFormulaListEntry>>(StringComparer.Ordinal);

        // Structured entries go into each sheet's list before user-block entries. OrderBy is
        // stable, so entries with equal display labels keep that order after sorting.
        MergeGroups(acc, BuildStructured(model, plan));

        if (includeUserBlocks)
            MergeGroups(acc, BuildUserBlock(model, plan));

        var names = NameRegistry.Build(model, plan);
        // Same shaping as ToGroups, applied to the merged lists so the two sources interleave by
        // label within a single group per sheet.
        return acc
            .Select(kvp =>
            {
                var sheetLabel = names.GetSheetLabel(kvp.Key);
                var entriesSorted = kvp.Value
                    .OrderBy(e => e.DisplayLabel, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                return new UserFormulaSheetGroup(kvp.Key, sheetLabel, entriesSorted);
            })
            .Where(g => g.Entries.Count > 0)
            .OrderBy(g => g.SheetLabel, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
    private static IReadOnlyList<UserFormulaSheetGroup> BuildStructured(
        CoreModel model,
        PlanState plan)
    {
        var names = NameRegistry.Build(model, plan);
        var bySheet = new Dictionary<string, List<UserFormulaListEntry>>(StringComparer.Ordinal);

        // Each stored cell is a (sheet, row, year, formula) tuple; only the cells
        // UserDefinedFormula.IsStructuredCell accepts are listed.
        foreach (var (sheetId, rowId, year, formula) in plan.Cells.GetAll())
        {
            if (!UserDefinedFormula.IsStructuredCell(model, plan, sheetId, rowId, year, formula))
                continue;

            var rowLabel = names.GetRowLabel(rowId);
            // The display is the row label, a hyphen, then the year.
            var display = $"{rowLabel}-{year}";

            // The target carries row and year only; the block fields stay null for this kind.
            AddEntry(bySheet, sheetId, new UserFormulaListEntry(
                display,
                new UserFormulaTarget(
                    sheetId,
                    UserFormulaTargetKind.StructuredCell,
                    RowId: rowId,
                    Year: year,
                    BlockKind: null,
                    BlockRow: null,
                    BlockCol: null)));
        }

        return ToGroups(bySheet, names);
    }

    private static IReadOnlyList<UserFormulaSheetGroup> BuildUserBlock(
        CoreModel model,
        PlanState plan)
    {
        var names = NameRegistry.Build(model, plan);
        var bySheet = new Dictionary<string, List<UserFormulaListEntry>>(StringComparer.Ordinal);

        foreach (var sheet in plan.Sheets)
        {
            var ub = sheet.UserBlocks;
            if (ub == null) continue;

            // The right region is scanned before the bottom one; either region may be null.
            foreach (var region in new[] { ub.Right, ub.Bottom })
            {
                if (region == null) continue;
                foreach (var cell in region.Cells)
                {
                    if (!UserDefinedFormula.IsUserBlockCell(cell.Value))
                        continue;

                    // For example, a cell id s1_4_2 gives the address 4_2 and the display Egna
                    // hjälpfält-4_2.
                    var addressLabel = LogicalBlockAddress(cell.Id);
                    var display = $"Egna hjälpfält-{addressLabel}";
                    // Here the target identifies the cell by region kind, row and column, with row
                    // id and year left null.
                    AddEntry(bySheet, sheet.Id, new UserFormulaListEntry(
                        display,
                        new UserFormulaTarget(
                            sheet.Id,
                            UserFormulaTargetKind.UserBlockCell,
                            RowId: null,
                            Year: null,
                            BlockKind: region.Kind,
                            BlockRow: cell.Row,
                            BlockCol: cell.Col)));
                }
            }
        }

        return ToGroups(bySheet, names);
    }

    /// <summary>
    /// Flattens already built groups back into sheet buckets; their sheet labels are dropped and
    /// recomputed by the caller.
    /// </summary>
    private static void MergeGroups(
        Dictionary<string, List<UserFormulaListEntry>> target,
        IReadOnlyList<UserFormulaSheetGroup> groups)
    {
        foreach (var g in groups)
        {
            foreach (var e in g.Entries)
                AddEntry(target, g.SheetId, e);
        }
    }

    private static List<UserFormulaSheetGroup> ToGroups(
        Dictionary<string, List<UserFormulaListEntry>> bySheet,
        NameRegistry names)
    {
        // Entries are sorted by display label and groups by the label NameRegistry gives each
        // sheet id, both current-culture and case-insensitive.
        return bySheet
            .Select(kvp =>
            {
                var sheetLabel = names.GetSheetLabel(kvp.Key);
                var entriesSorted = kvp.Value
                    .OrderBy(e => e.DisplayLabel, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                return new UserFormulaSheetGroup(kvp.Key, sheetLabel, entriesSorted);
            })
            .Where(g => g.Entries.Count > 0)
            .OrderBy(g => g.SheetLabel, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    private static void AddEntry(
        Dictionary<string, List<UserFormulaListEntry>> bySheet,
        string sheetId,
        UserFormulaListEntry entry)
    {
        // Creates the sheet's list on first use; entries are appended without any duplicate check.
        if (!bySheet.TryGetValue(sheetId, out var list))
        {
            list = new List<UserFormulaListEntry>();
            bySheet[sheetId] = list;
        }

        list.Add(entry);
    }

    /// <summary>Extraherar t.ex. <c>37_26f7</c> ur <c>sheetid_37_26f7</c>.</summary>
    private static string LogicalBlockAddress(string cellId)
    {
        // Splits at the first underscore only: x_1_2 gives 1_2. An id with no underscore, or one
        // ending in an underscore such as ab_, is returned whole.
        var i = cellId.IndexOf('_');
        return i >= 0 && i < cellId.Length - 1 ? cellId[(i + 1)..] : cellId;
    }
}
