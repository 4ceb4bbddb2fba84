namespace Jaldevio.Hospitality.Core.Outbox;

using Jaldevio.Hospitality.Core.Sync;

/// <summary>
/// How often the outbox replays a <em>held</em> batch, as opposed to a <em>failed</em> one.
/// Two different things, so two different clocks.
/// </summary>
public static class OutboxRetry
{
    /// <summary>
    /// How long a batch the server is <em>holding</em> waits before the outbox asks again.
    /// Not a failure — nothing is wrong with it.
    /// </summary>
    public static readonly TimeSpan HeldRecheck = TimeSpan.FromMinutes(2);

    /// <summary>When a failed batch is next due — the sync backoff, one knob for both.</summary>
    public static DateTimeOffset NextAttempt(int attempts, DateTimeOffset now, double jitter)
        => now + Backoff.Delay(attempts, jitter);
}
