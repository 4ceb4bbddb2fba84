/*
 * Turns booking and room data from a DeskBoard into display records for the front desk: guest
 * cards, room tiles, room choices and label pairs for pickers. GuestRow, RoomTileRow and
 * RoomChoiceRow each build themselves in a static From that reads the source objects and produces
 * ready-made text and flags. GuestRow also takes the active tab name and uses the board's current
 * day to pick its warning and which actions are allowed.
 */
using System.Globalization;
using Jaldevio.Hospitality.Core.Rooms;

namespace Jaldevio.Hospitality.App.ViewModels;

// One guest, how it reads on a card.
public sealed record GuestRow(Guid BookingId, string Title, string RoomText,
    string Meta, string Contact, string Flag, bool HasFlag, bool CanCheckIn,
    bool CanCancel, bool CanNoShow, bool CanFolio)
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Invariant culture keeps English day and month names whatever the machine's culture, giving
    /// text such as "Mon 3 Mar".
    /// </summary>
    static string ShortDate(DateOnly d) => d.ToString("ddd d MMM", Inv);

    public static GuestRow From(Booking b, DeskBoard board, string tab)
    {
        // Yields a number only when the booking has a room and that room is on the board;
        // otherwise RoomText falls back to "no room yet".
        string? roomNumber = b.RoomId is Guid id
            ? board.Rooms.FirstOrDefault(r => r.Room.RoomId == id)?.Room.Number : null;
        string typeName = board.Types.FirstOrDefault(
            t => t.RoomTypeId == b.RoomTypeId)?.Name ?? "";
        string party = b.Adults + (b.Adults == 1 ? " adult" : " adults")
            + (b.Children > 0 ? $", {b.Children} {(b.Children == 1 ? "child" : "children")}" : "");
        RoomType? roomType = board.Types.FirstOrDefault(t => t.RoomTypeId == b.RoomTypeId);
        // Short-stay types show their own StayText; others count nights, so 1 gives "1 night" and
        // 3 gives "3 nights".
        string length = roomType is { IsShortStay: true } ? roomType.StayText
            : b.Nights + (b.Nights == 1 ? " night" : " nights");
        string flag = "";
        // At most one flag is set: a late arrival or an overstay, checked against the current tab,
        // outranks the overbooked warning.
        if (tab == "arrivals" && b.Arrival < board.Day)
            flag = "Was due " + ShortDate(b.Arrival);
        else if ((tab == "inhouse" || tab == "departures") && b.Departure < board.Day)
            flag = "Should have left " + ShortDate(b.Departure);
        else if (b.Overbooked)
            flag = "Overbooked: no room was free when this was taken";
        string meta = roomType is { IsShortStay: true }
            ? $"{ShortDate(b.Arrival)}  ·  {length}  ·  {party}"
            : $"{ShortDate(b.Arrival)} to {ShortDate(b.Departure)}  ·  {length}  ·  {party}";
        // A blank phone is dropped, so the contact line may be just "Booking #N".
        string contact = string.Join("  ·  ",
            new[] { $"Booking #{b.Number}", b.Phone }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Actions apply only to Reserved bookings: arrival yesterday allows check-in and no-show,
        // arrival today allows check-in only, and a future arrival allows neither.
        bool pending = b.Status == BookingStatus.Reserved;
        return new GuestRow(b.BookingId, b.GuestName ?? "",
            roomNumber is null ? (typeName.Length > 0 ? typeName + ", no room yet" : "No room yet")
                : "Room " + roomNumber + (typeName.Length > 0 ? "  ·  " + typeName : ""),
            meta, contact, flag, flag.Length > 0,
            CanCheckIn: pending && b.Arrival <= board.Day,
            CanCancel: pending,
            CanNoShow: pending && board.Day > b.Arrival,
            CanFolio: b.Status == BookingStatus.CheckedIn);
    }
}

public sealed record RoomTileRow(Guid RoomId, string Number, string TypeName,
    string StateKey, string StateText, string GuestText, string Meta)
{
    public static RoomTileRow From(RoomCard c, DateOnly day)
    {
        // Any status not listed here, OutOfOrder included, maps to the "ooo" key.
        var (key, text) = c.Room.Status switch
        {
            HousekeepingStatus.VacantClean => ("clean", "Ready"),
            HousekeepingStatus.VacantDirty => ("dirty", "Needs cleaning"),
            HousekeepingStatus.Occupied => ("occupied", "Occupied"),
            _ => ("ooo", "Out of order"),
        };
        string guest = c.Guest is { } gn ? gn.GuestName : "";
        // The short-stay note outranks the departure date, and the status note appears only for an
        // out-of-order room with no guest.
        string meta = c.Guest is { } g && c.GuestShortStay ? "Short stay: leaves today"
            : c.Guest is { } gu ? "Leaves " + gu.Departure.ToString("ddd d MMM", CultureInfo.InvariantCulture)
            : c.Room.Status == HousekeepingStatus.OutOfOrder ? (c.Room.StatusNote ?? "") : "";
        return new RoomTileRow(c.Room.RoomId, c.Room.Number, c.TypeName, key, text, guest, meta);
    }
}

public sealed record RoomChoiceRow(Guid RoomId, bool IsDirty, string Text)
{
    public static RoomChoiceRow From(RoomChoice c) => new(c.Room.RoomId, c.IsDirty,
        c.IsDirty ? "Room " + c.Room.Number + "  (not cleaned yet: needs a supervisor)"
            : "Room " + c.Room.Number + "  (ready)");
}

public sealed record PlanOption(Guid? Id, string Text);
public sealed record SourceOption(BookingSource Source, string Text);
