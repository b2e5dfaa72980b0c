/*
 * Defines list items and the outcome of a rate-curve pick list: cancelled, or a curve row id
 * chosen for selection or editing.
 */
namespace Valravan.Welvoria.Services;

public sealed class RateCurveListItem
{
    public required string Id { get; init; }

    public required string Label { get; init; }
}

public abstract record RateCurvePickListResult;

public sealed record RateCurvePickListCancelled : RateCurvePickListResult;

public sealed record RateCurvePickListSelected(string CurveRowId) : RateCurvePickListResult;

public sealed record RateCurvePickListEdit(string CurveRowId) : RateCurvePickListResult;
