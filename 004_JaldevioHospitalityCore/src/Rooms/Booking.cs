namespace Jaldevio.Hospitality.Core.Rooms;


/// <summary>
/// One reservation of rooms: the guest, the room type they want, and the nights, plus what has
/// happened since — checked in, moved, checked out, cancelled, no-show.
///
/// <para>A booking that is Reserved or CheckedIn still holds space. The room number on it stays
/// empty until someone says which room the guest is in — when the desk assigns one, at check-in,
/// or when the guest is moved.</para>
/// </summary>
public sealed class Booking
{
    public Guid BookingId { get; }
    public int Number { get; }

    public string GuestName { get; private set; }
    public string? Phone { get; private set; }
    public string? Email { get; private set; }

    public DateOnly Arrival { get; private set; }
    public DateOnly Departure { get; private set; }

    public Guid RoomTypeId { get; }
    public Guid? RoomId { get; private set; }
    public int Adults { get; private set; }
    public int Children { get; private set; }
    public Guid? RatePlanId { get; private set; }
    public BookingSource Source { get; }
    public string? Notes { get; private set; }

    public BookingStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; }
    public bool Overbooked { get; }
    public Guid? OverbookApprovedBy { get; }

    public string? CloseReason { get; private set; }
    public Guid? CloseApprovedBy { get; private set; }

    public GuestRegistration? Registration { get; private set; }
    public DateTimeOffset? CheckedInAt { get; private set; }
    public DateTimeOffset? CheckedOutAt { get; private set; }

    private Booking(BookingSnapshot s)
    {
        BookingId = s.BookingId;
        Number = s.Number;
        GuestName = s.GuestName;
        Phone = s.Phone;
        Email = s.Email;
        Arrival = s.Arrival;
        Departure = s.Departure;
        RoomTypeId = s.RoomTypeId;
        RoomId = s.RoomId;
        Adults = s.Adults;
        Children = s.Children;
        RatePlanId = s.RatePlanId;
        Source = s.Source;
        Notes = s.Notes;
        Status = s.Status;
        CreatedAt = s.CreatedAt;
        Overbooked = s.Overbooked;
        OverbookApprovedBy = s.OverbookApprovedBy;
        CloseReason = s.CloseReason;
        CloseApprovedBy = s.CloseApprovedBy;
        Registration = s.Registration;
        CheckedInAt = s.CheckedInAt;
        CheckedOutAt = s.CheckedOutAt;
    }

    public static Booking FromSnapshot(BookingSnapshot s) => new(s);

    public BookingSnapshot Snapshot() => new(
        BookingId, Number, GuestName, Phone, Email, Arrival, Departure, RoomTypeId, RoomId,
        Adults, Children, RatePlanId, Source, Notes, Status, CreatedAt, Overbooked,
        OverbookApprovedBy, CloseReason, CloseApprovedBy, Registration, CheckedInAt, CheckedOutAt);

    /// <summary>The nights of the stay. Departure − arrival.</summary>
    public int Nights => Departure.DayNumber - Arrival.DayNumber;

    /// <summary>Whether the booking is still holding space in the book.</summary>
    public bool HoldsRoom => Status is BookingStatus.Reserved or BookingStatus.CheckedIn;

    public bool IsFinished => !HoldsRoom;

    public const int MaxNights = 365;
    public const int MaxNotes = 300;

    /// <summary>The name used for a booking taken with no name at all.</summary>
    public const string WalkInName = "Walk-in guest";

    /// <summary>The rules for taking the booking.</summary>
    ///
    /// <remarks>
    /// When <paramref name="requireName" /> is off, a blank name is replaced with
    /// <see cref="WalkInName" /> rather than refused.
    /// </remarks>
    public static (Booking? Booking, string? Problem) Reserve(
        Guid bookingId, int number, string guestName, string? phone, string? email,
        DateOnly arrival, DateOnly departure, RoomType type,
        int adults, int children, Guid? ratePlanId, BookingSource source, string? notes,
        DateOnly businessDate, DateTimeOffset at, AvailabilityResult availability,
        Guid? overbookApprovedBy, bool requireName = true)
    {
        // A null name is treated as blank, so it falls to the walk-in rule or the length check
        // below instead of throwing.
        var name = (guestName ?? "").Trim();
        if (number < 1) return (null, "The booking needs a number.");
        // The walk-in name only replaces an empty name; a one-letter name is kept as typed when
        // names are not required.
        if (name.Length == 0 && !requireName) name = WalkInName;
        if (name.Length < 2 && requireName) return (null, "Type the guest's name.");
        if (name.Length > 80) return (null, "That name is too long.");
        if (!type.IsActive) return (null, $"{type.Name} is not being sold.");
        // Departure is exclusive: arriving on the 3rd and leaving on the 4th is one night, so
        // equal dates would be zero nights.
        if (departure <= arrival) return (null, "The guest must leave after they arrive.");
        // Counted in nights, so 365 is accepted and 366 is refused.
        if (departure.DayNumber - arrival.DayNumber > MaxNights)
            return (null, $"A stay can be up to {MaxNights} nights.");
        // Arrival on the business date itself is allowed; only earlier dates are refused.
        if (arrival < businessDate) return (null, "That arrival date has already passed.");

        var people = CheckGuests(type, adults, children);
        if (people is not null) return (null, people);

        var note = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        if (note is not null && note.Length > MaxNotes)
            return (null, $"Notes can have up to {MaxNotes} characters.");

        // Overbooking is decided by the availability passed in, not checked here, so the caller
        // must compute it for these dates and this type.
        var overbooked = !availability.IsAvailable;
        // Without approval the booking is refused outright; with it the booking is taken and
        // flagged.
        if (overbooked && overbookApprovedBy is null)
            return (null, $"No {type.Name} room is free for all of those nights. Overbooking needs a supervisor or manager.");

        var booking = new Booking(new BookingSnapshot(
            bookingId, number, name,
            string.IsNullOrWhiteSpace(phone) ? null : phone.Trim(),
            string.IsNullOrWhiteSpace(email) ? null : email.Trim(),
            arrival, departure, type.RoomTypeId, RoomId: null,
            adults, children, ratePlanId, source, note, BookingStatus.Reserved, at,
            overbooked, overbooked ? overbookApprovedBy : null,
            null, null, null, null, null));

        return (booking, null);
    }

    /// <summary>Whether that many adults and children fit in the chosen type.</summary>
    public static string? CheckGuests(RoomType type, int adults, int children)
    {
        if (adults < 1) return "At least one adult is needed.";
        if (adults > type.MaxAdults) return $"{type.Name} takes up to {type.MaxAdults} adults.";
        // Zero children is valid; a negative count gets the same message as too many.
        if (children < 0 || children > type.MaxChildren) return $"{type.Name} takes up to {type.MaxChildren} children.";
        return null;
    }

    /// <summary>
    /// Gives the booking a room — for the desk to choose, or to take back (<c>null</c>).
    ///
    /// <para>Valid for every booking that still holds space: a reservation can be assigned its
    /// room ahead of time, but a guest in house cannot be left without one. The room must be of
    /// the type that was booked, active and not out of order.</para>
    /// </summary>
    public FrontResult AssignRoom(Room? room, Guid? roomPoolTypeId = null)
    {
        // A Cancelled, NoShow or CheckedOut booking cannot take a room.
        if (!HoldsRoom) return FrontResult.Fail("This booking is closed.");

        if (room is null)
        {
            // A reservation may drop its room, but an in-house guest must always keep one.
            if (Status == BookingStatus.CheckedIn)
                return FrontResult.Fail("A guest in house must have a room.");
            RoomId = null;
            return FrontResult.Success;
        }

        // When a pool type is given, the room must belong to that type instead of the booked one.
        if (room.RoomTypeId != (roomPoolTypeId ?? RoomTypeId))
            return FrontResult.Fail("That room is not the type that was booked. Change the booking's type instead.");
        // Occupied or dirty rooms are not refused here; only check-in and moves test housekeeping
        // state that strictly.
        if (!room.IsActive || room.Status == HousekeepingStatus.OutOfOrder)
            return FrontResult.Fail("Room " + room.Number + " is out of order.");

        RoomId = room.RoomId;
        return FrontResult.Success;
    }

    /// <summary>Changes how many people are in the booking, if they still fit.</summary>
    public FrontResult SetPeople(RoomType type, int adults, int children)
    {
        if (!HoldsRoom) return FrontResult.Fail("This booking is closed.");
        // Capacity is checked against the type the caller passes, which need not be the booked
        // type.
        var problem = CheckGuests(type, adults, children);
        if (problem is not null) return FrontResult.Fail(problem);

        Adults = adults;
        Children = children;
        return FrontResult.Success;
    }

    /// <summary>
    /// Changes the rate quoted for the stay — or stops quoting one at all, when given <c>null</c>.
    /// </summary>
    public FrontResult SetRatePlan(Guid? ratePlanId)
    {
        if (!HoldsRoom) return FrontResult.Fail("This booking is closed.");
        RatePlanId = ratePlanId;
        return FrontResult.Success;
    }

    /// <summary>Changes how the guest can be reached and the notes on the reservation.</summary>
    public FrontResult SetContact(string? phone, string? email, string? notes)
    {
        if (!HoldsRoom) return FrontResult.Fail("This booking is closed.");
        // Notes are validated before anything is written, so a failed call changes nothing.
        var note = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        if (note is not null && note.Length > MaxNotes)
            return FrontResult.Fail($"Notes can have up to {MaxNotes} characters.");
        // Blank phone or email clears the field rather than keeping the old value.
        Phone = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        Notes = note;
        return FrontResult.Success;
    }

    /// <summary>New dates for the stay — if they make sense and the room is free.</summary>
    ///
    /// <remarks>
    /// <para>For a reservation the dates can move either way, as long as arrival has not passed.</para>
    ///
    /// <para>For a guest already in the hotel the arrival date stays where it is: only the
    /// departure can change, and only to after the last night charged and after today's business
    /// date. To leave sooner than that they are checked out instead.</para>
    /// </remarks>
    public FrontResult ChangeDates(
        DateOnly arrival, DateOnly departure, DateOnly businessDate,
        AvailabilityResult availability, Guid? overbookApprovedBy,
        DateOnly? lastNightCharged = null)
    {
        if (!HoldsRoom) return FrontResult.Fail("This booking is closed.");
        if (departure <= arrival) return FrontResult.Fail("The guest must leave after they arrive.");
        if (departure.DayNumber - arrival.DayNumber > MaxNights)
            return FrontResult.Fail($"A stay can be up to {MaxNights} nights.");

        // These rules apply only in house; a reservation may shorten or move freely within the
        // other checks.
        if (Status == BookingStatus.CheckedIn)
        {
            // Arrival must be passed unchanged, so callers resend the current arrival with the new
            // departure.
            if (arrival != Arrival)
                return FrontResult.Fail("The guest has already arrived. Only the departure can change.");
            // With no last charged night given, this test is skipped and only the business-date
            // rule below limits the departure.
            if (lastNightCharged is { } charged && departure <= charged)
                return FrontResult.Fail("Those nights are already charged. Check the guest out instead.");
            // The guest must stay at least until tomorrow; leaving today is a check-out, not a
            // date change.
            if (departure <= businessDate)
                return FrontResult.Fail("The new departure must be after today's business date. Check the guest out instead.");
        }
        else if (arrival < businessDate)
            return FrontResult.Fail("That arrival date has already passed.");

        // Unlike Reserve, the approver is not recorded and Overbooked is not updated by a date
        // change.
        if (!availability.IsAvailable && overbookApprovedBy is null)
            return FrontResult.Fail("Nothing is free for all of those nights. Overbooking needs a supervisor or manager.");

        Arrival = arrival;
        Departure = departure;
        return FrontResult.Success;
    }

    /// <summary>Checks the guest in to the room that was picked for them.</summary>
    ///
    /// <remarks>
    /// The room must be of the booked type, active, not out of order and not occupied. A room
    /// that has not been cleaned can be given to a guest only with a supervisor's approval.
    /// </remarks>
    public FrontResult CheckIn(Room room, GuestRegistration registration, DateOnly businessDate, DateTimeOffset at, Guid? dirtyRoomApprovedBy = null, Guid? roomPoolTypeId = null, bool requireDetails = true)
    {
        if (Status != BookingStatus.Reserved)
            return FrontResult.Fail(Status == BookingStatus.CheckedIn ? "This guest is already checked in." : "This booking is closed.");
        // Early arrival is refused; arriving any day up to the day before departure is allowed.
        if (Arrival > businessDate) return FrontResult.Fail($"This guest is not due until {Arrival:dd MMM yyyy}.");
        // With departure on the business date there is no night left to stay.
        if (Departure <= businessDate) return FrontResult.Fail("The departure date has passed. Change the dates first.");

        if (room.RoomTypeId != (roomPoolTypeId ?? RoomTypeId))
            return FrontResult.Fail("That room is not the type that was booked.");
        if (!room.IsActive || room.Status == HousekeepingStatus.OutOfOrder)
            return FrontResult.Fail("Room " + room.Number + " is out of order.");
        if (room.Status == HousekeepingStatus.Occupied)
            return FrontResult.Fail("Room " + room.Number + " is occupied.");
        // A VacantDirty room needs approval; VacantClean and any other status pass.
        if (room.Status == HousekeepingStatus.VacantDirty && dirtyRoomApprovedBy is null)
            return FrontResult.Fail("Room " + room.Number + " has not been cleaned. Housekeeping must clean it, or a supervisor can allow it.");

        // Registration is checked after all room rules, and nothing is changed until every check
        // passes.
        var problem = GuestRegistration.Check(registration, requireDetails);
        if (problem is not null) return FrontResult.Fail(problem);

        RoomId = room.RoomId;
        // The stored registration always carries the booking's departure and falls back to the
        // booking's guest name when none is typed.
        Registration = registration with
        {
            Name = string.IsNullOrWhiteSpace(registration.Name) ? GuestName : registration.Name.Trim(),
            ExpectedDeparture = Departure,
        };
        Status = BookingStatus.CheckedIn;
        CheckedInAt = at;
        return FrontResult.Success;
    }

    /// <summary>Moves an in-house guest to another vacant, clean room of the same type.</summary>
    public FrontResult MoveRoom(Room to, Guid? roomPoolTypeId = null)
    {
        if (Status != BookingStatus.CheckedIn) return FrontResult.Fail("Only a guest in house can be moved.");
        // Compared against the current room; an in-house booking always has one, per AssignRoom
        // and CheckIn.
        if (to.RoomId == RoomId) return FrontResult.Fail("The guest is already in that room.");
        if (to.RoomTypeId != (roomPoolTypeId ?? RoomTypeId))
            return FrontResult.Fail("That room is not the same type. Change the booking's type first.");
        // Stricter than check-in: a dirty room cannot be used even with approval.
        if (!to.IsActive || to.Status != HousekeepingStatus.VacantClean)
            return FrontResult.Fail("Room " + to.Number + " is not vacant and clean.");

        RoomId = to.RoomId;
        return FrontResult.Success;
    }

    /// <summary>Ends the stay.</summary>
    public FrontResult CheckOut(DateTimeOffset at)
    {
        // Only CheckOut leaves the room set, so a finished stay still shows where the guest was.
        if (Status != BookingStatus.CheckedIn) return FrontResult.Fail("This guest is not checked in.");
        Status = BookingStatus.CheckedOut;
        CheckedOutAt = at;
        return FrontResult.Success;
    }

    /// <summary>Cancels the booking. Only for one that has not arrived — an in-house guest is checked out.</summary>
    public FrontResult Cancel(string reason, Guid? approvedBy = null)
    {
        if (Status != BookingStatus.Reserved)
            return FrontResult.Fail(Status == BookingStatus.CheckedIn
                ? "The guest is in house. Check them out."
                : "This booking is already closed.");
        // A reason is required here, while a no-show falls back to a default.
        if (string.IsNullOrWhiteSpace(reason)) return FrontResult.Fail("Say why the booking is cancelled.");

        Status = BookingStatus.Cancelled;
        CloseReason = reason.Trim();
        CloseApprovedBy = approvedBy;
        // A cancelled booking gives back any room picked for it in advance.
        RoomId = null;
        return FrontResult.Success;
    }

    /// <summary>Marks the booking no-show — the guest did not arrive.</summary>
    ///
    /// <remarks>Not before the arrival date has passed: a guest can still come in late today.</remarks>
    public FrontResult NoShow(DateOnly businessDate, string? reason = null, Guid? approvedBy = null)
    {
        if (Status != BookingStatus.Reserved) return FrontResult.Fail("This booking is already closed.");
        // Only from the day after arrival: with arrival on the 10th, the earliest no-show is on
        // business date the 11th.
        if (businessDate <= Arrival)
            return FrontResult.Fail("The guest can still arrive today. A no-show is marked after the arrival date.");

        Status = BookingStatus.NoShow;
        CloseReason = string.IsNullOrWhiteSpace(reason) ? "Did not arrive" : reason.Trim();
        CloseApprovedBy = approvedBy;
        RoomId = null;
        return FrontResult.Success;
    }
}
