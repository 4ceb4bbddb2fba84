/*
 * Persists hotel bookings and their deposits through Entity Framework, opening a fresh context
 * from the factory for each call, so no tracked state is shared between methods. Conversion
 * between rows and domain objects, numbering and versioned saves go through Map. Reads use
 * AsNoTracking and pair a booking with its row version, which the caller later passes back to
 * SaveAsync as expectedVersion.
 */
using System.Text.Json;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

public sealed class BookingStore : IBookingStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory;
    public BookingStore(IDbContextFactory<HospitalityDbContext> factory) => _factory = factory;

    /// <summary>
    /// Delegates to Map under the "booking" key; the int is the Number that SearchAsync matches,
    /// not the Guid BookingId.
    /// </summary>
    public Task<int> NextNumberAsync(CancellationToken ct) => Map.NextAsync(_factory, "booking", ct);

    public async Task CreateAsync(Booking booking, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = new BookingRow();
        Map.Apply(row, booking, 1);
        db.Bookings.Add(row);
        await db.SaveChangesAsync(ct);
    }

    public async Task<Stored<Booking>?> GetAsync(Guid bookingId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = await db.Bookings.AsNoTracking().FirstOrDefaultAsync(b => b.BookingId == bookingId, ct);
        return row is null ? null : new Stored<Booking>(Map.ToBooking(row), row.Version);
    }

    public async Task<long> SaveAsync(Booking booking, long expectedVersion,
        IReadOnlyList<BookingDeposit>? deposits, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The booking and any supplied deposits are staged in the same context before the single
        // Map.SaveAsync call. A null deposits list leaves stored deposits untouched.
        var version = await Map.SaveBookingAsync(db, booking, expectedVersion, ct);
        if (deposits is not null) await Map.SaveDepositsAsync(db, deposits, ct);
        await Map.SaveAsync(db, "booking", ct);
        return version;
    }

    /// <summary>
    /// Only Reserved and CheckedIn bookings count as holding.
    /// </summary>
    public async Task<IReadOnlyList<Booking>> HoldingAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Bookings.AsNoTracking()
            .Where(b => b.Status == (int)BookingStatus.Reserved || b.Status == (int)BookingStatus.CheckedIn)
            .ToListAsync(ct);
        return rows.Select(Map.ToBooking).ToList();
    }

    public async Task<IReadOnlyList<Stored<Booking>>> SearchAsync(string? text, BookingStatus? status,
        DateOnly? arrivalFrom, DateOnly? arrivalTo, int take, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        IQueryable<BookingRow> q = db.Bookings.AsNoTracking();
        // Each filter is optional, and they combine with AND; both arrival bounds are inclusive.
        if (status is { } s) { var st = (int)s; q = q.Where(b => b.Status == st); }
        if (arrivalFrom is { } from) q = q.Where(b => b.Arrival >= from);
        if (arrivalTo is { } to) q = q.Where(b => b.Arrival <= to);

        // Only the first five space-separated words are used, and each adds its own Where, so
        // every word must match. Within one word, name or phone may match, and so may Number if
        // the word parses as an int. Example: "smith 42" needs "smith" in name or phone, and also
        // Number 42 or "42" in name or phone.
        foreach (var t in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(5))
        {
            var like = $"%{EscapeLike(t)}%";
            if (int.TryParse(t, out var number))
                q = q.Where(b => b.Number == number || EF.Functions.Like(b.GuestName, like, "\\") ||
                                 (b.Phone != null && EF.Functions.Like(b.Phone, like, "\\")));
            else
                q = q.Where(b => EF.Functions.Like(b.GuestName, like, "\\") ||
                                 (b.Phone != null && EF.Functions.Like(b.Phone, like, "\\")));
        }
        // Results run from the newest arrival first, with ties broken by the higher number. take
        // is clamped, so 0 returns one row and 1000 returns 500.
        var rows = await q.OrderByDescending(b => b.Arrival)
            .ThenByDescending(b => b.Number).Take(Math.Clamp(take, 1, 500)).ToListAsync(ct);
        return rows.Select(r => new Stored<Booking>(Map.ToBooking(r), r.Version)).ToList();
    }

    public async Task<IReadOnlyList<BookingDeposit>> DepositsAsync(Guid bookingId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Deposits.AsNoTracking().Where(d => d.BookingId == bookingId).ToListAsync(ct);
        // Rows are sorted by TakenAt in memory after loading, so the oldest deposit comes first.
        return rows.OrderBy(d => d.TakenAt).Select(Map.ToDeposit).ToList();
    }

    public async Task AddDepositAsync(BookingDeposit deposit, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = new DepositRow();
        Map.Apply(row, deposit);
        db.Deposits.Add(row);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<Booking>> RegisterAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Returns only bookings that have registration JSON and an arrival inside the inclusive
        // range.
        var rows = await db.Bookings.AsNoTracking()
            .Where(b => b.RegistrationJson != null && b.Arrival >= from && b.Arrival <= to)
            .OrderBy(b => b.Arrival).ThenBy(b => b.Number).ToListAsync(ct);
        return rows.Select(Map.ToBooking).ToList();
    }

    /// <summary>
    /// Backslash is escaped first so the escapes added for % and _ are not doubled; "50%_a" becomes
    /// "50\%\_a", and the LIKE calls name backslash as the escape character.
    /// </summary>
    private static string EscapeLike(string s) =>
        s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
