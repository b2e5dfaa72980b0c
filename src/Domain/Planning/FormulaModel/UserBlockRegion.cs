/*
 * Models the editable cell blocks that sit to the right of or below a sheet, and keeps their cell
 * ids in step with cell positions. Each region has a kind, a list of cells, row and column counts,
 * start coordinates and a collapsed flag. Cell ids take the form prefix_ColumnLettersRow, using
 * spreadsheet-style column letters. SheetUserBlocks holds at most one region of each kind.
 * UserBlockEditor creates regions lazily, grows them, and shrinks them by shifting later cells and
 * rebuilding their ids, dropping the container once both regions are gone.
 */
using System.Text.RegularExpressions;

namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public sealed class UserBlockRegion
{
    /// <summary>
    /// The prefix matches in any case, and the rest must be letters followed by digits and nothing
    /// else, so "Höger_ab12" gives prefix "Höger", col "ab" and row "12".
    /// </summary>
    private static readonly Regex CellIdRegex = new(
        @"^(?<prefix>right|bottom|höger|botten)_(?<col>[A-Za-z]+)(?<row>\d+)$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public required UserBlockRegionKind Kind { get; init; }
    public List<UserBlockCell> Cells { get; init; } = new();

    public int ExcelStartRow { get; init; }
    public int ExcelStartCol { get; init; }

    /// <summary>
    /// The counts are kept apart from Cells, and AddRow and AddColumn raise them without adding
    /// cells, so Cells need not cover every position.
    /// </summary>
    public int RowCount { get; set; }
    public int ColCount { get; set; }

    public bool IsCollapsed { get; set; }

    /// <summary>
    /// Any kind other than Right gets "bottom".
    /// </summary>
    public string IdPrefix => Kind == UserBlockRegionKind.Right ? "right" : "bottom";

    public static string MakeCellId(UserBlockRegionKind kind, int row, int col)
    {
        var prefix = kind == UserBlockRegionKind.Right ? "right" : "bottom";
        // For example, (Right, 3, 28) gives "right_AB3".
        return $"{prefix}_{ColumnNumberToLetters(col)}{row}";
    }

    public static string ColumnNumberToLetters(int col)
    {
        // A column below 1 comes back as plain decimal text, so 0 gives "0".
        if (col < 1)
            return col.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        var sb = new global::System.Text.StringBuilder();
        while (col > 0)
        {
            // Decrementing first makes the letters a base-26 system with no zero digit: 26 becomes
            // 25, giving 'Z' and "Z"; 27 becomes 26, giving 'A' with 1 left over, which becomes
            // another 'A', so the result is "AA".
            col--;
            sb.Insert(0, (char)('A' + col % 26));
            col /= 26;
        }

        return sb.ToString();
    }

    /// <summary>
    /// This is the inverse of ColumnNumberToLetters: "AB" gives 1*26+2 = 28. Null, empty text or
    /// any character outside A–Z after upper-casing gives 0.
    /// </summary>
    public static int ColumnLettersToNumber(string letters)
    {
        if (string.IsNullOrEmpty(letters))
            return 0;
        var n = 0;
        var upper = letters.ToUpperInvariant();
        foreach (var ch in upper)
        {
            if (ch is < 'A' or > 'Z')
                return 0;
            n = n * 26 + (ch - 'A' + 1);
        }

        return n;
    }

    /// <summary>YAML or user cell ids: accept right_*, höger_*, bottom_*, botten_* (Swedish alias).</summary>
    public static string NormalizeCellId(string? id)
    {
        // Null or empty input is passed back unchanged, so null stays null.
        if (string.IsNullOrEmpty(id))
            return id!;
        // The cheap prefix test runs before the regex, so ids without a block prefix are returned
        // untouched.
        if (!StartsWithUserBlockPrefix(id))
            return id;
        var m = CellIdRegex.Match(id);
        // If the prefix is valid but the rest is malformed, as in "right_12", the id is kept as
        // written.
        if (!m.Success)
            return id;
        var prefix = CanonicalPrefix(m.Groups["prefix"].Value);
        var col = m.Groups["col"].Value.ToUpperInvariant();
        var row = m.Groups["row"].Value;
        // "Höger_ab12" becomes "right_AB12". The row digits are copied as written, so "right_A01"
        // keeps its leading zero.
        return prefix + "_" + col + row;
    }

    private static bool StartsWithUserBlockPrefix(string id)
        => id.StartsWith("right_", StringComparison.OrdinalIgnoreCase)
           || id.StartsWith("bottom_", StringComparison.OrdinalIgnoreCase)
           || id.StartsWith("höger_", StringComparison.OrdinalIgnoreCase)
           || id.StartsWith("botten_", StringComparison.OrdinalIgnoreCase);

    private static string CanonicalPrefix(string prefix)
    {
        // The prefix is lowercased first so that "RIGHT" and "Höger" match the canonical forms.
        var p = prefix.ToLowerInvariant();
        return p switch
        {
            "höger" => "right",
            "botten" => "bottom",
            _ => p
        };
    }
}

/// <summary>
/// Holds up to one region per kind. IsEmpty lets RemoveRegion drop the whole container.
/// </summary>
public sealed class SheetUserBlocks
{
    public UserBlockRegion? Right { get; set; }
    public UserBlockRegion? Bottom { get; set; }

    public bool IsEmpty => Right is null && Bottom is null;
}

public static class UserBlockEditor
{
    /// <summary>
    /// The container is created on first use. An existing region is returned as it is, with the
    /// defaults ignored. A new region starts with no cells and at least one row and one column, so
    /// defaults of 0 or less become 1.
    /// </summary>
    public static UserBlockRegion EnsureRegion(SheetInstance sheet, UserBlockRegionKind kind, int defaultRows = 1, int defaultCols = 1)
    {
        sheet.UserBlocks ??= new SheetUserBlocks();
        var existing = kind == UserBlockRegionKind.Right ? sheet.UserBlocks.Right : sheet.UserBlocks.Bottom;
        if (existing is not null)
            return existing;

        var region = new UserBlockRegion
        {
            Kind = kind,
            RowCount = Math.Max(1, defaultRows),
            ColCount = Math.Max(1, defaultCols)
        };
        if (kind == UserBlockRegionKind.Right)
            sheet.UserBlocks.Right = region;
        else
            sheet.UserBlocks.Bottom = region;
        return region;
    }

    public static void AddRow(UserBlockRegion region)
    {
        // A negative count is treated as 0 first, so -3 becomes 1.
        region.RowCount = Math.Max(0, region.RowCount) + 1;
    }

    public static void AddColumn(UserBlockRegion region)
    {
        region.ColCount = Math.Max(0, region.ColCount) + 1;
    }

    /// <summary>
    /// Rows are numbered from 1, and the last remaining row or an out-of-range row is refused.
    /// Cells in the removed row are dropped and cells above it are kept as the same objects. Cells
    /// below it are recreated one row up with a rebuilt id, so removing row 2 turns right_B3 into
    /// right_B2.
    /// </summary>
    public static bool RemoveRow(UserBlockRegion region, int row)
    {
        if (region.RowCount <= 1 || row < 1 || row > region.RowCount)
            return false;
        var kind = region.Kind;
        var newCells = new List<UserBlockCell>();
        foreach (var c in region.Cells)
        {
            if (c.Row == row)
                continue;
            if (c.Row < row)
                newCells.Add(c);
            else
            {
                var newR = c.Row - 1;
                newCells.Add(new UserBlockCell
                {
                    Row = newR,
                    Col = c.Col,
                    Id = UserBlockRegion.MakeCellId(kind, newR, c.Col),
                    Value = c.Value,
                    ValueKind = c.ValueKind,
                    HorizontalAlign = c.HorizontalAlign,
                    DecimalPlaces = c.DecimalPlaces,
                    ShowPercentSuffix = c.ShowPercentSuffix
                });
            }
        }

        // Cells is init-only, so the list is refilled in place rather than replaced.
        region.Cells.Clear();
        region.Cells.AddRange(newCells);
        region.RowCount--;
        return true;
    }

    public static bool RemoveColumn(UserBlockRegion region, int col)
    {
        // This works like RemoveRow but on columns: removing column 1 turns bottom_C4 into
        // bottom_B4.
        if (region.ColCount <= 1 || col < 1 || col > region.ColCount)
            return false;
        var kind = region.Kind;
        var newCells = new List<UserBlockCell>();
        foreach (var c in region.Cells)
        {
            if (c.Col == col)
                continue;
            if (c.Col < col)
                newCells.Add(c);
            else
            {
                var newC = c.Col - 1;
                newCells.Add(new UserBlockCell
                {
                    Row = c.Row,
                    Col = newC,
                    Id = UserBlockRegion.MakeCellId(kind, c.Row, newC),
                    Value = c.Value,
                    ValueKind = c.ValueKind,
                    HorizontalAlign = c.HorizontalAlign,
                    DecimalPlaces = c.DecimalPlaces,
                    ShowPercentSuffix = c.ShowPercentSuffix
                });
            }
        }

        region.Cells.Clear();
        region.Cells.AddRange(newCells);
        region.ColCount--;
        return true;
    }

    /// <summary>
    /// Returns false only when the sheet has no container. It returns true even if that kind was
    /// already null. Setting UserBlocks to null once both regions are gone means EnsureRegion will
    /// create a fresh container.
    /// </summary>
    public static bool RemoveRegion(SheetInstance sheet, UserBlockRegionKind kind)
    {
        if (sheet.UserBlocks is null)
            return false;
        if (kind == UserBlockRegionKind.Right)
            sheet.UserBlocks.Right = null;
        else
            sheet.UserBlocks.Bottom = null;
        if (sheet.UserBlocks.IsEmpty)
            sheet.UserBlocks = null;
        return true;
    }
}
