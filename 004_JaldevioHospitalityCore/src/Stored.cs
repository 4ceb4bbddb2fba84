namespace Jaldevio.Hospitality.Core;

/// Carries the entity Version onto the client. Contracts entities don't expose Version,
/// but the client needs it for optimistic concurrency on the next write intent.
public sealed record Stored<T>(T Item, long Version);

/// Raised on a version conflict.
public sealed class ConcurrencyConflictException : Exception
{
    /// <summary>
    /// Get-only, so it can be assigned only during construction, never changed afterwards.
    /// </summary>
    public string What { get; }

    public ConcurrencyConflictException(string what)
        : base($"The {what} was changed by someone else.") => What = what;
}
