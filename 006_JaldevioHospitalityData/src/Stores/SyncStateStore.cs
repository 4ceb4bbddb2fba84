/*
 * Holds sync progress for catalogue, roster and stock in a single row with Id 1, which is read
 * back as a SyncState and overwritten whole on every save.
 */
using Jaldevio.Hospitality.Core;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

public sealed class SyncStateStore : ISyncStateStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory;

    public SyncStateStore(IDbContextFactory<HospitalityDbContext> factory) => _factory = factory;

    public async Task<SyncState> GetAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = await db.SyncStates.AsNoTracking().FirstOrDefaultAsync(ct);
        // Before the first save there is no row, and callers get SyncState.Empty.
        return row is null ? SyncState.Empty
            : new SyncState(row.CatalogueVersion, row.CatalogueHash, row.CatalogueSyncedAt, row.RosterSyncedAt, row.StockSyncedAt);
    }

    public async Task SaveAsync(SyncState s, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = await db.SyncStates.FirstOrDefaultAsync(ct);
        // The first save inserts the row with Id 1, and later saves update the tracked row,
        // replacing every field with the values in s.
        if (row is null) db.SyncStates.Add(row = new SyncStateRow { Id = 1 });

        row.CatalogueVersion = s.CatalogueVersion;
        row.CatalogueHash = s.CatalogueHash;
        row.CatalogueSyncedAt = s.CatalogueSyncedAt;
        row.RosterSyncedAt = s.RosterSyncedAt;
        row.StockSyncedAt = s.StockSyncedAt;

        await db.SaveChangesAsync(ct);
    }
}
