namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>
/// Voided lines stay as rows with a status rather than being removed.
/// </summary>
public enum LineStatus { Pending = 1, Sent = 2, Voided = 3 }
public enum OrderKind { DineIn = 1, BarTab = 2, Takeaway = 3 }

/// <summary>
/// Doctrine §5.13: Billed is reopenable; Settled/Cancelled/WrittenOff are terminal (void
/// after settle is a separate via Manager flow, never a status edit).
/// </summary>
public enum OrderStatus { Open = 1, Billed = 2, Settled = 3, Cancelled = 4, WrittenOff = 5 }

/// <summary>
/// Counter is a station value too, so a ticket line can name it alongside Kitchen and Bar.
/// </summary>
public enum Station { Kitchen = 1, Bar = 2, Counter = 3 }

/// <summary>Free/Occupied/Billed are MATERIALIZED (fast map reads); Reserved is COMPUTED from reservations, not a column write.</summary>
public enum TableState { Free = 0, Occupied = 1, Billed = 2 }

// ── Kitchen and bar tickets ──
public enum TicketKind { New = 1, Cancel = 2 }
