using Jaldevio.Hospitality.Core.Outbox;
using Jaldevio.Hospitality.Core.Shifts;

namespace Jaldevio.Hospitality.Core;

/// <summary>Persistence for the cashier's shifts and the cash movements inside them.</summary>
public interface IShiftStore
{
    Task<ShiftRecord?> GetOpenAsync(CancellationToken ct = default);
    Task<ShiftRecord?> GetAsync(string shiftId, CancellationToken ct);
    /// <summary>
    /// Amounts are in minor units as long, so no rounding enters the float; the business date is
    /// passed in, not derived from now.
    /// </summary>
    Task<ShiftRecord> OpenAsync(
        Guid openedBy,
        string? openedByName,
        long openingFloatMinor,
        DateTimeOffset now,
        DateOnly businessDate,
        CancellationToken ct = default);
    /// <summary>
    /// Every cash movement names its shift and who made it, so a drawer count can be rebuilt from
    /// these rows.
    /// </summary>
    Task AddMovementAsync(
        string shiftId,
        string eventType,
        long amountMinor,
        string? narration,
        DateTimeOffset at,
        Guid by,
        CancellationToken ct = default);
    Task<IReadOnlyList<CashMovementRecord>> MovementsAsync(string shiftId, CancellationToken ct = default);

    /// <summary>Closes the shift and stages its outbox entry in one transaction — the close and its
    /// queued server notification can only commit together, so a crash can't close without reporting.</summary>
    Task<ShiftRecord> CloseAsync(
        string shiftId,
        Guid closedBy,
        string? closedByName,
        long? countedCashMinor,
        DateTimeOffset now,
        OutboxEntry outbox,
        CancellationToken ct = default);

    /// <summary>
    /// A null counted cash on close means the drawer was not counted, which is distinct from a
    /// count of zero.
    /// </summary>
    Task<IReadOnlyList<ShiftRecord>> RecentAsync(int take, CancellationToken ct);
}
