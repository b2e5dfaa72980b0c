namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>
/// One row in the expanded (transposed) Egen rapport grid. The expanded grid uses synthetic IDs for
/// scenario-swept rows: <c>{SourceRad.Id}__{ScenarioId}</c>. These synthetic IDs are never persisted
/// to PlanState and never registered as dependency-graph nodes. Hierarchy (parent-child calculation)
/// for swept rows is resolved against the source rader, not the expanded rows.
/// </summary>
public sealed class EgenRapportExpandedRow
{
    /// <summary>
    /// The originating <see cref="EgenRapportRadSpec"/>. Null only for group header spacer rows
    /// inserted before each Live scenario sweep; those rows have empty grid cells and no hierarchy.
    /// </summary>
    public EgenRapportRadSpec? SourceRad { get; init; }

    /// <summary>Null for non-sweep rows and group header rows.</summary>
    public string? ScenarioId { get; init; }

    /// <summary>
    /// <c>"{SourceRad.Id}__{ScenarioId}"</c> for sweep rows;
    /// <c>"HEADER__{ScenarioId}"</c> for group header rows.
    /// </summary>
    public required string DisplayLabel { get; init; }

    /// <summary>
    /// This flag lets consumers detect header rows without parsing the HEADER__ prefix in
    /// DisplayLabel. It goes together with SourceRad being null.
    /// </summary>
    public bool IsGroupHeader { get; init; }

    /// <summary>
    /// Indent level for the label cell: 0 for group-header and plain rows, 1 for sweep rows
    /// (inner rows of a scenario group). Used by <c>EgenRapportCustomRows</c> to apply left-indent
    /// styling without inspecting the synthetic ID format.
    /// </summary>
    public int LabelIndentLevel { get; init; }
}
