namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>One line of a ticket, shown back to the till.</summary>
public sealed record TicketLineRow(string Quantity, string Name, string Note);
