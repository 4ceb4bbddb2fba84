namespace Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Catalogue; using Jaldevio.Hospitality.Core.Sales;

/// <summary>A person at the desk — the waiter taking an order or the cashier settling it.</summary>
public sealed record Actor(Guid Id, string Name);

/// <summary>One open order as the waiter's drawer lists it — the order's identity, how it looks
/// on a till, and how long it has been open.</summary>
public sealed record OrderCard(Guid OrderId, int Number, string Label, int Covers,
    OrderStatus Status, string WaiterName, DateTimeOffset OpenedAt, long OwingMinor, bool HasPending);

/// <summary>A table as a waiter's tile — the table, the section it sits in, and the order
/// (when it carries one) behind it. A free table has no order.</summary>
public sealed record TableTile(DiningTable Table, string SectionName, TableState State, OrderCard? Order);

/// <summary>A waiter's whole view of the house: every table, and the tabs — the bar orders —
/// shown alongside them.</summary>
public sealed record FloorBoard(IReadOnlyList<TableTile> Tables, IReadOnlyList<OrderCard> Tabs);

/// <summary>The outcome of one thing a waiter or cashier asks the desk to do. When Ok is false,
/// Problem says what stopped it, and there is no order to show.</summary>
public sealed record DeskResult(bool Ok, string? Problem, Order? Order = null, long Version = 0,
    IReadOnlyList<Ticket>? Tickets = null)
{
    /// <summary>
    /// A failed result leaves Order and Tickets null and Version at zero, so callers must check Ok
    /// before reading any of them; a zero Version here is not a real order version.
    /// </summary>
    public static DeskResult Fail(string problem) => new(false, problem);
}

/// <summary>The cashier's answer to a settle request — the sale booked, or the reason it was
/// refused.</summary>
public sealed record SettleOutcome(SaleRecord? Sale, string? Problem)
{
    /// <summary>
    /// Success is judged only by whether a sale is present, so a non-null Problem alongside a Sale
    /// still reads as Ok; callers should build this with exactly one of the two set.
    /// </summary>
    public bool Ok => this.Sale is not null;
}
