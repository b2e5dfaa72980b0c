namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>A cell in the user's free-form computation grid.</summary>
public sealed class UserBlockCell
{
    /// <summary>
    /// Row and Col are set separately from Id. Nothing in this class keeps them consistent with the
    /// "r{row}c{col}" form, so code creating cells must set all three to agree.
    /// </summary>
    public required int Row { get; init; }
    public required int Col { get; init; }

    /// <summary>Stable id based on grid position: <c>"r{row}c{col}"</c>.</summary>
    public required string Id { get; init; }

    /// <summary>Raw user input: plain value or a <c>=</c>-prefixed formula.</summary>
    public string Value { get; set; } = "";

    /// <summary>True when <see cref="Value"/> is a formula expression (starts with <c>=</c>).</summary>
    public bool IsFormula => Value.StartsWith("=", StringComparison.Ordinal);

    /// <summary>How the cell text is interpreted when constant text is keyed in (including after a formula).</summary>
    public UserBlockCellValueKind ValueKind { get; set; }

    /// <summary>Horizontal alignment for block view and <c>getUserBlock</c> export.</summary>
    public UserBlockCellHorizontalAlign HorizontalAlign { get; set; }

    /// <summary>Fixed decimals for numeric display; <see langword="null"/> uses <see cref="ShowPercentSuffix"/> then year cost rules.</summary>
    public int? DecimalPlaces { get; set; }

    /// <summary>When true, numeric text and numeric results show a trailing <c>%</c> (does not scale the value).</summary>
    public bool ShowPercentSuffix { get; set; }
}
