namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>Everything the front desk needs about a day, in one read.</summary>
public sealed record DeskBoard(
    DateOnly Day,
    IReadOnlyList<Booking> Arrivals,
    IReadOnlyList<Booking> InHouse,
    IReadOnlyList<Booking> Departures,
    IReadOnlyList<Booking> Upcoming,
    IReadOnlyList<RoomCard> Rooms,
    IReadOnlyList<RoomType> Types,
    IReadOnlyList<RatePlan> Plans,
    bool RequireDetails = true)
{
    /// <summary>The count of vacant, clean rooms on the board.</summary>
    public int Free => this.Rooms.Count(r => r.Room.Status == HousekeepingStatus.VacantClean);

    /// <summary>The count of Dirty rooms.</summary>
    public int Dirty => this.Rooms.Count(r => r.Room.Status == HousekeepingStatus.VacantDirty);

    /// <summary>The count of Occupied rooms.</summary>
    public int Occupied => this.Rooms.Count(r => r.Room.Status == HousekeepingStatus.Occupied);

    /// <summary>The count of OutOfOrder rooms.</summary>
    public int OutOfOrder => this.Rooms.Count(r => r.Room.Status == HousekeepingStatus.OutOfOrder);
}

/// <summary>The outcome of asking a question that is valid to put.
/// A question with no booking is still an answer -- "nobody in rooms 3301 and
/// 3302 tonight" is a complete answer, and a distinct value from one that could
/// not be asked at all -- so nothing is thrown for it: the caller is holding an
/// answer and only has to look.  Only a question that cannot be asked is an
/// error.  `Ok` is false exactly when no booking was found.</summary>
public sealed record BookingAnswer(Booking? Booking, string Problem)
{
    /// <summary>Whether a booking was found.</summary>
    public bool Ok => this.Booking is not null;
}
