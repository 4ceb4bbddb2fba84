/*
 * Keeps a till's shifts and their cash movements, and each method opens its own short-lived
 * context from the factory, so no tracked state is shared between calls. OpenAsync needs the
 * paired device from the device store to build the shift id. AddMovementAsync then appends
 * numbered movements only while that shift is still open. CloseAsync clears the open flag and can
 * queue an outbox entry in the same save. Every read maps rows through ToRecord, so callers get
 * records rather than tracked rows.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Outbox;
using Jaldevio.Hospitality.Core.Shifts;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>
/// One till's shift register. Local-first in the same sense as every other store here: the
/// shift is stamped with this machine's pairing prefix (<c>MS5-S00042</c>) and numbered from
/// the table's own high-water mark, so a tablet full of tills can never disagree about which
/// number comes next.
///
/// <para>"At most one open" is enforced by reading before writing. Two processes could in
/// principle race that, but this is one till, one process, and the cost of a belt-and-braces
/// filtered index is a table rebuild on an installed base for no gain in practice — the KOT
/// counters (<c>MAX(Sequence)+1</c>) make the same bet.</para>
/// </summary>
public sealed class ShiftStore : IShiftStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory;
    /// <summary>
    /// Supplies the device prefix that OpenAsync writes into each shift id; OpenAsync refuses to
    /// run when it returns null.
    /// </summary>
    private readonly IDeviceStore _devices;

    public ShiftStore(IDbContextFactory<HospitalityDbContext> factory, IDeviceStore devices)
    {
        _factory = factory;
        _devices = devices;
    }

    public async Task<ShiftRecord?> GetOpenAsync(CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // An open shift has OpenFlag 1 and closing sets it to null, so a null result means no
        // shift is open.
        var row = await db.Shifts.AsNoTracking().FirstOrDefaultAsync(s => s.OpenFlag == 1, ct);
        return row is null ? null : ToRecord(row);
    }

    public async Task<ShiftRecord?> GetAsync(string shiftId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = await db.Shifts.AsNoTracking().FirstOrDefaultAsync(s => s.ShiftId == shiftId, ct);
        return row is null ? null : ToRecord(row);
    }

    public async Task<ShiftRecord> OpenAsync(Guid openedBy, string? openedByName, long openingFloatMinor, DateTimeOffset now,
        DateOnly businessDate, CancellationToken ct)
    {
        // Checks run cheapest first, so a negative float fails before the device store or the
        // database is touched.
        if (openingFloatMinor < 0) throw new ArgumentOutOfRangeException(nameof(openingFloatMinor), "The opening float cannot be negative.");

        var device = await _devices.GetAsync(ct) ?? throw new InvalidOperationException("This till has not been paired yet.");

        await using var db = await _factory.CreateDbContextAsync(ct);
        if (await db.Shifts.AnyAsync(s => s.OpenFlag == 1, ct))
            throw new InvalidOperationException("A shift is already open on this till.");

        // The nullable cast lets MAX over an empty table yield null instead of throwing, so the
        // first shift gets 1. With a highest Sequence of 41 the next is 42 and the id ends in
        // -S00042, padded to five digits and longer past 99999.
        var seq = (await db.Shifts.MaxAsync(s => (long?)s.Sequence, ct) ?? 0) + 1;

        var row = new ShiftRow
        {
            ShiftId = $"{device.DevicePrefix}-S{seq:D5}",
            Sequence = seq,
            BusinessDate = businessDate,
            OpenedAt = now,
            OpenedBy = openedBy,
            OpenedByName = openedByName ?? "",
            OpeningFloatMinor = openingFloatMinor,
            OpenFlag = 1,
        };
        db.Shifts.Add(row);
        await db.SaveChangesAsync(ct);
        return ToRecord(row);
    }

    public async Task AddMovementAsync(string shiftId, string eventType, long amountMinor, string? narration,
        DateTimeOffset at, Guid by, CancellationToken ct)
    {
        // Find is called again below so that its Key is stored, rather than the caller's spelling
        // of eventType.
        if (CashEvents.Find(eventType) is null) throw new ArgumentException("Unknown kind of cash movement.", nameof(eventType));
        if (amountMinor <= 0) throw new ArgumentOutOfRangeException(nameof(amountMinor), "The amount must be more than zero.");

        await using var db = await _factory.CreateDbContextAsync(ct);
        // Movements are refused once the shift is closed, and also when the id matches no shift at
        // all.
        if (!await db.Shifts.AnyAsync(s => s.ShiftId == shiftId && s.OpenFlag == 1, ct))
            throw new InvalidOperationException("That shift is closed.");

        // Numbering is per shift, so each shift's movements start at 1, and MovementsAsync returns
        // them in this order.
        var no = (await db.CashMovements.Where(m => m.ShiftId == shiftId).MaxAsync(m => (int?)m.No, ct) ?? 0) + 1;

        // A blank or whitespace narration is stored as null; otherwise the trimmed text is kept up
        // to 200 characters, so a 250-character note keeps its first 200.
        db.CashMovements.Add(new CashMovementRow
        {
            ShiftId = shiftId,
            No = no,
            EventType = CashEvents.Find(eventType)!.Key,
            AmountMinor = amountMinor,
            Narration = string.IsNullOrWhiteSpace(narration) ? null : narration.Trim()[..Math.Min(narration.Trim().Length, 200)],
            At = at,
            By = by,
        });
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<CashMovementRecord>> MovementsAsync(string shiftId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.CashMovements.AsNoTracking().Where(m => m.ShiftId == shiftId).OrderBy(m => m.No).ToListAsync(ct);
        return rows.Select(m => new CashMovementRecord(m.ShiftId, m.No, m.EventType, m.AmountMinor, m.Narration, m.At, m.By)).ToList();
    }

    public async Task<ShiftRecord> CloseAsync(string shiftId, Guid closedBy, string? closedByName, long? countedCashMinor,
        DateTimeOffset now, OutboxEntry outbox, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The row is loaded with tracking, unlike the reads, so the property changes below are
        // written by SaveChangesAsync.
        var row = await db.Shifts.FirstOrDefaultAsync(s => s.ShiftId == shiftId, ct)
            ?? throw new InvalidOperationException("That shift does not exist.");
        if (row.OpenFlag != 1) throw new InvalidOperationException("That shift is already closed.");

        row.ClosedAt = now;
        row.ClosedBy = closedBy;
        row.ClosedByName = closedByName;
        row.CountedCashMinor = countedCashMinor;
        row.OpenFlag = null;   // frees the single open slot; see ShiftRow.OpenFlag

        // The outbox row goes into the same context, so one SaveChangesAsync writes the close and
        // the queued entry together, and neither is saved without the other.
        if (outbox is not null) db.Outbox.Add(new OutboxRow
        {
            Id = outbox.Id, Kind = outbox.Kind, Key = outbox.Key, PayloadJson = outbox.PayloadJson,
            Status = (int)outbox.Status, CreatedAt = outbox.CreatedAt, Attempts = outbox.Attempts,
            NextAttemptAt = outbox.NextAttemptAt, LastError = outbox.LastError,
            ResultJson = outbox.ResultJson, UpdatedAt = outbox.UpdatedAt,
        });

        await db.SaveChangesAsync(ct);
        return ToRecord(row);
    }

    public async Task<IReadOnlyList<ShiftRecord>> RecentAsync(int take, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Newest first by Sequence, with take clamped to 1..200, so 0 returns one shift and 500
        // returns 200.
        var rows = await db.Shifts.AsNoTracking()
            .OrderByDescending(s => s.Sequence)
            .Take(Math.Clamp(take, 1, 200))
            .ToListAsync(ct);
        return rows.Select(ToRecord).ToList();
    }

    /// <summary>
    /// OpenFlag is not copied, so the closing fields, unset until CloseAsync fills them, are what
    /// mark an open shift's record.
    /// </summary>
    private static ShiftRecord ToRecord(ShiftRow r) => new(
        r.ShiftId, r.Sequence, r.BusinessDate, r.OpenedAt, r.OpenedBy, r.OpenedByName, r.OpeningFloatMinor,
        r.ClosedAt, r.ClosedBy, r.ClosedByName, r.CountedCashMinor);
}
