/*
 * Stores paired stations together with their protected secret, handing out HubStation values and
 * returning the secret only from FindAsync. Each call opens its own context. RevokeAsync and
 * TouchAsync update rows directly in the database with ExecuteUpdateAsync, without loading them,
 * and do nothing when the id matches no station.
 */
using Jaldevio.Hospitality.Core;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

public sealed class StationRegistryStore : IStationRegistry
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory;

    public StationRegistryStore(IDbContextFactory<HospitalityDbContext> factory) => _factory = factory;

    private static HubStation ToStation(StationRow r) => new(r.StationId, r.Name, r.PairedAt, r.LastSeenAt, r.Revoked);

    public async Task AddAsync(HubStation station, string protectedSecret, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Only the id, name, secret and pairing time are set here; LastSeenAt and Revoked keep the
        // row's defaults until TouchAsync or RevokeAsync change them.
        db.Stations.Add(new StationRow { StationId = station.StationId, Name = station.Name, SecretProtected = protectedSecret, PairedAt = station.PairedAt });
        await db.SaveChangesAsync(ct);
    }

    public async Task<(HubStation Station, string SecretProtected)?> FindAsync(Guid stationId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = await db.Stations.AsNoTracking().FirstOrDefaultAsync(s => s.StationId == stationId, ct);
        // The secret travels beside the station rather than inside it, so the stations from
        // ListAsync never carry it.
        return row is null ? null : (ToStation(row), row.SecretProtected);
    }

    public async Task<IReadOnlyList<HubStation>> ListAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Stations.AsNoTracking().ToListAsync(ct);
        // Sorting happens in memory after loading and ignores case, so "bar" and "Bar 2" sort
        // together whatever the database collation is.
        return rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Select(ToStation).ToList();
    }

    /// <remarks>
    /// Keeps the row and its secret: <see cref="IStationRegistry.FindAsync"/> still has to tell
    /// a revoked station's request *why* it failed rather than shrug, and a station whose
    /// tablet is stolen needs to be switched off without being forgotten.
    /// </remarks>
    public async Task RevokeAsync(Guid stationId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await db.Stations.Where(s => s.StationId == stationId).ExecuteUpdateAsync(s => s.SetProperty(x => x.Revoked, true), ct);
    }

    public async Task TouchAsync(Guid stationId, DateTimeOffset at, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await db.Stations.Where(s => s.StationId == stationId).ExecuteUpdateAsync(s => s.SetProperty(x => x.LastSeenAt, at), ct);
    }
}
