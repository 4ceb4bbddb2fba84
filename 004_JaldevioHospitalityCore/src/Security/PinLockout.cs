namespace Jaldevio.Hospitality.Core.Security;

/// <summary>
/// A four-digit PIN is 10,000 guesses, which any loop clears in moments, so this is not optional
/// once PINs sit in a store.
/// </summary>
public sealed record LockoutState(int FailedCount, DateTimeOffset? LockedUntil)
{
    /// <summary>
    /// Assign Clear after a good sign-in to reset both the count and the lock.
    /// </summary>
    public static readonly LockoutState Clear = new(0, null);
}

public static class PinLockout
{
    public const int FreeTries = 5;

    public static bool IsLocked(LockoutState state, DateTimeOffset now) =>
        state.LockedUntil is { } until && until > now;

    public static TimeSpan? Remaining(LockoutState state, DateTimeOffset now) =>
        IsLocked(state, now) ? state.LockedUntil!.Value - now : null;

    /// <summary>Tries left before the next timeout, for honest copy every attempt.</summary>
    public static int TriesLeft(LockoutState state) => Math.Max(0, FreeTries - state.FailedCount);

    /// <summary>
    /// Escalating: 5 free tries, then 5 minutes, 15, then 30 from then on.
    /// </summary>
    public static LockoutState OnFailure(LockoutState state, DateTimeOffset now)
    {
        var failed = state.FailedCount + 1;
        // The fifth failure (failed == FreeTries) is the first to lock, so the first four failures
        // bring no wait.
        if (failed < FreeTries)
        {
            return new LockoutState(failed, null);
        }
        // The sixth failure gives 15 minutes, and the seventh and every later failure give 30. The
        // count only grows until state is reset.
        var minutes = (failed - FreeTries) switch { 0 => 5, 1 => 15, _ => 30 };
        return new LockoutState(failed, now.AddMinutes(minutes));
    }
}
