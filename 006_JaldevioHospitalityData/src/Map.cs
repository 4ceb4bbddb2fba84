namespace Jaldevio.Hospitality.Data;

using System.Text.Json;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Row ↔ domain mapping, plus the few writes that more than one store
/// performs.
///
/// The mapping is by hand rather than generic: there are only a few JSON
/// columns, and direct assignment is easier to read than a generic snapshot
/// walker. The JSON options are built once.
///
/// <para>
/// The writes take an <see cref="HospitalityDbContext"/> the caller owns rather
/// than a factory, so a caller that writes several rows passes one context and
/// saves them as a single unit of work.
/// </para>
/// </summary>
internal static class Map
{
    private static readonly JsonSerializerOptions Json = new();

    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Json);

    /// <summary>
    /// Null, empty or whitespace text gives the fallback without parsing, and so does JSON that
    /// parses to null, such as the literal null.
    /// </summary>
    public static T Read<T>(string? json, T fallback) =>
        string.IsNullOrWhiteSpace(json) ? fallback : JsonSerializer.Deserialize<T>(json, Json) ?? fallback;

    /// <summary>
    /// Hand out the next value of a named counter.
    ///
    /// The increment is a single UPDATE ... SET Last = Last + 1, read back
    /// inside the same transaction on a context of its own, so two callers
    /// never receive the same number.
    /// </summary>
    public static async Task<int> NextAsync(IDbContextFactory<HospitalityDbContext> factory, string name, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The counter row must already exist; a missing row leaves zero rows affected and throws
        // rather than creating one.
        var affected = await db.Counters.Where(c => c.Name == name)
            .ExecuteUpdateAsync(u => u.SetProperty(c => c.Last, c => c.Last + 1), ct);
        if (affected == 0)
            throw new InvalidOperationException($"The '{name}' counter is missing from this database.");

        // Read back inside the transaction, so the value returned is the one this caller's
        // increment produced.
        var last = await db.Counters.AsNoTracking().Where(c => c.Name == name).Select(c => c.Last).FirstAsync(ct);
        await tx.CommitAsync(ct);
        // checked makes a counter that has passed int.MaxValue throw instead of wrapping to a
        // negative number.
        return checked((int)last);
    }

    // --- configuration -----------------------------------------------------

    public static Section ToSection(SectionRow r) => new(r.SectionId, r.Name, r.SortOrder, r.IsActive);
    public static DiningTable ToTable(TableRow r) => new(r.TableId, r.SectionId, r.Name, r.Seats, r.IsActive);

    // --- orders ------------------------------------------------------------

    public static Order ToOrder(OrderRow r) => Order.FromSnapshot(new OrderSnapshot(
        r.OrderId, r.Number, (OrderKind)r.Kind, r.TableId, r.Label, r.Covers, r.WaiterId,
        r.WaiterName, r.OpenedAt, (OrderStatus)r.Status, r.CloseReason, r.CloseApprovedBy,
        Read<List<OrderLine>>(r.LinesJson, [])));

    /// <summary>
    /// Fill the row for an order from the aggregate's snapshot, so no field is
    /// forgotten when Order grows one.
    /// <paramref name="version"/> is the version after this write.
    /// </summary>
    public static void Apply(OrderRow r, Order o, long version, DateTimeOffset at)
    {
        // Every field is copied from the snapshot, so a field added to the snapshot but not here
        // is silently not stored.
        var s = o.Snapshot();
        (r.OrderId, r.Number, r.Kind, r.TableId) = (s.OrderId, s.Number, (int)s.Kind, s.TableId);
        (r.Label, r.Covers, r.WaiterId, r.WaiterName, r.OpenedAt) = (s.Label, s.Covers, s.WaiterId, s.WaiterName, s.OpenedAt);
        (r.Status, r.CloseReason, r.CloseApprovedBy) = ((int)s.Status, s.CloseReason, s.CloseApprovedBy);
        r.LinesJson = Write(s.Lines);
        r.Version = version;
        r.UpdatedAt = at;
    }

    // --- tickets -----------------------------------------------------------

    public static TicketRow ToRow(Ticket t) => new()
    {
        TicketId = t.TicketId, OrderId = t.OrderId, OrderNumber = t.OrderNumber, Label = t.Label,
        WaiterName = t.WaiterName, Station = (int)t.Station, Course = t.Course, Kind = (int)t.Kind,
        At = t.At, LinesJson = Write(t.Lines), Status = (int)TicketStatus.New
    };

    /// <summary>
    /// Status, PrintedAt and ReadyAt live only on the row, so they are read back beside the ticket.
    /// </summary>
    public static StoredTicket ToStored(TicketRow r) => new(
        new Ticket(r.TicketId, r.OrderId, r.OrderNumber, r.Label, r.WaiterName, (Station)r.Station,
            r.Course, (TicketKind)r.Kind, r.At, Read<List<TicketLine>>(r.LinesJson, [])),
        (TicketStatus)r.Status, r.PrintedAt, r.ReadyAt);

    // --- rooms -------------------------------------------------------------

    public static RoomType ToType(RoomTypeRow r) =>
        new(r.RoomTypeId, r.Name, r.MaxAdults, r.MaxChildren, r.NightItemId, r.IsActive, r.StayHours, r.SharesRoomsWithTypeId);

    public static Room ToRoom(RoomRow r) => new(r.RoomId, r.Number, r.RoomTypeId, r.Floor, (HousekeepingStatus)r.Status, r.IsActive, r.StatusNote);

    public static void Apply(RoomRow r, Room x) =>
        (r.RoomId, r.Number, r.RoomTypeId, r.Floor, r.Status, r.IsActive, r.StatusNote) =
        (x.RoomId, x.Number, x.RoomTypeId, x.Floor, (int)x.Status, x.IsActive, x.StatusNote);

    public static RatePlan ToPlan(RatePlanRow r) => new(r.RatePlanId, r.RoomTypeId, r.Name, r.RateMinor, r.FromDate, r.ToDate, r.DaysMask, r.IsActive);

    public static Booking ToBooking(BookingRow r) => Booking.FromSnapshot(new BookingSnapshot(
        r.BookingId, r.Number, r.GuestName, r.Phone, r.Email, r.Arrival, r.Departure,
        r.RoomTypeId, r.RoomId, r.Adults, r.Children, r.RatePlanId, (BookingSource)r.Source, r.Notes,
        (BookingStatus)r.Status, r.CreatedAt,
        r.Overbooked, r.OverbookApprovedBy, r.CloseReason, r.CloseApprovedBy,
        string.IsNullOrWhiteSpace(r.RegistrationJson) ? null : Read<GuestRegistration?>(r.RegistrationJson, null), r.CheckedInAt, r.CheckedOutAt));

    /// <summary>
    /// version is the value after this write; callers pass expected + 1.
    /// </summary>
    public static void Apply(BookingRow r, Booking b, long version)
    {
        var s = b.Snapshot();
        (r.BookingId, r.Number, r.GuestName, r.Phone, r.Email, r.Arrival, r.Departure, r.RoomTypeId, r.RoomId, r.Adults, r.Children, r.RatePlanId, r.Source, r.Notes, r.Status, r.CreatedAt) =
            (s.BookingId, s.Number, s.GuestName, s.Phone, s.Email, s.Arrival, s.Departure, s.RoomTypeId, s.RoomId, s.Adults, s.Children, s.RatePlanId, (int)s.Source, s.Notes, (int)s.Status, s.CreatedAt);
        r.Overbooked = s.Overbooked;
        (r.OverbookApprovedBy, r.CloseReason, r.CloseApprovedBy) = (s.OverbookApprovedBy, s.CloseReason, s.CloseApprovedBy);
        // A booking with no registration stores null, not the text "null", matching the null check
        // on read.
        r.RegistrationJson = s.Registration is null ? null : Write(s.Registration);
        (r.CheckedInAt, r.CheckedOutAt) = (s.CheckedInAt, s.CheckedOutAt);
        r.Version = version;
    }

    public static BookingDeposit ToDeposit(DepositRow r) => new(
        r.DepositId, r.BookingId, (PaymentMethod)r.Method, r.AmountMinor, r.Provider, r.Reference, r.TakenAt,
        r.TakenBy, r.ShiftId, (DepositStatus)r.Status, r.AppliedToFolioId, r.ForfeitedMinor, r.Reason,
        r.ApprovedBy);

    public static void Apply(DepositRow r, BookingDeposit d)
    {
        (r.DepositId, r.BookingId, r.Method, r.AmountMinor, r.Provider, r.Reference, r.TakenAt, r.TakenBy, r.ShiftId, r.Status, r.AppliedToFolioId, r.ForfeitedMinor, r.Reason, r.ApprovedBy) =
            (d.DepositId, d.BookingId, (int)d.Method, d.AmountMinor, d.Provider, d.Reference, d.TakenAt, d.TakenBy, d.ShiftId, (int)d.Status, d.AppliedToFolioId, d.ForfeitedMinor, d.Reason, d.ApprovedBy);
    }

    // --- folios ------------------------------------------------------------

    public static Folio ToFolio(FolioRow r) => Folio.FromSnapshot(new FolioSnapshot(
        r.FolioId, r.Number, r.BookingId, r.GuestName, r.RoomId, r.RoomNumber, r.OpenedAt,
        (FolioStatus)r.Status, r.CloseReason, r.CloseApprovedBy, r.SettledSaleId,
        Read<List<FolioLine>>(r.LinesJson, [])));

    public static void Apply(FolioRow r, Folio f, long version)
    {
        var s = f.Snapshot();
        (r.FolioId, r.Number, r.BookingId, r.GuestName, r.RoomId, r.RoomNumber, r.OpenedAt, r.Status, r.CloseReason, r.CloseApprovedBy, r.SettledSaleId) =
            (s.FolioId, s.Number, s.BookingId, s.GuestName, s.RoomId, s.RoomNumber, s.OpenedAt, (int)s.Status, s.CloseReason, s.CloseApprovedBy, s.SettledSaleId);
        r.LinesJson = Write(s.Lines);
        r.Version = version;
    }

    // --- shared, transactional writes --------------------------------------

    /// <summary>
    /// Write one order, checking the version it was read at. Throws before the
    /// caller saves if someone beat it. The context is the caller's unit of
    /// work; nothing is saved here.
    /// </summary>
    public static async Task<long> SaveOrderAsync(HospitalityDbContext db, Order o, long expected, DateTimeOffset at, CancellationToken ct)
    {
        // The row is loaded tracked, so the caller's later save writes the assigned fields.
        var row = await db.Orders.FirstOrDefaultAsync(x => x.OrderId == o.OrderId, ct) ?? throw new InvalidOperationException("That order was not found.");
        // A row whose version moved since the caller read it means another writer saved first, so
        // nothing is applied.
        if (row.Version != expected) throw new ConcurrencyConflictException("order");
        // The row takes expected + 1, so a caller that read version 4 writes 5 and gets 5 back as
        // its next expected value.
        Apply(row, o, expected + 1, at);
        return row.Version;
    }

    public static async Task<long> SaveBookingAsync(HospitalityDbContext db, Booking b, long expected, CancellationToken ct)
    {
        var row = await db.Bookings.FirstOrDefaultAsync(x => x.BookingId == b.BookingId, ct) ?? throw new InvalidOperationException("That booking was not found.");
        if (row.Version != expected) throw new ConcurrencyConflictException("booking");
        Apply(row, b, expected + 1);
        return row.Version;
    }

    public static async Task<long> SaveFolioAsync(HospitalityDbContext db, Folio f, long expected, CancellationToken ct)
    {
        var row = await db.Folios.FirstOrDefaultAsync(x => x.FolioId == f.FolioId, ct) ?? throw new InvalidOperationException("That folio was not found.");
        if (row.Version != expected) throw new ConcurrencyConflictException("folio");
        Apply(row, f, expected + 1);
        return row.Version;
    }

    public static async Task SaveRoomAsync(HospitalityDbContext db, Room room, CancellationToken ct)
    {
        var row = await db.Rooms.FirstOrDefaultAsync(x => x.RoomId == room.RoomId, ct);
        // A room with no row yet is added, so one call both creates and updates; rooms carry no
        // version check here.
        if (row is null) db.Rooms.Add(row = new RoomRow());
        Apply(row, room);
    }

    // Writes deposits read separately from their booking, adding the rows that
    // do not exist yet.
    public static async Task SaveDepositsAsync(HospitalityDbContext db, IEnumerable<BookingDeposit> deposits, CancellationToken ct)
    {
        foreach (var d in deposits)
        {
            var row = await db.Deposits.FirstOrDefaultAsync(x => x.DepositId == d.DepositId, ct);
            // Deposits likewise insert when no row exists; each one costs a separate lookup query.
            if (row is null) db.Deposits.Add(row = new DepositRow());
            Apply(row, d);
        }
    }

    /// <summary>
    /// Save, translating the concurrency token's <see cref="DbUpdateConcurrencyException"/>
    /// to the domain's own conflict type, so callers need not see EF's types.
    /// </summary>
    public static async Task SaveAsync(HospitalityDbContext db, string what, CancellationToken ct)
    {
        // The conflict raised here comes from the concurrency token at save time, which covers a
        // writer who committed between the version check and this save.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException) { throw new ConcurrencyConflictException(what); }
    }
}
