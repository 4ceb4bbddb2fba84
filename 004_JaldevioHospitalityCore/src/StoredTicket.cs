using Jaldevio.Hospitality.Core.Dining;

namespace Jaldevio.Hospitality.Core;

/// KOT lifecycle state the running client carries with each ticket (NEW→PRINTED→READY).
public sealed record StoredTicket(Ticket Ticket, TicketStatus Status,
    DateTimeOffset? PrintedAt, DateTimeOffset? ReadyAt);
