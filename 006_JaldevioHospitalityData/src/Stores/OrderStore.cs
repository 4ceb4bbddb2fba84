/*
 * Stores restaurant orders and reads them back paired with their stored version, opening a fresh
 * database context from the factory for each call. A new order starts at version 1. Saving and
 * settling both pass the caller's expected version to Map.SaveOrderAsync and then commit once
 * through Map.SaveAsync, so any tickets or the sale row are written in the same save as the order.
 * All reads are untracked, and the clock falls back to system time when none is injected.
 */
using System.Linq.Expressions;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Sales;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>
/// The restaurant side of the till. Orders are saved against a version the caller last read, and
/// settling one saves the order and records its sale through the same database context.
/// </summary>
public sealed class OrderStore(IDbContextFactory<HospitalityDbContext> factory, IDeviceStore devices, TimeProvider? clock = null) : IOrderStore
{
    public Task<int> NextNumberAsync(CancellationToken ct) => Map.NextAsync(factory, "order", ct);

    public async Task CreateAsync(Order order, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var row = new OrderRow();
        // New orders are stamped with version 1 and the current UTC time from the injected clock,
        // or the system clock if none was given.
        Map.Apply(row, order, version: 1, (clock ?? TimeProvider.System).GetUtcNow());
        db.Orders.Add(row);
        await db.SaveChangesAsync(ct);
    }

    public async Task<Stored<Order>?> GetAsync(Guid orderId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var row = await db.Orders.AsNoTracking().FirstOrDefaultAsync(x => x.OrderId == orderId, ct);
        return row is null ? null : new Stored<Order>(Map.ToOrder(row), row.Version);
    }

    public async Task<long> SaveAsync(Order order, long expectedVersion, IReadOnlyList<Ticket>? tickets, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var version = await Map.SaveOrderAsync(db, order, expectedVersion, (clock ?? TimeProvider.System).GetUtcNow(), ct);
        // Tickets are added only when the list is non-null and has at least one item; they go
        // through the same context, so the single save below commits them with the order.
        if (tickets is { Count: > 0 }) db.Tickets.AddRange(tickets.Select(Map.ToRow));
        await Map.SaveAsync(db, "order", ct);
        return version;
    }

    public async Task<IReadOnlyList<Stored<Order>>> OpenAsync(CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Open and Billed both count as still active; results come in ascending order number.
        var rows = await db.Orders.AsNoTracking()
            .Where(o => o.Status == (int)OrderStatus.Open || o.Status == (int)OrderStatus.Billed)
            .OrderBy(o => o.Number)
            .ToListAsync(ct);
        return rows.Select(r => new Stored<Order>(Map.ToOrder(r), r.Version)).ToList();
    }

    public async Task<IReadOnlyList<Stored<Order>>> RecentClosedAsync(int take, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Every other status counts as closed, newest number first; take is clamped to 1..500, so
        // take 0 returns at most one order and take 1000 returns at most 500.
        var rows = await db.Orders.AsNoTracking()
            .Where(o => o.Status != (int)OrderStatus.Open && o.Status != (int)OrderStatus.Billed)
            .OrderByDescending(o => o.Number)
            .Take(Math.Clamp(take, 1, 500))
            .ToListAsync(ct);
        return rows.Select(r => new Stored<Order>(Map.ToOrder(r), r.Version)).ToList();
    }

    public async Task<SaleRecord> SettleAsync(Order order, long expectedVersion, SaleDraft sale, CancellationToken ct)
    {
        // The device is looked up before any context is opened, so an unpaired till throws without
        // touching the database.
        var device = await devices.GetAsync(ct)
            ?? throw new InvalidOperationException("This till has not been paired yet, so it cannot make sales.");
        await using var db = await factory.CreateDbContextAsync(ct);

        await Map.SaveOrderAsync(db, order, expectedVersion, (clock ?? TimeProvider.System).GetUtcNow(), ct);

        // SaleStore.AddAsync gets the same context, so the sale row and the order update are
        // committed together by the one save on the next line.
        var row = await SaleStore.AddAsync(db, device, sale, ct);
        await Map.SaveAsync(db, "order", ct);
        return SaleStore.ToRecord(row);
    }
}
