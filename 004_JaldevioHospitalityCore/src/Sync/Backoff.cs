namespace Jaldevio.Hospitality.Core.Sync;

/// <summary>
/// The retry cadence for an unreachable server. Deterministic given a jitter value, so the
/// schedule is testable without a random source.
/// </summary>
public static class Backoff
{
    /// <summary>The first delay (5s) and the cap the schedule grows to (5m).</summary>
    public static readonly TimeSpan First = TimeSpan.FromSeconds(5), Cap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Delay for an attempt, exponential from <see cref="First"/> up to <see cref="Cap"/>, scaled
    /// by a jitter in [0,1] mapped onto ±20% — synchronised tills must not re-probe in lockstep.
    /// </summary>
    public static TimeSpan Delay(int attempt, double jitter)
    {
        // An attempt of zero or below is treated as the first attempt.
        attempt = Math.Max(1, attempt);
        // The exponent stops at 10 so Pow stays small. Attempt 1 waits 5s and attempt 2 waits 10s.
        // From attempt 7 on, 320s is capped to 300s.
        var backoff = Math.Min(First.TotalSeconds * Math.Pow(2, Math.Min(attempt - 1, 10)), Cap.TotalSeconds);
        // A jitter of 0 scales by 0.8, 0.5 by 1.0 and 1 by 1.2.
        var swing = 0.8 + 0.4 * Math.Clamp(jitter, 0d, 1d);
        // The cap is applied again so an upward swing never passes 5m. Once the cap is reached,
        // delays fall between 240s and 300s.
        return TimeSpan.FromSeconds(Math.Min(backoff * swing, Cap.TotalSeconds));
    }
}
