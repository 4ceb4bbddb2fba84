/*
 * Reads and writes room types, rooms and rate plans, opening a fresh context from the factory for
 * every call, so no tracked state carries over between calls. Reads use no-tracking queries, skip
 * inactive rows unless includeInactive is set, and convert rows to domain objects through Map.
 * Room type and rate plan saves are upserts: find the row by id, or add one carrying that id, then
 * copy fields and save. Room saves hand that work to Map.SaveRoomAsync.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>EF-backed room catalogue: types, rooms and their rate plans.</summary>
public sealed class RoomSetupStore(IDbContextFactory<HospitalityDbContext> factory) : IRoomSetupStore
{
    public async Task<IReadOnlyList<RoomType>> RoomTypesAsync(bool includeInactive, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // When includeInactive is true the predicate always holds, so every row comes back,
        // ordered by Name in the query.
        var rows = await db.RoomTypes.AsNoTracking()
            .Where(t => includeInactive || t.IsActive).OrderBy(t => t.Name).ToListAsync(ct);
        return rows.Select(Map.ToType).ToList();
    }

    public async Task SaveRoomTypeAsync(RoomType t, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // A new row takes the caller's id, so a later save with the same id finds and updates it
        // rather than adding a duplicate.
        var row = await db.RoomTypes.FirstOrDefaultAsync(x => x.RoomTypeId == t.RoomTypeId, ct)
                  ?? db.RoomTypes.Add(new RoomTypeRow { RoomTypeId = t.RoomTypeId }).Entity;
        // The name is stored trimmed, and a null Name throws here before anything is saved.
        row.Name                 = t.Name.Trim();
        row.MaxAdults            = t.MaxAdults;
        row.MaxChildren          = t.MaxChildren;
        row.NightItemId          = t.NightItemId;
        row.IsActive             = t.IsActive;
        row.StayHours            = t.StayHours;
        row.SharesRoomsWithTypeId = t.SharesRoomsWithTypeId;
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<Room>> RoomsAsync(bool includeInactive, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var rows = await db.Rooms.AsNoTracking().Where(r => includeInactive || r.IsActive).ToListAsync(ct);
        // Sorting happens in memory as text, so "a12" comes before "A3" because '1' sorts before
        // '3'.
        return rows.Select(Map.ToRoom).OrderBy(r => r.Number, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<Room?> GetRoomAsync(Guid roomId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var row = await db.Rooms.AsNoTracking().FirstOrDefaultAsync(r => r.RoomId == roomId, ct);
        return row is null ? null : Map.ToRoom(row);
    }

    public async Task SaveRoomAsync(Room room, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // The helper gets this context, and the save below commits whatever it stages on it.
        await Map.SaveRoomAsync(db, room, ct);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<RatePlan>> RatePlansAsync(bool includeInactive, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var rows = await db.RatePlans.AsNoTracking().Where(p => includeInactive || p.IsActive)
            .OrderBy(p => p.Name).ToListAsync(ct);
        return rows.Select(Map.ToPlan).ToList();
    }

    public async Task SaveRatePlanAsync(RatePlan p, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Same upsert as room types, keyed by RatePlanId.
        var row = await db.RatePlans.FirstOrDefaultAsync(x => x.RatePlanId == p.RatePlanId, ct)
                  ?? db.RatePlans.Add(new RatePlanRow { RatePlanId = p.RatePlanId }).Entity;
        row.RoomTypeId = p.RoomTypeId;
        row.Name       = p.Name.Trim();
        row.RateMinor  = p.RateMinor;
        row.FromDate   = p.From;
        // The dates are copied as given, with no check that From precedes To.
        row.ToDate     = p.To;
        row.DaysMask   = p.DaysMask;
        row.IsActive   = p.IsActive;
        await db.SaveChangesAsync(ct);
    }
}
