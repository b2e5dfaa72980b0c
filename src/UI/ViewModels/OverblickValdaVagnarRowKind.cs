namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>
/// EmptyState is the default (0) for an unset row kind.
/// </summary>
public enum OverblickValdaVagnarRowKind
{
    /// <summary>Tom vagnbredd — inga valda vagnar i planen.</summary>
    EmptyState,

    /// <summary>Ett vagnblad (mål IB/FASIB och OBJNR/FASNR framtvingas av <see cref="ProgramrapportOverblickEvaluator" />).</summary>
    VagnProjection,
}
