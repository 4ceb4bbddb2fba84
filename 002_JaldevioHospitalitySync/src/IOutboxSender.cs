namespace Jaldevio.Hospitality.Sync;

/// <summary>
/// Sends due outbox rows to the Jaldevio server.
/// </summary>
public interface IOutboxSender
{
    /// <summary>Raised from the sending thread after a row changes state, so a
    /// page can refresh its counters. Callers marshal to their own thread.</summary>
    event Action? Changed;

    /// <summary>One send round: claim due rows, post them.</summary>
    Task<OutboxRound> SendDueAsync(CancellationToken ct);
}
