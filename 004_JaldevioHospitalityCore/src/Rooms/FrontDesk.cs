using System;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Check-in, moving a guest, and vacating a room.
///
/// Check-in opens a folio. Moving a room re-points the same folio to the new
/// room, with no gap in the guest's bill.
/// </summary>
public static class FrontDesk
{
    /// <summary>
    /// Checks a booking in: the guest, the optional ID, the room. Returns the
    /// opened folio - check-in is never done without one - and the room, now
    /// occupied.
    /// </summary>
    public static (Folio? Folio, Room? Room, string? Problem) CheckIn(
        Booking booking,
        Room room,
        GuestRegistration? registration,
        DateOnly businessDate,
        Guid folioId,
        int folioNumber,
        DateTimeOffset at,
        Guid? dirtyRoomApprovedBy = null,
        Guid? roomPoolTypeId = null,
        bool requireDetails = true)
    {
        // The booking's own check-in decides whether a dirty room or missing guest details are
        // allowed; no folio is opened unless it succeeds.
        var outcome = booking.CheckIn(room, registration, businessDate, at, dirtyRoomApprovedBy,
            roomPoolTypeId, requireDetails);
        if (!outcome.Ok)
        {
            return (null, null, outcome.Problem);
        }
        // The folio and the occupied room are returned together, so a caller should never persist
        // one without the other.
        var folio = Folio.Open(folioId, folioNumber, booking, room, at);
        return (folio, Housekeeping.Set(room, HousekeepingStatus.Occupied), null);
    }

    /// <summary>
    /// The guest changes room mid-stay. The old room goes dirty, the new one
    /// becomes occupied, and the folio is re-pointed to the new room - all in
    /// one step.
    /// </summary>
    public static (Room? OldRoom, Room? NewRoom, string? Problem) MoveRoom(
        Booking booking, Folio folio, Room oldRoom, Room newRoom,
        Guid? roomPoolTypeId = null)
    {
        // A closed folio stops the move before the booking changes, so booking and folio never
        // point at different rooms.
        if (!folio.IsOpen)
        {
            return (null, null, "This folio is closed.");
        }
        var outcome = booking.MoveRoom(newRoom, roomPoolTypeId);
        if (!outcome.Ok)
        {
            return (null, null, outcome.Problem);
        }
        // The folio keeps its id and lines and is only re-pointed, so the charges already posted
        // stay on the same bill.
        folio.MovedTo(newRoom);
        // The old room becomes vacant and dirty rather than clean, matching VacateRoom.
        return (Housekeeping.Set(oldRoom, HousekeepingStatus.VacantDirty),
                Housekeeping.Set(newRoom, HousekeepingStatus.Occupied), null);
    }

    /// <summary>
    /// The room leaves when the guest does: dirty, because a room only becomes
    /// clean by being cleaned.
    /// </summary>
    public static Room VacateRoom(Room room)
        => Housekeeping.Set(room, HousekeepingStatus.VacantDirty);
}

/// <summary>A room as the front-desk screen lays it out.</summary>
public sealed record RoomCard(
    Room Room,
    string TypeName,
    Booking? Guest,
    bool GuestShortStay = false);

/// <summary>A room choice at check-in, with whether it is dirty.</summary>
public sealed record RoomChoice(Room Room, bool IsDirty);
