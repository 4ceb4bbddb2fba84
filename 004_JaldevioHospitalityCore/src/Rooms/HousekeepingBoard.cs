namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Every room and what to do with it. Who is leaving today is worked out here rather than on the
/// screen, because telling "occupied and leaving" from "occupied and fine" is the whole reason this
/// sheet exists — and that call belongs in one place.
/// </summary>
public sealed record HousekeepingBoard(
    DateOnly Day,
    IReadOnlyList<RoomCard> Rooms,
    IReadOnlySet<Guid> LeavingToday)
{
    /// <summary>Rooms waiting to be cleaned.</summary>
    public int ToClean => Rooms.Count(r => r.Room.Status == HousekeepingStatus.VacantDirty);

    /// <summary>Clean rooms that can be sold again.</summary>
    public int Ready => Rooms.Count(r => r.Room.Status == HousekeepingStatus.VacantClean);

    /// <summary>Rooms with a guest in them.</summary>
    public int Occupied => Rooms.Count(r => r.Room.Status == HousekeepingStatus.Occupied);

    /// <summary>Rooms out of order.</summary>
    public int OutOfOrder => Rooms.Count(r => r.Room.Status == HousekeepingStatus.OutOfOrder);
}
