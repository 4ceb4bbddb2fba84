using Jaldevio.Hospitality.Sync;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// The till's sync "service" while it is a station. A station has no sync of its own: it works
/// through the hub, which syncs with Jaldevio Books. This class only reports that link as healthy.
/// </summary>
public sealed class StationSync(TimeProvider clock, string hubName) : ITillSyncService
{
    /// <summary>
    /// The first outcome is stamped at construction, before any round has run.
    /// </summary>
    public SyncOutcome Latest { get; private set; } =
        new(SyncHealth.Ok, $"Working through the hub ({hubName})", clock.GetUtcNow(), 0);
    public event Action<SyncOutcome>? Changed;

    /// <summary>Reports the hub link as healthy; there is no round of its own to run.</summary>
    public Task<SyncOutcome> SyncAsync(CancellationToken ct)
    {
        // Every call makes a fresh outcome, so the time stamp moves even though the health never
        // changes.
        Latest = Healthy(clock, hubName);
        Changed?.Invoke(Latest);
        return Task.FromResult(Latest);
    }

    private static SyncOutcome Healthy(TimeProvider clock, string hub) =>
        new(SyncHealth.Ok, $"Working through the hub ({hub}). The hub syncs with Jaldevio Books.", clock.GetUtcNow(), 0);
}
