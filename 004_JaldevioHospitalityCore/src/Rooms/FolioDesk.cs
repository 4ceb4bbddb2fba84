using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// FolioDesk — the counter side of a stay: who is in the house, what they owe,
/// putting an extra or a night on the bill, and settling the bill at check-out.
/// </summary>
public sealed class FolioDesk
{
    private IFolioStore folios;
    private IBookingStore bookings;
    private IRoomSetupStore setup;
    private IBusinessDayStore days;
    private IFrontDeskStore desk;
    private ICatalogueStore catalogue;
    private ISyncStateStore state;
    private TimeProvider time;
    private const int Attempts = 3;

    public FolioDesk(IFolioStore folios, IBookingStore bookings, IRoomSetupStore setup,
        IBusinessDayStore days, IFrontDeskStore desk, ICatalogueStore catalogue,
        ISyncStateStore state, TimeProvider time)
    {
        this.folios = folios;
        this.bookings = bookings;
        this.setup = setup;
        this.days = days;
        this.desk = desk;
        this.catalogue = catalogue;
        this.state = state;
        this.time = time;
    }

    /// <summary>Open folios with the guest's name and room, ordered by room number.</summary>
    public async Task<IReadOnlyList<FolioCard>> InHouseAsync(CancellationToken ct = default)
    {
        IReadOnlyList<Stored<Folio>> open = await folios.OpenAsync(ct);
        IReadOnlyList<Booking> held = await bookings.HoldingAsync(ct);
        Dictionary<Guid, Booking> byBooking = held.ToDictionary(b => b.BookingId);
        IReadOnlyList<RoomType> types = await setup.RoomTypesAsync(true, ct);
        HashSet<Guid> shortTypes = types.Where(t => t.IsShortStay).Select(t => t.RoomTypeId).ToHashSet();

        // Only open folios are listed, ordered by room number ignoring case. A folio whose booking
        // is not among the held bookings still shows, with a default departure and never flagged
        // as short stay.
        return open.Where(f => f.Item.IsOpen)
            .OrderBy(f => f.Item.RoomNumber, StringComparer.OrdinalIgnoreCase)
            .Select(f => new FolioCard(f.Item.FolioId, f.Item.BookingId, f.Item.Number,
                f.Item.GuestName, f.Item.RoomNumber,
                byBooking.TryGetValue(f.Item.BookingId, out Booking? b) ? b.Departure : default,
                f.Item.Totals().TotalMinor, b != null && shortTypes.Contains(b.RoomTypeId)))
            .ToList();
    }

    /// <summary>A folio joined to its booking, its deposits and what is settleable.</summary>
    public async Task<FolioDetail?> DetailAsync(Guid folioId, CancellationToken ct = default)
    {
        Stored<Folio>? stored = await folios.GetAsync(folioId, ct);
        return await BuildAsync(stored, ct);
    }

    /// <summary>A booking's folio, if it has one.</summary>
    public async Task<FolioDetail?> DetailForBookingAsync(Guid bookingId, CancellationToken ct = default)
    {
        Stored<Folio>? stored = await folios.ForBookingAsync(bookingId, ct);
        return await BuildAsync(stored, ct);
    }

    private async Task<FolioDetail?> BuildAsync(Stored<Folio>? stored, CancellationToken ct)
    {
        if (stored == null) return null;
        Stored<Booking>? storedBooking = await bookings.GetAsync(stored.Item.BookingId, ct);
        if (storedBooking == null) return null;
        BusinessDay? day = await days.GetAsync(ct);
        // With no business day stored, the local calendar date stands in for today.
        DateOnly today = day?.Current ?? DateOnly.FromDateTime(time.GetLocalNow().DateTime);
        IReadOnlyList<BookingDeposit> deposits = await bookings.DepositsAsync(storedBooking.Item.BookingId, ct);
        IReadOnlyList<DateOnly> missing = Missing(stored.Item, storedBooking.Item, today);
        // A closed folio always carries a problem, so it cannot be settled from this detail.
        string? problem = stored.Item.IsOpen
            ? FolioSettlement.Problem(stored.Item, storedBooking.Item, today) : "This folio is closed.";
        IReadOnlyList<RoomType> types = await setup.RoomTypesAsync(true, ct);
        return new FolioDetail(stored.Item, stored.Version, storedBooking.Item, deposits,
            FolioSettlement.Quote(stored.Item, deposits), today, missing, problem,
            types.FirstOrDefault(t => t.RoomTypeId == storedBooking.Item.RoomTypeId));
    }

    /// <summary>The nights a checked-in stay still needs posted, up to the night being worked on.</summary>
    private static IReadOnlyList<DateOnly> Missing(Folio folio, Booking booking, DateOnly day)
    {
        // Only an open folio on a checked-in booking has nights to post; anything else gives an
        // empty list.
        if (!folio.IsOpen || booking.Status != BookingStatus.CheckedIn) return Array.Empty<DateOnly>();
        // The latest postable night is the night before the business day, or the night before
        // departure once departure has arrived. With arrival on the 3rd, departure on the 6th and
        // day the 5th, last is the 4th; with day the 8th, last is the 5th.
        DateOnly last = booking.Departure <= day ? booking.Departure.AddDays(-1) : day.AddDays(-1);
        // On the arrival day itself last would fall before arrival; clamping it keeps the arrival
        // night in the list. A same-day departure is still excluded by the departure check in the
        // loop.
        if (last < booking.Arrival) last = booking.Arrival;
        var missing = new List<DateOnly>();
        // Walks from the arrival night up to and including last, but never onto the departure
        // date, which is not a night stayed. Nights already on the folio are skipped.
        for (DateOnly night = booking.Arrival; night <= last && night < booking.Departure; night = night.AddDays(1))
            if (!folio.HasNight(night)) missing.Add(night);
        return missing;
    }

    /// <summary>
    /// Catalogue items to add as extras, never the room types' night items: a
    /// posted night is for what the desk prices.
    /// </summary>
    public async Task<IReadOnlyList<CatalogueEntry>> SearchExtrasAsync(string text, CancellationToken ct = default)
    {
        IReadOnlyList<RoomType> types = await setup.RoomTypesAsync(true, ct);
        HashSet<Guid> nightItemIds = types.Select(t => t.NightItemId).ToHashSet();
        // Asks for 40 plus one per night item, so that after the night items are removed up to 40
        // extras can still remain.
        IReadOnlyList<CatalogueEntry> found = await catalogue.SearchAsync(text ?? "", 40 + nightItemIds.Count, true, ct);
        // Night items are left out so that a night only reaches the bill through PostNightAsync,
        // priced by room type and rate plan.
        return found.Where(i => !nightItemIds.Contains(i.ItemId)).Take(40).ToList();
    }

    /// <summary>A counter extra against an open folio — a mini bar, a laundry item,
    /// a room extra.</summary>
    public async Task<string?> AddExtraAsync(Guid folioId, CatalogueEntry item,
        decimal quantity, string? note, Actor by, CancellationToken ct = default)
    {
        // The catalogue version is recorded with the line so the price can be traced to the
        // catalogue it came from.
        long version = (await state.GetAsync(ct)).CatalogueVersion;
        DateOnly day = await DayAsync(ct);
        return await ChangeAsync(folioId, f => f.AddExtra(item, quantity, day,
            by.Id, by.Name, time.GetUtcNow(), version, note).Problem, ct);
    }

    /// <summary>
    /// Post a stay night by hand, priced from the booking's room type and rate
    /// plan. Refuses posting against a folio that is missing.
    /// </summary>
    public async Task<string?> PostNightAsync(Guid folioId, DateOnly night, Actor by, CancellationToken ct = default)
    {
        FolioDetail? detail = await DetailAsync(folioId, ct);
        if (detail == null) return "That folio no longer exists.";
        IReadOnlyList<RoomType> types = await setup.RoomTypesAsync(true, ct);
        IReadOnlyList<RatePlan> plans = await setup.RatePlansAsync(true, ct);
        IReadOnlyList<CatalogueEntry> items = await catalogue.FindByIdsAsync(types.Select(t => t.NightItemId).ToList(), ct);
        (CatalogueEntry? item, NightRate? rate, string? problem) = new RateBook(types, plans, items).Price(detail.Booking, night);
        if (problem != null) return problem;
        long version = (await state.GetAsync(ct)).CatalogueVersion;
        DateOnly day = await DayAsync(ct);
        // The item and rate are non-null here because Price returned no problem.
        return await ChangeAsync(folioId, f => f.PostNight(item!, rate!, night, day,
            by.Id, by.Name, time.GetUtcNow(), version).Problem, ct);
    }

    /// <summary>Post the arrival night of a checked-in stay if the folio does not carry it yet.</summary>
    public async Task<string?> PostArrivalChargeAsync(Guid bookingId, Actor by, CancellationToken ct = default)
    {
        FolioDetail? detail = await DetailForBookingAsync(bookingId, ct);
        // Returns null, meaning nothing to do, when there is no folio, the stay is not checked in,
        // or the arrival night is already posted.
        if (detail == null || detail.Booking.Status != BookingStatus.CheckedIn
            || detail.Folio.HasNight(detail.Booking.Arrival)) return null;
        return await PostNightAsync(detail.Folio.FolioId, detail.Booking.Arrival, by, ct);
    }

    /// <summary>
    /// Reverse a posted line, with its reason and any approver, instead of
    /// asking for it to be forgotten.
    /// </summary>
    public async Task<string?> ReverseAsync(Guid folioId, Guid lineId, string reason,
        Guid? approvedBy, Actor by, CancellationToken ct = default)
    {
        DateOnly day = await DayAsync(ct);
        // Reverse returns a pair; its second value is the problem text.
        return await ChangeAsync(folioId, f => f.Reverse(lineId, reason,
            approvedBy, by.Id, by.Name, day, time.GetUtcNow()).Item2, ct);
    }

    /// <summary>Discount one posted line, recorded with its approver and reason.</summary>
    public async Task<string?> DiscountAsync(Guid folioId, Guid lineId, decimal percent,
        Guid? approvedBy, string? reason, CancellationToken ct)
        => await ChangeAsync(folioId, f => f.SetDiscount(lineId, percent, approvedBy, reason).Problem, ct);

    private async Task<DateOnly> DayAsync(CancellationToken ct)
    {
        BusinessDay? day = await days.GetAsync(ct);
        return day?.Current ?? DateOnly.FromDateTime(time.GetLocalNow().DateTime);
    }

    /// <summary>
    /// Read–change–write, retrying on a conflict; after the last attempt the user
    /// is asked to look again and retry.
    /// </summary>
    private async Task<string?> ChangeAsync(Guid folioId, Func<Folio, string?> apply, CancellationToken ct)
    {
        // Each attempt reads a fresh folio and version and reapplies the change to it, so a retry
        // never saves over another writer's edit.
        for (int attempt = 1; attempt <= Attempts; attempt++)
        {
            Stored<Folio>? stored = await folios.GetAsync(folioId, ct);
            if (stored == null) return "That folio no longer exists.";
            string? problem = apply(stored.Item);
            // A refusal from the folio ends the loop at once without saving or retrying; only a
            // version conflict is retried.
            if (problem != null) return problem;
            try
            {
                await folios.SaveAsync(stored.Item, stored.Version, ct);
                return null;
            }
            catch (ConcurrencyConflictException)
            {
                // On earlier attempts the conflict is swallowed and the loop reads again; after
                // the third it gives up with this message.
                if (attempt == Attempts) return "Someone else changed this folio at the same moment. Look again and retry.";
            }
        }
        // Only reached if Attempts were zero or less.
        return null;
    }

    /// <summary>
    /// Settle the folio and check the guest out in one save: the sale, the
    /// deposits applied, the stay completed and the room vacated.
    /// </summary>
    public async Task<CheckOutOutcome> CheckOutAsync(Guid folioId, IReadOnlyList<PaymentEntry> payments,
        string? shiftId, Actor by, CancellationToken ct = default)
    {
        FolioDetail? detail = await DetailAsync(folioId, ct);
        if (detail == null) return new CheckOutOutcome(null, "That folio no longer exists.");
        // The booking is read again to take its current version for the combined save.
        Stored<Booking>? storedBooking = await bookings.GetAsync(detail.Booking.BookingId, ct);
        if (storedBooking == null) return new CheckOutOutcome(null, "That booking no longer exists.");
        long version = (await state.GetAsync(ct)).CatalogueVersion;
        DateTimeOffset now = time.GetUtcNow();
        string? problem;
        // Builds the sale against the folio and deposits read in DetailAsync, under a fresh
        // time-ordered id; a null sale means payments did not satisfy the bill, and problem says
        // why.
        SaleDraft? sale = FolioSettlement.Build(detail.Folio, storedBooking.Item, detail.Deposits, payments,
            detail.Day, Guid.CreateVersion7(), now, by.Id, by.Name, shiftId, version, out problem);
        if (sale == null) return new CheckOutOutcome(null, problem);
        (FrontResult result, IReadOnlyList<BookingDeposit> deposits) =
            FolioSettlement.Complete(detail.Folio, storedBooking.Item, detail.Deposits, sale, now);
        if (!result.Ok) return new CheckOutOutcome(null, result.Problem);
        Room? room = await setup.GetRoomAsync(detail.Folio.RoomId, ct);
        if (room == null) return new CheckOutOutcome(null, "The guest's room no longer exists.");
        try
        {
            // One save writes booking, folio, deposits, sale and the vacated room, each checked
            // against the version read earlier, so a conflict leaves nothing written and is not
            // retried.
            return new CheckOutOutcome(await desk.CheckOutAsync(storedBooking.Item, storedBooking.Version,
                detail.Folio, detail.Version, deposits, sale, FrontDesk.VacateRoom(room), ct), null);
        }
        catch (ConcurrencyConflictException)
        {
            return new CheckOutOutcome(null, "The folio or booking changed while you were taking payment. "
                + "Nothing was saved. Look again and retry.");
        }
    }

    /// <summary>
    /// Write the bill off instead of taking money, carrying the reason and the
    /// manager who approved it, then check out and vacate the room.
    /// </summary>
    public async Task<CheckOutOutcome> WriteOffAsync(Guid folioId, IReadOnlyList<PaymentEntry> payments,
        string? shiftId, string reason, Guid? approvedBy, Actor by, CancellationToken ct = default)
    {
        // A reason and an approval are always required.
        if (string.IsNullOrWhiteSpace(reason))
            return new CheckOutOutcome(null, "Say why the bill is being written off.");
        if (approvedBy == null)
            return new CheckOutOutcome(null, "A write-off needs a manager's approval.");
        FolioDetail? detail = await DetailAsync(folioId, ct);
        if (detail == null) return new CheckOutOutcome(null, "That folio no longer exists.");
        Stored<Booking>? storedBooking = await bookings.GetAsync(detail.Booking.BookingId, ct);
        if (storedBooking == null) return new CheckOutOutcome(null, "That booking no longer exists.");
        long version = (await state.GetAsync(ct)).CatalogueVersion;
        DateTimeOffset now = time.GetUtcNow();
        string? problem;
        // Same flow as CheckOutAsync, except the sale is built as a write-off and completion
        // carries the trimmed reason and the approver.
        SaleDraft? sale = FolioSettlement.BuildWriteOff(detail.Folio, storedBooking.Item, detail.Deposits, payments,
            detail.Day, Guid.CreateVersion7(), now, by.Id, by.Name, shiftId, version, out problem);
        if (sale == null) return new CheckOutOutcome(null, problem);
        (FrontResult result, IReadOnlyList<BookingDeposit> deposits) =
            FolioSettlement.Complete(detail.Folio, storedBooking.Item, detail.Deposits, sale, now,
                reason.Trim(), approvedBy);
        if (!result.Ok) return new CheckOutOutcome(null, result.Problem);
        Room? room = await setup.GetRoomAsync(detail.Folio.RoomId, ct);
        if (room == null) return new CheckOutOutcome(null, "The guest's room no longer exists.");
        try
        {
            return new CheckOutOutcome(await desk.CheckOutAsync(storedBooking.Item, storedBooking.Version,
                detail.Folio, detail.Version, deposits, sale, FrontDesk.VacateRoom(room), ct), null);
        }
        catch (ConcurrencyConflictException)
        {
            return new CheckOutOutcome(null, "The folio or booking changed while the write-off was being made. "
                + "Nothing was saved. Look again and retry.");
        }
    }
}

/// <summary>What settling a folio comes to and how much of the deposit is left.</summary>
public sealed record FolioQuote(SaleTotals Totals, long DepositAppliedMinor,
    long DueMinor, long DepositLeftMinor)
{
    /// <summary>
    /// Total before any deposit is applied; DueMinor is what remains after DepositAppliedMinor.
    /// </summary>
    public long TotalMinor => Totals.TotalMinor;
}
