namespace Jaldevio.Hospitality.Sync;

/// <summary>The till's sync rounds. What a finished round promises: there is
/// something new to read in <see cref="Latest"/>.</summary>
public interface ITillSyncService
{
    /// <summary>
    /// Read by the update check at Start to decide whether to check immediately.
    /// </summary>
    SyncOutcome Latest { get; }

    /// <summary>Raised after <see cref="Latest"/> has been replaced.</summary>
    event Action<SyncOutcome>? Changed;

    /// <summary>
    /// Runs one round and returns its outcome.
    /// </summary>
    Task<SyncOutcome> SyncAsync(CancellationToken ct);
}
