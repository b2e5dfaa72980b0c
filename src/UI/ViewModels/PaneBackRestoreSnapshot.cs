namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>Sparad kontext för «bakåt-kedjan».</summary>
public sealed record PaneBackRestoreSnapshot(
    string RowId,
    PaneBackRestoreKind Kind,
    int? DataYear = null);
