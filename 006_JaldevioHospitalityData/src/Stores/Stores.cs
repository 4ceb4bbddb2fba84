/*
 * Persists a till's pairing, floor layout, folios and front-desk work through Entity Framework
 * Core. Every method opens its own short-lived context from the factory and disposes it before
 * returning. Writes load the matching row, or add a new one, copy the incoming values onto it, and
 * then save. Multi-record operations stage every change on one context and commit with a single
 * save, so related bookings, folios, rooms, orders and sales are written together. Callers pass
 * back the version they last read; these versions go to the Map save helpers.
 */
using Jaldevio.Hospitality.Core;

using Jaldevio.Hospitality.Core.Dining;

using Jaldevio.Hospitality.Core.Rooms;

using Jaldevio.Hospitality.Core.Sales;

using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>The pairing.</summary>
public sealed class DeviceStore(IDbContextFactory<HospitalityDbContext> factory, ISecretProtector protector) : IDeviceStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory = factory;

    private readonly ISecretProtector _protector = protector;

    /// <summary>
    /// Reads the first device row without tracking and returns null while the till is unpaired.
    /// </summary>
    public async Task<DeviceInfo?> GetAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var r = await db.Devices.AsNoTracking().FirstOrDefaultAsync(ct);
        return r is null ? null : new DeviceInfo(r.TenantId, r.DeviceId, r.TillId, r.TillName, r.OutletId, r.OutletName, r.DeviceName, r.DevicePrefix, r.BooksBaseUrl, r.PairedAt);
    }

    public async Task SaveAsync(DeviceInfo d, string secret, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Reuses the existing row or adds one with Id 1, so pairing again overwrites the same
        // record instead of adding a second one.
        var r = await db.Devices.FirstOrDefaultAsync(ct) ?? db.Devices.Add(new DeviceRow { Id = 1 }).Entity;
        r.TenantId = d.TenantId;
        r.DeviceId = d.DeviceId;
        r.TillId = d.TillId;
        r.TillName = d.TillName;
        r.OutletId = d.OutletId;
        r.OutletName = d.OutletName;
        r.DeviceName = d.DeviceName;
        r.DevicePrefix = d.DevicePrefix;
        r.BooksBaseUrl = d.BooksBaseUrl;
        r.PairedAt = d.PairedAt;
        // The secret is stored only in protected form. GetSecretAsync reverses it with the same
        // protector.
        r.SecretProtected = _protector.Protect(secret);
        await db.SaveChangesAsync(ct);
    }

    public async Task<string?> GetSecretAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Projects only the protected column, so the other device fields are not loaded. The
        // result is null when no device row exists.
        var protectedSecret = await db.Devices.AsNoTracking().Select(x => x.SecretProtected).FirstOrDefaultAsync(ct);
        return protectedSecret is null ? null : _protector.Unprotect(protectedSecret);
    }
}

/// <summary>Rooms, tables and station routing.</summary>
public sealed class FloorStore(IDbContextFactory<HospitalityDbContext> factory) : IFloorStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory = factory;

    public async Task<IReadOnlyList<Section>> SectionsAsync(bool includeInactive, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // When includeInactive is true the filter passes every row. Results are ordered by
        // SortOrder, with Name breaking ties.
        var rows = await db.Sections.AsNoTracking()
            .Where(s => includeInactive || s.IsActive)
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Name).ToListAsync(ct);
        return [.. rows.Select(Map.ToSection)];
    }

    public async Task SaveSectionAsync(Section s, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Upserts by SectionId, and the name is trimmed before it is stored.
        var row = await db.Sections.FirstOrDefaultAsync(x => x.SectionId == s.SectionId, ct) ?? db.Sections.Add(new SectionRow { SectionId = s.SectionId }).Entity;
        row.Name = s.Name.Trim();
        row.SortOrder = s.SortOrder;
        row.IsActive = s.IsActive;
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<Core.Dining.DiningTable>> TablesAsync(bool includeInactive, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Unlike sections, tables are ordered by name alone.
        var rows = await db.Tables.AsNoTracking()
            .Where(t => includeInactive || t.IsActive)
            .OrderBy(t => t.Name).ToListAsync(ct);
        return [.. rows.Select(Map.ToTable)];
    }

    public async Task SaveTableAsync(Core.Dining.DiningTable t, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Upserts by TableId. The section link, trimmed name, seats and active flag are
        // overwritten on every save.
        var row = await db.Tables.FirstOrDefaultAsync(x => x.TableId == t.TableId, ct) ?? db.Tables.Add(new TableRow { TableId = t.TableId }).Entity;
        row.SectionId = t.SectionId;
        row.Name = t.Name.Trim();
        row.Seats = t.Seats;
        row.IsActive = t.IsActive;
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyDictionary<Guid, Station>> ItemStationsAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.ItemStations.AsNoTracking().ToListAsync(ct);
        // Items with no routing row are simply absent from the dictionary. The stored int is cast
        // back to Station, and a repeated ItemId would make ToDictionary throw.
        return rows.ToDictionary(r => r.ItemId, r => (Station)r.Station);
    }

    public async Task SetItemStationAsync(Guid itemId, Station station, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Creates the routing row on first use. Later calls replace the station stored as an int.
        var row = await db.ItemStations.FirstOrDefaultAsync(x => x.ItemId == itemId, ct) ?? db.ItemStations.Add(new ItemStationRow { ItemId = itemId }).Entity;
        row.Station = (int)station;
        await db.SaveChangesAsync(ct);
    }
}

/// <summary>Folios.</summary>
public sealed class FolioStore(IDbContextFactory<HospitalityDbContext> factory) : IFolioStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory = factory;

    /// <summary>
    /// Draws the next folio number from the shared counter keyed "folio".
    /// </summary>
    public Task<int> NextNumberAsync(CancellationToken ct) => Map.NextAsync(_factory, "folio", ct);

    public async Task<Stored<Folio>?> GetAsync(Guid folioId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var r = await db.Folios.AsNoTracking().FirstOrDefaultAsync(f => f.FolioId == folioId, ct);
        // Pairs the folio with its row version, which the caller hands back as expectedVersion
        // when saving.
        return r is null ? null : new Stored<Folio>(Map.ToFolio(r), r.Version);
    }

    public async Task<Stored<Folio>?> ForBookingAsync(Guid bookingId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns the first folio linked to the booking, or null if there is none.
        var r = await db.Folios.AsNoTracking().FirstOrDefaultAsync(f => f.BookingId == bookingId, ct);
        return r is null ? null : new Stored<Folio>(Map.ToFolio(r), r.Version);
    }

    public async Task<IReadOnlyList<Stored<Folio>>> OpenAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Folios.AsNoTracking().Where(f => f.Status == (int)FolioStatus.Open).ToListAsync(ct);
        // The status filter runs in the database, but sorting runs in memory with an ordinal,
        // case-insensitive comparer. For example, "101" sorts before "12", and "a1" and "A1"
        // compare equal.
        return [.. rows.OrderBy(r => r.RoomNumber, StringComparer.OrdinalIgnoreCase).Select(r => new Stored<Folio>(Map.ToFolio(r), r.Version))];
    }

    public async Task<long> SaveAsync(Folio folio, long expectedVersion, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns the version reported by SaveFolioAsync so the caller can save again without
        // rereading.
        var version = await Map.SaveFolioAsync(db, folio, expectedVersion, ct);
        await Map.SaveAsync(db, "folio", ct);
        return version;
    }

    public async Task SaveMoveAsync(Folio from, long fromVersion, Folio to, long toVersion, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Both folios are staged on one context, and the single save below writes the transfer as
        // one unit.
        await Map.SaveFolioAsync(db, from, fromVersion, ct);
        await Map.SaveFolioAsync(db, to, toVersion, ct);
        await Map.SaveAsync(db, "folio", ct);
    }
}

/// <summary>The front desk: check-in, check-out and the night audit, each written as one unit because so much of what this does is join rows into one decision.</summary>
public sealed class FrontDeskStore(IDbContextFactory<HospitalityDbContext> factory, IDeviceStore devices, TimeProvider? clock = null) : IFrontDeskStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory = factory;

    private readonly IDeviceStore _devices = devices;

    /// <summary>
    /// Falls back to the system clock when no TimeProvider is supplied.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public async Task CheckInAsync(Booking booking, long bookingVersion, Folio folio, Room room, CancellationToken ct)
    {
        // The booking must already be marked checked in, the folio must belong to it and the room
        // must be the booked one. Otherwise nothing is written.
        if (booking.Status != BookingStatus.CheckedIn || folio.BookingId != booking.BookingId || booking.RoomId != room.RoomId)
            throw new InvalidOperationException("The booking, folio and room do not belong together.");

        await using var db = await _factory.CreateDbContextAsync(ct);
        await Map.SaveBookingAsync(db, booking, bookingVersion, ct);
        var row = new FolioRow();
        // The new folio row starts at version 1.
        Map.Apply(row, folio, version: 1);
        db.Folios.Add(row);
        await Map.SaveRoomAsync(db, room, ct);
        await Map.SaveAsync(db, "booking", ct);
    }

    public async Task<SaleRecord> CheckOutAsync(Booking booking, long bookingVersion, Folio folio, long folioVersion, IReadOnlyList<BookingDeposit> deposits, SaleDraft sale, Room vacated, CancellationToken ct)
    {
        // Saving is refused unless the guest is checked out and the folio is closed and settled
        // against this exact sale.
        if (booking.Status != BookingStatus.CheckedOut || folio.IsOpen || folio.SettledSaleId != sale.SaleId)
            throw new InvalidOperationException("The folio must be settled against this sale and the guest checked out before saving.");

        // The device is read before the context is opened, so an unpaired till fails without
        // staging anything.
        var device = await _devices.GetAsync(ct)
            ?? throw new InvalidOperationException("This till has not been paired yet, so it cannot make sales.");

        await using var db = await _factory.CreateDbContextAsync(ct);
        await Map.SaveBookingAsync(db, booking, bookingVersion, ct);
        await Map.SaveFolioAsync(db, folio, folioVersion, ct);
        await Map.SaveDepositsAsync(db, deposits, ct);
        await Map.SaveRoomAsync(db, vacated, ct);
        // The sale row is added to the same context, so it is committed together with the booking,
        // folio, deposits and room.
        var saleRow = await SaleStore.AddAsync(db, device, sale, ct);
        await Map.SaveAsync(db, "folio", ct);
        return SaleStore.ToRecord(saleRow);
    }

    public async Task MoveRoomAsync(Booking booking, long bookingVersion, Folio folio, long folioVersion, Room oldRoom, Room newRoom, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Unlike check-in and check-out, no consistency check runs here. Both the vacated room and
        // the new room are saved.
        await Map.SaveBookingAsync(db, booking, bookingVersion, ct);
        await Map.SaveFolioAsync(db, folio, folioVersion, ct);
        await Map.SaveRoomAsync(db, oldRoom, ct);
        await Map.SaveRoomAsync(db, newRoom, ct);
        await Map.SaveAsync(db, "booking", ct);
    }

    public async Task ChargeToRoomAsync(Order order, long orderVersion, Folio folio, long folioVersion, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The order is stamped with the current UTC time from the clock.
        await Map.SaveOrderAsync(db, order, orderVersion, _clock.GetUtcNow(), ct);
        await Map.SaveFolioAsync(db, folio, folioVersion, ct);
        await Map.SaveAsync(db, "order", ct);
    }

    public async Task RunNightAuditAsync(BusinessDay newDay, IReadOnlyList<Stored<Folio>> folios, NightAuditResult result, string runByName, DateTimeOffset at, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A business-day row must already exist; the night audit never creates one.
        var day = await db.BusinessDays.FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("The business date has not been set up yet.");

        // Another till may have been ahead of us. Refusing here is what keeps one night from being audited twice.
        if (day.CurrentDate != result.Night
            || (day.LastAudited is { } last && last >= result.Night))
        {
            throw new ConcurrencyConflictException("business day");
        }

        // Moves the business date forward on the tracked row, and the change is written by the
        // same save as the folios and the audit row.
        day.CurrentDate = newDay.Current;
        day.LastAudited = newDay.LastAudited;

        // Only the folios that were actually posted.
        foreach (var folio in folios)
            await Map.SaveFolioAsync(db, folio.Item, folio.Version, ct);

        // Records the audit summary: the night, who ran it, the count and minor-unit total posted,
        // and JSON lists of folios not posted, overdue stays and guests who did not arrive.
        db.NightAudits.Add(new NightAuditRow
        {
            Night = result.Night,
            RunAt = at,
            RunByName = runByName,
            PostedCount = result.Posted.Count,
            PostedMinor = result.TotalPostedMinor,
            NotPostedJson = Map.Write(result.NotPosted),
            OverdueJson = Map.Write(result.Overdue),
            NotArrivedJson = Map.Write(result.NotArrived),
        });

        // A DbUpdateException from the single save is reported as a business-day conflict, the
        // same error as the date check above. None of the staged changes are returned as saved.
        try
        {
            await Map.SaveAsync(db, "folio", ct);
        }
        catch (DbUpdateException)
        {
            throw new ConcurrencyConflictException("business day");
        }
    }
}
