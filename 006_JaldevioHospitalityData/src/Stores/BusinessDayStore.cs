/*
 * Keeps the single business-date row and reads the night-audit history, each call on its own
 * context from the factory.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

public sealed class BusinessDayStore : IBusinessDayStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory;
    public BusinessDayStore(IDbContextFactory<HospitalityDbContext> factory) => _factory = factory;

    public async Task<BusinessDay> GetAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = await db.BusinessDays.AsNoTracking().FirstOrDefaultAsync(ct);
        // Until StartAsync has added the row, this returns null despite the non-nullable return
        // type.
        return row is null ? null! : new BusinessDay(row.CurrentDate, row.LastAudited);
    }

    public async Task StartAsync(DateOnly first, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The row is created only once, with fixed Id 1. If any row already exists, the call
        // throws.
        if (await db.BusinessDays.AnyAsync(ct))
            throw new InvalidOperationException("The business date is already set. Only the night audit moves it.");
        db.BusinessDays.Add(new BusinessDayRow { Id = 1, CurrentDate = first, LastAudited = null });
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<NightAuditRecord>> AuditsAsync(int take, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Audits come newest night first, with take clamped to 1..400. Each of the three JSON
        // string lists is decoded with an empty list given to Map.Read as the fallback.
        var rows = await db.NightAudits.AsNoTracking().OrderByDescending(a => a.Night)
            .Take(Math.Clamp(take, 1, 400)).ToListAsync(ct);
        return rows.Select(r => new NightAuditRecord(r.Night, r.RunAt, r.RunByName, r.PostedCount, r.PostedMinor,
            Map.Read<List<string>>(r.NotPostedJson, []), Map.Read<List<string>>(r.OverdueJson, []),
            Map.Read<List<string>>(r.NotArrivedJson, []))).ToList();
    }
}
