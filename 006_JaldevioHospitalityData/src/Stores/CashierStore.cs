/*
 * Stores local cashier accounts mirrored from a central device roster, along with each cashier's
 * PIN hash, lockout counters and last sign-in time. ApplyRosterAsync syncs the whole roster in one
 * save. The other writers update one group of fields on an existing row and never create rows.
 */
using Jaldevio.Contracts.Application;
using Jaldevio.Hospitality.Core;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

public sealed class CashierStore : ICashierStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory;
    public CashierStore(IDbContextFactory<HospitalityDbContext> factory) => _factory = factory;

    /// <summary>
    /// Records show only whether a PIN hash is set; GetPinHashAsync is the only method that reads
    /// the hash itself.
    /// </summary>
    private static CashierRecord ToRecord(CashierRow r) => new(r.UserId, r.DisplayName, r.Role, r.IsActive,
        r.PinHash is not null, r.FailedPinCount, r.LockedUntil, r.LastSignInAt);

    public async Task<IReadOnlyList<CashierRecord>> ListAsync(bool includeInactive, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Cashiers.AsNoTracking().Where(r => includeInactive || r.IsActive).ToListAsync(ct);
        // Sorted in memory by display name, ignoring case under the current culture.
        return rows.OrderBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase).Select(ToRecord).ToList();
    }

    public async Task<CashierRecord?> GetAsync(Guid userId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = await db.Cashiers.AsNoTracking().FirstOrDefaultAsync(x => x.UserId == userId, ct);
        return row is null ? null : ToRecord(row);
    }

    public async Task<string?> GetPinHashAsync(Guid userId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.Cashiers.AsNoTracking().Where(x => x.UserId == userId)
            .Select(x => x.PinHash).FirstOrDefaultAsync(ct);
    }

    public async Task ApplyRosterAsync(IReadOnlyCollection<DeviceRosterEntryDto> people, DateTimeOffset now, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // These rows are loaded with tracking, unlike the readers, so the final SaveChangesAsync
        // writes the edits. As a result, an empty roster deactivates every active cashier.
        var existing = await db.Cashiers.ToDictionaryAsync(x => x.UserId, ct);
        var listed = people.Select(p => p.UserId).ToHashSet();

        // Dropped from the central roster → deactivated here. The row stays.
        foreach (var row in existing.Values.Where(r => !listed.Contains(r.UserId) && r.IsActive))
        {
            row.IsActive = false;
            row.UpdatedAt = now;
        }

        foreach (var p in people)
        {
            if (!existing.TryGetValue(p.UserId, out var row))
            {
                row = new CashierRow { UserId = p.UserId };
                db.Cashiers.Add(row);
            }
            // Fields and UpdatedAt are written only when something differs or the cashier is
            // inactive. The Added check ensures a new row always gets its name, role and active
            // flag, even if its defaults already match.
            if (row.DisplayName != p.DisplayName || row.Role != p.Role ||
                !row.IsActive || db.Entry(row).State == EntityState.Added)
            {
                row.DisplayName = p.DisplayName;
                row.Role = p.Role;
                row.IsActive = true;
                row.UpdatedAt = now;
            }
        }
        await db.SaveChangesAsync(ct);
    }

    public async Task SetPinAsync(Guid userId, string pinHash, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // FirstAsync throws if the cashier is unknown. Setting a new PIN also clears the failed
        // count and any lock.
        var r = await db.Cashiers.FirstAsync(x => x.UserId == userId, ct);
        r.PinHash = pinHash;
        r.FailedPinCount = 0;
        r.LockedUntil = null;
        await db.SaveChangesAsync(ct);
    }

    public async Task SaveLockoutAsync(Guid userId, int failedCount, DateTimeOffset? lockedUntil, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var r = await db.Cashiers.FirstAsync(x => x.UserId == userId, ct);
        // The counter and lock time are stored as given; the caller decides their values.
        r.FailedPinCount = failedCount;
        r.LockedUntil = lockedUntil;
        await db.SaveChangesAsync(ct);
    }

    public async Task RecordSignInAsync(Guid userId, DateTimeOffset now, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var r = await db.Cashiers.FirstAsync(x => x.UserId == userId, ct);
        r.LastSignInAt = now;
        await db.SaveChangesAsync(ct);
    }
}
