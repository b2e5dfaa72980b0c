/*
 * Exceptions for the checkout and save flow, each carrying the lock or revision state found on the
 * file so a caller can report who holds it or how far it moved. The required init properties must
 * be set in an object initializer wherever one is thrown.
 */
namespace Valravan.Welvoria.Domain.Planning.FormulaModel;

public sealed class CheckoutFailedAlreadyLockedException : Exception
{
    /// <summary>Låsets nuvarande innehåll.</summary>
    public required EditLockSnapshot Existing { get; init; }

    public CheckoutFailedAlreadyLockedException()
        : base("Filen är redan utcheckad av en annan användare.")
    {
    }
}

public sealed class SaveFailedLockMissingException : Exception
{
    /// <summary>
    /// The lock state currently stored on the file, which did not match the lock the saver
    /// presented.
    /// </summary>
    public required EditLockSnapshot Existing { get; init; }

    public SaveFailedLockMissingException()
        : base("Det redigeringslås du höll matchar inte filens nuvarande låstillstånd.")
    {
    }
}

/// <summary>
/// ExpectedRevision is the revision the caller checked out against, and Actual is the file's
/// current revision and last-save details.
/// </summary>
public sealed class SaveFailedRevisionConflictException : Exception
{
    public required long ExpectedRevision { get; init; }

    public required RevisionInfo Actual { get; init; }

    public SaveFailedRevisionConflictException()
        : base("Filens revision har ändrats av en annan användare sedan du checkade ut.")
    {
    }
}

/// <summary>Sparning över en utcheckad fil blockeras när någon annan håller utcheckningen.</summary>
public sealed class SaveBlockedReadOnlyException : Exception
{
    /// <summary>Filens sökväg som försökte skrivas till.</summary>
    public required string Path { get; init; }

    public SaveBlockedReadOnlyException()
        : base(
            "Kan inte spara över en utcheckad fil utan att själv hålla utcheckningen. Använd «Checka ut» eller «Spara som» till en annan fil.")
    {
    }
}
