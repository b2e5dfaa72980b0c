/*
 * Records that locate a user formula, as either a sheet row and year or a block cell, and list the
 * entries with a display label grouped by sheet.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public sealed record UserFormulaTarget(
    string SheetId,
    UserFormulaTargetKind Kind,
    string? RowId,
    int? Year,
    UserBlockRegionKind? BlockKind,
    int? BlockRow,
    int? BlockCol);

public sealed record UserFormulaListEntry(string DisplayLabel, UserFormulaTarget Target);

public sealed record UserFormulaSheetGroup(
    string SheetId,
    string SheetLabel,
    IReadOnlyList<UserFormulaListEntry> Entries);
