/*
 * Runs the front desk's work over the setup, booking, folio, business-day and desk stores.
 * DayAsync settles the business day that the board, reservations, no-shows and check-ins all
 * measure against. QuoteAsync resolves a room type to its pool before checking availability, and
 * ReserveAsync reuses it. Booking changes and check-ins read the stored version, apply the domain
 * rule in memory and save against that version, retrying on ConcurrencyConflictException. When no
 * settings are supplied, guest details are treated as required.
 */
using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// What the front desk needs — the board, quoting, letting, walking out, landing someone in a room
/// — without a printer, a keyboard, or a screen.
/// </summary>
public sealed class FrontDeskDesk(
    IRoomSetupStore setup,
    IBookingStore bookings,
    IFolioStore folios,
    IBusinessDayStore days,
    IFrontDeskStore desk,
    TimeProvider time,
    FrontDeskSettings? settings = null)
{
    /// <summary>
    /// Total tries for one read-apply-save cycle; the conflict on the last try is turned into a
    /// message for the desk instead of another retry.
    /// </summary>
    private const int Attempts = 3;

    /// <summary>Whether a booking has to carry a phone number and a NIN; required when no settings are given.</summary>
    public async Task<bool> RequireDetailsAsync(CancellationToken ct)
        => settings is null || await settings.RequireGuestDetailsAsync(ct);

    /// <summary>The day the whole place agrees is today, the one every window turns on.</summary>
    public async Task<DateOnly> DayAsync(CancellationToken ct)
    {
        BusinessDay day = await days.GetAsync(ct);
        // A stored business day always wins over the clock, so the day moves only when the store
        // says so.
        if (day is not null) return day.Current;

        // With no day stored yet, the local calendar date of the time provider starts one.
        var today = DateOnly.FromDateTime(time.GetLocalNow().DateTime);
        await days.StartAsync(today, ct);
        // Re-reads after starting so the stored value is returned, falling back to the clock's
        // date only if the read still comes back empty.
        return (await days.GetAsync(ct))?.Current ?? today;
    }

    /// <summary>The whole picture: one call, and the service has all of it at once.</summary>
    public async Task<DeskBoard> BoardAsync(CancellationToken ct = default)
    {
        DateOnly day = await DayAsync(ct);
        var types = await setup.RoomTypesAsync(ct: ct);
        // Includes inactive types so rooms and guests of a retired type still get a name and
        // short-stay flag; the active list above is what the board offers.
        var allTypes = (await setup.RoomTypesAsync(includeInactive: true, ct: ct)).ToDictionary(t => t.RoomTypeId);
        var rooms = await setup.RoomsAsync(ct: ct);
        var plans = await setup.RatePlansAsync(ct: ct);
        var holding = await bookings.HoldingAsync(ct: ct);
        // A booking whose room is not found sorts under an empty number, ahead of every real room.
        var inHouse = holding.Where(b => b.Status == BookingStatus.CheckedIn)
            .OrderBy(b => RoomNumber(rooms, b), StringComparer.OrdinalIgnoreCase).ToList();
        var promised = holding.Where(b => b.Status == BookingStatus.Reserved).ToList();

        var cards = rooms.OrderBy(r => r.Number, StringComparer.OrdinalIgnoreCase).Select(r =>
        {
            Booking? guest = inHouse.FirstOrDefault(b => b.RoomId == r.RoomId);
            RoomType? type = allTypes.TryGetValue(r.RoomTypeId, out RoomType? t) ? t : null;
            // Short stay follows the guest's booked type, not the type of the room they are in.
            bool shortStay = guest is not null && allTypes.TryGetValue(guest.RoomTypeId, out RoomType? s) && s.IsShortStay;
            return new RoomCard(r, type?.Name ?? "", guest, shortStay);
        }).ToList();

        // Arrivals take every reservation with arrival on or before the day, so one due on the 9th
        // still shows on the 10th. Departures are guests due out on or before the day, and later
        // reservations go to upcoming.
        return new DeskBoard(
            day,
            promised.Where(b => b.Arrival <= day).OrderBy(b => b.Arrival).ThenBy(b => b.GuestName, StringComparer.OrdinalIgnoreCase).ToList(),
            inHouse,
            inHouse.Where(b => b.Departure <= day).OrderBy(b => b.GuestName, StringComparer.OrdinalIgnoreCase).ToList(),
            promised.Where(b => b.Arrival > day).OrderBy(b => b.Arrival).ThenBy(b => b.GuestName, StringComparer.OrdinalIgnoreCase).ToList(),
            cards,
            types,
            plans,
            await RequireDetailsAsync(ct));
    }

    private static string RoomNumber(IReadOnlyList<Room> rooms, Booking b)
        => rooms.FirstOrDefault(r => r.RoomId == b.RoomId)?.Number ?? "";

    /// <summary>Would these nights fit, before anyone is asked to pay for a room that isn't there.</summary>
    public async Task<AvailabilityResult> QuoteAsync(Guid roomTypeId, DateOnly arrival, DateOnly departure, CancellationToken ct = default)
    {
        RoomType? type = (await setup.RoomTypesAsync(includeInactive: true, ct: ct))
            .FirstOrDefault(t => t.RoomTypeId == roomTypeId);
        // Availability is counted on the type's pool, or on the type itself when it has no pool or
        // is not found.
        Guid pool = type?.PoolTypeId ?? roomTypeId;
        var rooms = (await setup.RoomsAsync(ct: ct)).ToArray();
        var holding = (await bookings.HoldingAsync(ct: ct)).ToArray();
        return Availability.Check(pool, arrival, departure, rooms, holding);
    }

    /// <summary>Takes a booking down, once the room type, the rate and the nights check out.</summary>
    public async Task<BookingAnswer> ReserveAsync(
        string guestName, string? phone, string? email, DateOnly arrival, DateOnly departure,
        Guid roomTypeId, int adults, int children, Guid? ratePlanId, BookingSource source, string? notes,
        Guid? overbookApprovedBy, CancellationToken ct = default)
    {
        DateOnly day = await DayAsync(ct);
        RoomType? type = (await setup.RoomTypesAsync(includeInactive: true, ct: ct))
            .FirstOrDefault(t => t.RoomTypeId == roomTypeId);
        if (type is null) return new BookingAnswer(null, "Choose a room type.");
        // A given rate plan must be among those the store returns and belong to this exact room
        // type.
        if (ratePlanId is { } rp && !(await setup.RatePlansAsync(ct: ct)).Any(p => p.RatePlanId == rp && p.RoomTypeId == roomTypeId))
            return new BookingAnswer(null, "That rate does not belong to this room type.");
        // A short-stay type always books one night: arriving on the 5th leaves on the 6th,
        // whatever departure was sent.
        if (type.IsShortStay) departure = arrival.AddDays(1);

        // Quoted after the departure is adjusted, so a short stay is checked for its single night.
        AvailabilityResult availability = await QuoteAsync(roomTypeId, arrival, departure, ct);
        int number = await bookings.NextNumberAsync(ct);
        (Booking? booking, string? refused) = Booking.Reserve(
            Guid.CreateVersion7(), number, guestName, phone, email, arrival, departure, type,
            adults, children, ratePlanId, source, notes, day, time.GetUtcNow(), availability, overbookApprovedBy,
            await RequireDetailsAsync(ct));
        // The domain's refusal text goes back unchanged and nothing is stored.
        if (booking is null) return new BookingAnswer(null, refused);

        await bookings.CreateAsync(booking, ct);
        return new BookingAnswer(booking, null);
    }

    /// <summary>Calls a booking off.</summary>
    public Task<string?> CancelAsync(Guid bookingId, string? reason, Guid? approvedBy, CancellationToken ct = default)
        => ChangeAsync(bookingId, b => b.Cancel(reason, approvedBy), ct);

    /// <summary>The guest did not arrive and never cancelled.</summary>
    public async Task<string?> NoShowAsync(Guid bookingId, string? reason, Guid? approvedBy, CancellationToken ct = default)
    {
        DateOnly day = await DayAsync(ct);
        return await ChangeAsync(bookingId, b => b.NoShow(day, reason, approvedBy), ct);
    }

    /// <summary>
    /// Returns null on success or a message. Each try re-reads the booking so the change is applied
    /// to the latest copy.
    /// </summary>
    private async Task<string?> ChangeAsync(Guid bookingId, Func<Booking, FrontResult> apply, CancellationToken ct)
    {
        for (int attempt = 1; ; attempt++)
        {
            Stored<Booking>? stored = await bookings.GetAsync(bookingId, ct);
            if (stored is null) return "That booking no longer exists.";
            FrontResult result = apply(stored.Item);
            // A rule refusal returns at once with no save and no retry.
            if (!result.Ok) return result.Problem;
            try
            {
                // The version read above lets the store reject a save if someone else wrote in
                // between.
                await bookings.SaveAsync(stored.Item, stored.Version, null, ct);
                return null;
            }
            catch (ConcurrencyConflictException) when (attempt < Attempts) { /* look again */ }
            catch (ConcurrencyConflictException)
            {
                return "Someone else changed this booking at the same moment. Look again and retry.";
            }
        }
    }

    /// <summary>Rooms they could be put in — the asked-for kind first, dirty ones last and clearly marked.</summary>
    public async Task<IReadOnlyList<RoomChoice>> RoomsForAsync(Guid bookingId, CancellationToken ct = default)
    {
        Stored<Booking>? stored = await bookings.GetAsync(bookingId, ct);
        // An unknown booking gives an empty list rather than an error.
        if (stored is null) return Array.Empty<RoomChoice>();

        var rooms = await setup.RoomsAsync(ct: ct);
        var others = await bookings.HoldingAsync(ct: ct);
        Booking booking = stored.Item;
        Guid pool = await PoolOfAsync(booking.RoomTypeId, ct);

        // Clean choices come from Availability in its own order.
        IEnumerable<RoomChoice> spare = Availability.RoomsToOffer(booking, rooms, others, pool)
            .Select(r => new RoomChoice(r, IsDirty: false));
        // Dirty rooms are those of the same pool, active and vacant-dirty, that no other
        // room-holding booking has for overlapping nights. The overlap is half-open, so a guest
        // leaving on the 12th does not block one arriving on the 12th.
        IEnumerable<RoomChoice> dirty = rooms
            .Where(r => r.RoomTypeId == pool && r.IsActive && r.Status == HousekeepingStatus.VacantDirty
                     && !others.Any(o => o.BookingId != booking.BookingId && o.HoldsRoom
                                         && o.RoomId == r.RoomId && o.Arrival < booking.Departure && booking.Arrival < o.Departure))
            .OrderBy(r => r.Number, StringComparer.OrdinalIgnoreCase)
            .Select(r => new RoomChoice(r, IsDirty: true));

        // Clean rooms first, then dirty ones, keeping both orders.
        return new List<RoomChoice>(spare).Concat(dirty).ToList();
    }

    /// <summary>
    /// Same pool rule as QuoteAsync; an unknown type is its own pool.
    /// </summary>
    private async Task<Guid> PoolOfAsync(Guid roomTypeId, CancellationToken ct)
        => (await setup.RoomTypesAsync(includeInactive: true, ct: ct)).FirstOrDefault(t => t.RoomTypeId == roomTypeId)?.PoolTypeId ?? roomTypeId;

    /// <summary>Lands a guest in a room — and opens the folio that carries their charges.</summary>
    public async Task<string?> CheckInAsync(
        Guid bookingId, Guid roomId, GuestRegistration registration, Guid? dirtyRoomApprovedBy, CancellationToken ct = default)
    {
        // The day is read once, so every retry checks in against the same date.
        DateOnly day = await DayAsync(ct);
        for (int attempt = 1; ; attempt++)
        {
            Stored<Booking>? stored = await bookings.GetAsync(bookingId, ct);
            if (stored is null) return "That booking no longer exists.";
            Room? room = await setup.GetRoomAsync(roomId, ct);
            if (room is null) return "That room no longer exists.";

            // Before the write, with the data that says so — not after the provider refuses, by which
            // point the desk has promised the guest a room.
            var others = await bookings.HoldingAsync(ct: ct);
            // Same half-open overlap test as the room list, skipping this booking's own hold.
            bool collides = others.Any(o => o.BookingId != bookingId && o.HoldsRoom
                && o.RoomId == roomId && o.Arrival < stored.Item.Departure && stored.Item.Arrival < o.Departure);
            if (collides) return $"Room {room.Number} is promised to another guest for these nights.";

            // A booking may carry only one folio.
            if (await folios.ForBookingAsync(bookingId, ct) is not null)
                return "This guest already has a folio.";

            int folioNumber = await folios.NextNumberAsync(ct);
            Guid pool = await PoolOfAsync(stored.Item.RoomTypeId, ct);
            (Folio? folio, Room? updated, string? refused) = FrontDesk.CheckIn(
                stored.Item, room, registration, day, Guid.CreateVersion7(), folioNumber,
                time.GetUtcNow(), dirtyRoomApprovedBy, pool, await RequireDetailsAsync(ct));
            // A refusal from the check-in rules returns before anything is written.
            if (refused is not null) return refused;

            try
            {
                // Booking, new folio and room state are saved together against the booking's
                // version. The ! relies on CheckIn returning both folio and room whenever it does
                // not refuse.
                await desk.CheckInAsync(stored.Item, stored.Version, folio!, updated!, ct);
                return null;
            }
            catch (ConcurrencyConflictException) when (attempt < Attempts) { /* look again */ }
            catch (ConcurrencyConflictException)
            {
                return "Someone else changed this booking or room at the same moment. Look again and retry.";
            }
        }
    }
}
