using System.Globalization;
using Jaldevio.Hospitality.Core.Rooms;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed record RoomHkRow(Guid RoomId, string Number, string TypeName,
    string StateKey, string StateText, string GuestText, string Meta,
    bool CanClean, bool CanDirty, bool CanOut, bool CanBack, bool Leaving)
{
    public static RoomHkRow From(RoomCard c, bool leavingToday)
    {
        // Any status not listed, including values added later, falls to the out-of-order label.
        var (key, text) = c.Room.Status switch
        {
            HousekeepingStatus.VacantClean => ("clean", "Ready"),
            HousekeepingStatus.VacantDirty => ("dirty", "Needs cleaning"),
            HousekeepingStatus.Occupied => ("occupied", "Occupied"),
            _ => ("ooo", "Out of order"),
        };

        // For an out-of-order room the note replaces any departure text, and a missing note shows
        // as empty. Short stay is checked before the departure date, so such a guest never shows a
        // date.
        var meta = c.Room.Status == HousekeepingStatus.OutOfOrder
            ? c.Room.StatusNote ?? ""
            : c.Guest is not null && c.GuestShortStay ? "Short stay: leaves today"
            : c.Guest is { } g ? (leavingToday ? "Leaves today" : "Leaves " + g.Departure.ToString("ddd d MMM", CultureInfo.InvariantCulture))
            : "";

        // Occupied rooms allow no change. Out of order is only reachable from clean or dirty.
        return new RoomHkRow(c.Room.RoomId, c.Room.Number, c.TypeName, key, text,
            c.Guest?.GuestName ?? "", meta,
            CanClean: c.Room.Status == HousekeepingStatus.VacantDirty,
            CanDirty: c.Room.Status == HousekeepingStatus.VacantClean,
            CanOut: c.Room.Status is HousekeepingStatus.VacantDirty or HousekeepingStatus.VacantClean,
            CanBack: c.Room.Status == HousekeepingStatus.OutOfOrder,
            Leaving: leavingToday);
    }
}

/// <summary>A view chip / filter togglebutton. <see cref="IsOn"/> drives the highlight.</summary>
public sealed record HkChip(string Key, string Text, bool IsOn);
