using System.Linq;
using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>
/// A kitchen/bar ticket. One is printed per (station, course) group of lines,
/// so a kitchen ticket shows only kitchen food and a bar ticket only drinks.
/// Cancellations are their own ticket.
/// </summary>
public sealed record Ticket(
    Guid TicketId, Guid OrderId, int OrderNumber, string Label, string WaiterName,
    Station Station, int Course, TicketKind Kind, DateTimeOffset At,
    IReadOnlyList<TicketLine> Lines);

/// <summary>Turns an order's lines into printable, typed tickets.</summary>
public static class TicketBuilder
{
    /// <summary>One ticket per (station, course) among food lines; counter items never ticketed.</summary>
    internal static IReadOnlyList<Ticket> New(
        Order order, IReadOnlyList<OrderLine> lines, DateTimeOffset at) =>
        lines.Where(l => l.Station != Station.Counter)
             .GroupBy(l => (l.Station, l.Course))
             .OrderBy(g => g.Key.Station).ThenBy(g => g.Key.Course)
             .Select(g => new Ticket(Guid.CreateVersion7(), order.OrderId, order.Number,
                 order.Label, order.WaiterName, g.Key.Station, g.Key.Course, TicketKind.New, at,
                 g.Select(l => new TicketLine(l.Name, l.Quantity, l.Note, l.Seat)).ToList()))
             .ToList();

    /// <summary>A voided line on a sent order becomes a cancel ticket at its station.</summary>
    public static Ticket? Cancellation(Order order, Guid lineId, DateTimeOffset at)
    {
        // Looks the line up in the order itself, so a line id that isn't on this order yields no
        // ticket rather than an error.
        var line = order.Lines.FirstOrDefault(x => x.LineId == lineId);
        // Only a voided line gets a cancel ticket; counter items were never ticketed, so there is
        // nothing at a station to cancel.
        if (line is null || line.Status != LineStatus.Voided || line.Station == Station.Counter)
            return null;
        // A cancel ticket always carries exactly one line, even if other lines of the same course
        // were voided at the same time.
        return new Ticket(Guid.CreateVersion7(), order.OrderId, order.Number, order.Label,
            order.WaiterName, line.Station, line.Course, TicketKind.Cancel, at,
            new[] { new TicketLine(line.Name, line.Quantity, line.Note, line.Seat) });
    }
}

/// <summary>Lays a ticket out for a thermal printer. One station and course, so it reads fast.</summary>
public static class TicketRenderer
{
    /// <summary>
    /// Any station other than Kitchen or Bar prints as COUNTER, including values added to the enum
    /// later.
    /// </summary>
    public static string StationName(Station s) => s switch
    {
        Station.Kitchen => "KITCHEN",
        Station.Bar => "BAR",
        _ => "COUNTER",
    };

    public static IReadOnlyList<ReceiptLine> Render(
        Ticket t, PrinterProfile profile, TimeZoneInfo? zone = null)
    {
        // Every width below is in printer columns; large text is double width, so it gets half of
        // them.
        var w = profile.Columns;
        var lines = new List<ReceiptLine>();

        void Write(string text, bool bold = false, bool large = false)
        {
            // Wrapping at half width for large text keeps a double-width line from running past
            // the paper edge.
            foreach (var part in ReceiptRenderer.Wrap(text, large ? w / 2 : w))
                lines.Add(new ReceiptLine(part, LineAlign.Center, bold, large));
        }

        Write(StationName(t.Station), bold: true, large: true);
        // The cancel banner sits between station and table label so it cannot be missed before the
        // items are read.
        if (t.Kind == TicketKind.Cancel) Write("*** CANCEL ***", bold: true, large: true);
        Write(t.Label, bold: true, large: true);

        // The stored time is converted to the till's zone (or the machine's local zone) before
        // printing, so a ticket shows wall-clock time at the pass.
        var at = TimeZoneInfo.ConvertTime(t.At, zone ?? TimeZoneInfo.Local);
        lines.Add(new ReceiptLine(
            ReceiptRenderer.TwoColumns($"Order {t.OrderNumber}", at.ToString("HH:mm"), w),
            LineAlign.Left));
        // Course 1 is left unlabelled; only later courses print "Course n" on the right.
        lines.Add(new ReceiptLine(
            ReceiptRenderer.TwoColumns(t.WaiterName, t.Course > 1 ? $"Course {t.Course}" : "", w),
            LineAlign.Left));
        lines.Add(new ReceiptLine(new string('=', w), LineAlign.Left));

        // Double height so a cook reads it across the pass; wrapped so it never
        // overflows the (narrower) large-text width.
        foreach (var line in t.Lines)
        {
            // A seat of zero or less means no seat was given, and the seat suffix is left off.
            var itemText = Sales.MoneyText.Quantity(line.Quantity) + " x " + line.Name
                      + (line.Seat > 0 ? $"  (seat {line.Seat})" : "");
            foreach (var part in ReceiptRenderer.Wrap(itemText, w / 2))
                lines.Add(new ReceiptLine(part, LineAlign.Left, Bold: true, Large: true));
            // Notes are bold but normal size and indented with ">>", so they read as belonging to
            // the item above.
            if (!string.IsNullOrWhiteSpace(line.Note))
                foreach (var part in ReceiptRenderer.Wrap("  >> " + line.Note, w))
                    lines.Add(new ReceiptLine(part, LineAlign.Left, Bold: true));
        }

        // The closing rule matches the opening one, marking where a torn ticket ends.
        lines.Add(new ReceiptLine(new string('=', w), LineAlign.Left));
        return lines;
    }
}
