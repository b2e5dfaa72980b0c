namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

/// <summary>Redigeringslås på filnivå.</summary>
public sealed record EditLockSnapshot(
    string LockToken,
    string HolderDisplay,
    DateTime IssuedAtUtc,
    long BaseRevision);

/// <summary>Revision och metadata för senaste sparning.</summary>
public sealed record RevisionInfo(
    long Revision,
    string LastSavedByDisplay,
    DateTime? LastSavedAtUtc);

/// <summary>Lås och revision tillsammans.</summary>
public sealed record FileMetaSnapshot(EditLockSnapshot Lock, RevisionInfo Revision);
