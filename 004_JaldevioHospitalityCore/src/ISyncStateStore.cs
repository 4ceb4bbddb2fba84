namespace Jaldevio.Hospitality.Core;

/// <summary>Persistence for the pos↔cloud sync checkpoints — the floor, full-sync and catalogue cursors.</summary>
public interface ISyncStateStore
{
    /// <summary>
    /// One state object holds every cursor, so a save writes them together.
    /// </summary>
    Task<SyncState> GetAsync(CancellationToken ct = default);
    Task SaveAsync(SyncState state, CancellationToken ct);
}
