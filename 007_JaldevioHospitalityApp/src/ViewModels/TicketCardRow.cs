/*
 * Turns a stored kitchen or bar ticket into a display row at a given moment, working out its age
 * text, lateness level and per-line texts. Equality compares every field except the line list,
 * with LinesKey standing in for the lines' content.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>One kitchen / bar ticket in display form.</summary>
public sealed record TicketCardRow(
    Guid TicketId,
    string Title,          // "#12  ·  Table 4"
    string Waiter,
    string StationText,    // "Kitchen" / "Bar"
    string CourseText,     // "Course 2"
    string ElapsedText,    // "2 min"
    string Level,          // Ok | Late | Overdue
    bool IsCancel,
    bool IsNew,
    bool IsReady,
    IReadOnlyList<TicketLineRow> Lines,
    string LinesKey)
{
    /// <summary>
    /// A new ticket aged at least 10 minutes is Late, and at least 20 minutes is Overdue.
    /// </summary>
    public const int LateMinutes = 10;
    public const int OverdueMinutes = 20;

    /// <summary>
    /// Only new, non-cancel tickets can be marked ready.
    /// </summary>
    public bool CanReady => IsNew && !IsCancel;

    /// <summary>
    /// Blank parts are dropped, so a course-1 ticket shows only station and waiter.
    /// </summary>
    public string MetaText => string.Join("  ·  ",
        new[] { StationText, Waiter, CourseText }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>
    /// Lines is skipped because a list would be compared by reference; LinesKey holds its content
    /// as a string.
    /// </summary>
    public bool Equals(TicketCardRow? o) =>
        o is not null
        && TicketId == o.TicketId
        && Title == o.Title
        && Waiter == o.Waiter
        && StationText == o.StationText
        && CourseText == o.CourseText
        && ElapsedText == o.ElapsedText
        && Level == o.Level
        && IsCancel == o.IsCancel
        && IsNew == o.IsNew
        && IsReady == o.IsReady
        && LinesKey == o.LinesKey;

    /// <summary>
    /// Hashes a subset of what Equals compares, so equal rows always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(TicketId, ElapsedText, Level, IsNew, IsReady, LinesKey);

    public static TicketCardRow From(StoredTicket s, DateTimeOffset now)
    {
        var t = s.Ticket;
        var age = now - t.At;
        // A ticket stamped after now counts as zero age and shows "just now".
        if (age < TimeSpan.Zero) age = TimeSpan.Zero;

        // Example: 59 minutes gives "59 min"; 75 minutes gives "1 h 15 min".
        string elapsed = age < TimeSpan.FromMinutes(1) ? "just now"
                       : age.TotalHours < 1 ? $"{(int)age.TotalMinutes} min"
                       : $"{(int)age.TotalHours} h {age.Minutes:00} min";

        // Only new, non-cancel tickets escalate, so a ticket aged 15 minutes is Late.
        var level = s.Status != TicketStatus.New || t.Kind == TicketKind.Cancel ? "Ok"
                  : age.TotalMinutes >= OverdueMinutes ? "Overdue"
                  : age.TotalMinutes >= LateMinutes ? "Late"
                  : "Ok";

        // The seat is appended to the note, with the separator added only when the note is not
        // blank.
        var lines = t.Lines.Select(l => new TicketLineRow(
            MoneyText.Quantity(l.Quantity), l.Name,
            l.Note + (l.Seat > 0 ? (string.IsNullOrWhiteSpace(l.Note) ? "" : "  ·  ") + $"seat {l.Seat}" : "")))
            .ToList();

        var title = $"#{t.OrderNumber}  ·  {t.Label}";
        return new TicketCardRow(
            t.TicketId, title,
            t.WaiterName,
            t.Station == Station.Bar ? "Bar" : "Kitchen",
            t.Course > 1 ? $"Course {t.Course}" : "",
            elapsed, level,
            t.Kind == TicketKind.Cancel,
            s.Status == TicketStatus.New,
            s.Status == TicketStatus.Ready,
            lines,
            string.Join("|", lines.Select(l => $"{l.Quantity}~{l.Name}~{l.Note}")));
    }
}
