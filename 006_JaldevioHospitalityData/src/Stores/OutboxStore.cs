/*
 * Reads and updates outbox entries, each call in its own database context. DueAsync selects
 * Pending or Held rows whose next attempt time has passed, oldest created first. UpdateAsync
 * writes the outcome of an attempt, and MakeDueAsync brings a waiting entry forward to now.
 * ListAsync and CountPendingAsync read without changing anything, and ToEntry maps each row to an
 * OutboxEntry record.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Outbox;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

public sealed class OutboxStore(IDbContextFactory<HospitalityDbContext> factory) : IOutboxStore
{
    public async Task<IReadOnlyList<OutboxEntry>> DueAsync(DateTimeOffset now, int take, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // DateTimeOffset comparison and ordering do not translate on SQLite, so the due check and
        // the sort are done in memory.
        var rows = await db.Outbox.AsNoTracking()
            .Where(o => o.Status == (int)OutboxStatus.Pending || o.Status == (int)OutboxStatus.Held)
            .ToListAsync(ct);
        // Only the status filter runs in the database; the time filter, sort and clamped take run
        // afterwards. For example, take 0 yields at most one entry and take 900 at most 500.
        return rows.Where(o => o.NextAttemptAt <= now)
            .OrderBy(o => o.CreatedAt)
            .Take(Math.Clamp(take, 1, 500))
            .Select(ToEntry)
            .ToList();
    }

    public async Task<IReadOnlyList<OutboxEntry>> ListAsync(int take, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Every outbox row is loaded and then sorted newest-created first in memory, so the rows
        // read grow with the whole table whatever take is.
        var rows = await db.Outbox.AsNoTracking().ToListAsync(ct);
        return rows.OrderByDescending(o => o.CreatedAt)
            .Take(Math.Clamp(take, 1, 500))
            .Select(ToEntry)
            .ToList();
    }

    public async Task<int> CountPendingAsync(CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Counts only Pending; rows waiting in Held are not included.
        return await db.Outbox.CountAsync(o => o.Status == (int)OutboxStatus.Pending, ct);
    }

    public async Task UpdateAsync(Guid id, OutboxStatus status, int attempts, DateTimeOffset nextAttemptAt, string? lastError, string? resultJson, DateTimeOffset now, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // The row is loaded with tracking so the assignments below are saved. An unknown id throws
        // here, whereas MakeDueAsync silently ignores one.
        var row = await db.Outbox.FirstOrDefaultAsync(o => o.Id == id, ct)
            ?? throw new InvalidOperationException("That outbox entry does not exist.");
        row.Status = (int)status;
        row.Attempts = attempts;
        row.NextAttemptAt = nextAttemptAt;
        row.LastError = lastError;
        row.UpdatedAt = now;
        // A null resultJson keeps any earlier result, but lastError is always overwritten, so
        // passing null clears a previous error.
        if (resultJson is not null) row.ResultJson = resultJson;
        await db.SaveChangesAsync(ct);
    }

    public async Task MakeDueAsync(Guid id, DateTimeOffset now, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Only Pending or Held rows can be brought forward; finished or failed entries are left
        // alone and the call quietly does nothing.
        var row = await db.Outbox.FirstOrDefaultAsync(
            o => o.Id == id && (o.Status == (int)OutboxStatus.Pending || o.Status == (int)OutboxStatus.Held), ct);
        if (row is null) return;
        // With NextAttemptAt equal to now, the row passes DueAsync's NextAttemptAt <= now test on
        // any later call whose now is the same or later.
        row.NextAttemptAt = now;
        row.UpdatedAt = now;
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The stored integer status is cast back to OutboxStatus; every other field is copied across
    /// unchanged.
    /// </summary>
    private static OutboxEntry ToEntry(OutboxRow r) => new(
        r.Id, r.Kind, r.Key, r.PayloadJson, (OutboxStatus)r.Status, r.CreatedAt, r.Attempts,
        r.NextAttemptAt, r.LastError, r.ResultJson, r.UpdatedAt);
}
