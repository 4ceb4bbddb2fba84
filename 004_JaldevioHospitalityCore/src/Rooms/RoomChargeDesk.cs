
namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Charges lines of a dining order to an open guest folio, retrying when a concurrent edit collides
/// with the write.
/// </summary>
public sealed class RoomChargeDesk
{
    readonly IOrderStore orders;
    readonly IFolioStore folios;
    readonly IBookingStore bookings;
    readonly IBusinessDayStore days;
    readonly IFrontDeskStore desk;
    readonly ISyncStateStore state;
    readonly TimeProvider time;

    /// <summary>
    /// Three tries in all: two retries after a conflict, and the third conflict is reported to the
    /// user.
    /// </summary>
    const int Attempts = 3;

    public RoomChargeDesk(IOrderStore orders, IFolioStore folios, IBookingStore bookings,
        IBusinessDayStore days, IFrontDeskStore desk, ISyncStateStore state, TimeProvider time)
    {
        this.orders = orders;
        this.folios = folios;
        this.bookings = bookings;
        this.days = days;
        this.desk = desk;
        this.state = state;
        this.time = time;
    }

    /// <summary>
    /// Folios that could be charged. Filtering them is a list; whether one of them may actually be
    /// charged is decided by <see cref="ChargeToRoom.Charge"/>, so the two cannot disagree.
    /// </summary>
    public async Task<IReadOnlyList<FolioCard>> GuestsAsync(string text, CancellationToken ct = default)
    {
        var open = await folios.OpenAsync(ct);
        var held = (await bookings.HoldingAsync(ct)).ToDictionary(b => b.BookingId);
        // A null or blank search lists every chargeable folio, up to the cap below.
        var q = (text ?? "").Trim();
        // Only open folios whose booking is still held are offered; the list is sorted by room
        // number and cut at 60 entries.
        return open.Where(f => f.Item.IsOpen && held.ContainsKey(f.Item.BookingId))
            .Where(f => q.Length == 0
                || f.Item.GuestName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || f.Item.RoomNumber.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => f.Item.RoomNumber, StringComparer.OrdinalIgnoreCase)
            .Take(60)
            .Select(f => new FolioCard(f.Item.FolioId, f.Item.BookingId, f.Item.Number,
                f.Item.GuestName, f.Item.RoomNumber, held[f.Item.BookingId].Departure,
                f.Item.Totals().TotalMinor, false))
            .ToList();
    }

    /// <summary>
    /// Charges the chosen lines to the chosen folio. Returns null on success, otherwise why.
    ///
    /// A concurrency conflict is retried against a fresh order and folio. The retry re-runs the
    /// whole decision, so a line that changed out from under it refuses again and the
    /// receptionist picks again.
    /// </summary>
    public async Task<string?> ChargeAsync(Guid orderId, Guid folioId, IReadOnlyCollection<Guid> lineIds,
        Guid? approvedBy, Jaldevio.Hospitality.Core.Dining.Actor by, CancellationToken ct = default)
    {
        for (var attempt = 1; attempt <= Attempts; attempt++)
        {
            // Order, folio, booking, day and catalogue version are re-read on every attempt so a
            // retry decides against current state.
            var order = await orders.GetAsync(orderId, ct);
            if (order is null) return "That order no longer exists.";
            var folio = await folios.GetAsync(folioId, ct);
            if (folio is null) return "That guest's folio no longer exists.";
            var booking = await bookings.GetAsync(folio.Item.BookingId, ct);
            if (booking is null) return "That guest's booking no longer exists.";
            var day = await days.GetAsync(ct);
            if (day is null) return "The business date has not been set up yet.";
            var version = (await state.GetAsync(ct)).CatalogueVersion;

            // The decision runs again in full each attempt, so a change made by another desk can
            // turn a retry into a refusal.
            var (saleId, refusal) = ChargeToRoom.Charge(order.Item, lineIds, folio.Item, booking.Item,
                approvedBy, day.Current, by.Id, by.Name, time.GetUtcNow(), version);
            if (saleId is null) return refusal;

            try
            {
                // The versions read in this attempt travel with the write; if either record moved
                // since, the store raises a conflict instead of overwriting.
                await desk.ChargeToRoomAsync(order.Item, order.Version, folio.Item, folio.Version, ct);
                return null;
            }
            catch (ConcurrencyConflictException) when (attempt < Attempts)
            {
                continue;
            }
            catch (ConcurrencyConflictException)
            {
                return "The order or the folio changed at the same moment. Look again and retry.";
            }
        }
        // Reached only if the loop ends without returning, which every path inside it prevents.
        return null;
    }
}
