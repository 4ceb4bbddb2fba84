using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldevio.Hospitality.Core.Rooms;

public sealed record AvailabilityResult(int MinFree, IReadOnlyList<(DateOnly Night, int Free)> ByNight)
{
    public bool IsAvailable => MinFree > 0;
}

/// <summary>Work out whether a room type can take a booking. A night is free
/// when the type has fewer active bookings on it than it has usable rooms.</summary>
public static class Availability
{
    /// <summary>Free rooms of a type on one night.</summary>
    public static int FreeOn(Guid roomTypeId, DateOnly night,
        IEnumerable<Room> rooms, IEnumerable<Booking> bookings,
        Guid? ignoreBookingId = null)
    {
        // Out-of-order and inactive rooms are left out of the supply, so bookings can outnumber
        // rooms. The result can then be negative.
        var total = rooms.Count(r => r.RoomTypeId == roomTypeId && r.IsActive && r.Status != HousekeepingStatus.OutOfOrder);
        // A booking is counted by type, not by room, so an unassigned booking still uses up a room
        // of its type.
        var taken = bookings.Count(b =>
                ignoreBookingId != b.BookingId
                && b.RoomTypeId == roomTypeId
                && b.HoldsRoom
                // A night from Arrival up to, but not including, Departure.
                && b.Arrival <= night && night < b.Departure);
        return total - taken;
    }

    /// <summary>Free rooms for each night of a span, and for the span as a whole.</summary>
    public static AvailabilityResult Check(Guid roomTypeId,
        DateOnly arrival, DateOnly departure,
        IReadOnlyCollection<Room> rooms, IReadOnlyCollection<Booking> bookings,
        Guid? ignoreBookingId = null)
    {
        var byNight = new List<(DateOnly Night, int Free)>();
        // Departure is exclusive, so a two-night stay checks arrival and the next day only.
        for (var d = arrival; d < departure; d = d.AddDays(1))
        {
            byNight.Add((d, FreeOn(roomTypeId, d, rooms, bookings, ignoreBookingId)));
        }
        return new AvailabilityResult(
            byNight.Count == 0 ? 0 : byNight.Min(n => n.Free),
            byNight);
    }

    /// <summary>The rooms a booking can be moved onto: of the booking's type, or
    /// of the pool type when one is given, free for the whole stay, and not
    /// needing cleaning.</summary>
    public static IReadOnlyList<Room> RoomsToOffer(Booking booking,
        IEnumerable<Room> rooms, IEnumerable<Booking> others,
        Guid? roomPoolTypeId = null)
    {
        // This checks a specific room's bookings rather than type counts. Only rooms that are
        // clean now are offered.
        return rooms
            .Where(r => r.RoomTypeId == (roomPoolTypeId ?? booking.RoomTypeId)
                && r.IsActive
                && r.Status == HousekeepingStatus.VacantClean
                && !others.Any(o =>
                    o.BookingId != booking.BookingId
                    && o.HoldsRoom
                    && o.RoomId == r.RoomId
                    && o.Arrival < booking.Departure && booking.Arrival < o.Departure))
            .OrderBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
