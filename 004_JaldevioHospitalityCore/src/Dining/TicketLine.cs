namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>
/// One line of a kitchen ticket.
///
/// A ticket is a record of what was <em>sent</em>, not what was sold: it
/// carries no price, because pricing belongs to the order and the sale,
/// and a kitchen printout that showed amounts would be a second bill
/// sitting in the kitchen where anyone could read it.
/// </summary>
public sealed record TicketLine(string Name, decimal Quantity, string Note, int Seat);
