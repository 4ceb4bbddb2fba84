using Jaldevio.Hospitality.Core.Dining;

namespace Jaldevio.Hospitality.Core;

/// <summary>
/// Persistence for tickets and their per-dispatch print outbox.
/// Station filtering is per TICKET, not per dispatch: one send can name both a kitchen card and a bar
/// card, and a mixed dispatch must stay mixed for the server's mirror — only the printed copies split.
/// </summary>
public interface ITicketStore
{
    /// <summary>
    /// Active tickets for a station screen, oldest first, lines included.
    /// A ticket qualifies if ≥1 line is for that station (§5.13's per-ticket station set).
    /// </summary>
    Task<IReadOnlyList<StoredTicket>> ActiveAsync(Station? station, CancellationToken ct = default);

    /// <summary>Undigested dispatches, oldest first — the startup reconcile backstop.</summary>
    Task<IReadOnlyList<StoredTicket>> UnprintedAsync(CancellationToken ct);

    /// <summary>
    /// Marking printed removes the dispatch from the unprinted list that startup reconciliation
    /// reprints.
    /// </summary>
    Task MarkPrintedAsync(Guid ticketId, DateTimeOffset at, CancellationToken ct);

    /// <summary>KDS "ready" / "done" — tap a card out. Marks every active dispatch of the product's
    /// order for that station, so one tap dispatches the whole course.</summary>
    Task SetStatusAsync(Guid ticketId, TicketStatus status, DateTimeOffset at, CancellationToken ct = default);
}

/// <summary>KDS card state. New and Ready are the active set; Done archives.</summary>
public enum TicketStatus { New = 1, Ready = 2, Done = 3 }
