using Jaldevio.Hospitality.Sync;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// The till's outbox sender while it is a station. Stations keep no outbox of their own; the
/// hub's outbox is the one that sends. So there is nothing for this sender to do, and every
/// round it reports is empty.
/// </summary>
public sealed class StationOutbox : IOutboxSender
{
    /// <summary>
    /// Handlers are dropped because this sender never changes; subscribing is harmless.
    /// </summary>
    public event Action? Changed
    {
        add { }
        remove { }
    }

    /// <summary>
    /// All counts zero and no error, every round.
    /// </summary>
    public Task<OutboxRound> SendDueAsync(CancellationToken ct) => Task.FromResult(new OutboxRound(0, 0, 0, 0, null));
}
