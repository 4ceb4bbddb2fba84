/*
 * Records the till's audit incidents and reads back the newest ones, each call opening its own
 * short-lived context from the factory, so the store holds no shared state.
 */
using Jaldevio.Hospitality.Core;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>
/// Incidents the till records about itself. Append-only; nothing is edited
/// or removed.
/// </summary>
public sealed class AuditLogStore(IDbContextFactory<HospitalityDbContext> factory) : IAuditLog
{
    public async Task WriteAsync(string kind, Guid? userId, string detail, DateTimeOffset at, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Id is left unset so the database assigns it on save.
        db.Audit.Add(new AuditRow { At = at, Kind = kind, UserId = userId, Detail = detail });
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<AuditEntry>> LatestAsync(int take, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Sorting by Id, not At, follows the stored key even when callers pass timestamps out of
        // order.
        var rows = await db.Audit.AsNoTracking().OrderByDescending(x => x.Id).Take(take).ToListAsync(ct);
        return rows.Select(r => new AuditEntry(r.Id, r.At, r.Kind, r.UserId, r.Detail)).ToList();
    }
}
