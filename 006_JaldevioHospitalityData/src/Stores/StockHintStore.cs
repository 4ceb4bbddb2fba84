using Jaldevio.Contracts.Application;
using Jaldevio.Hospitality.Core;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>
/// The waiter's cache of yesterday's truth. <see cref="ReplaceAsync"/> is called from the stock
/// poller with the whole low-stock set, so it is a delete-and-reinsert inside one transaction
/// rather than an upsert loop — an item whose count rose back above its threshold must drop
/// off the menu, and a merge would leave it there forever.
/// </summary>
public sealed class StockHintStore : IStockHintStore
{
    private readonly IDbContextFactory<HospitalityDbContext> _factory;

    public StockHintStore(IDbContextFactory<HospitalityDbContext> factory) => _factory = factory;

    public async Task ReplaceAsync(IReadOnlyCollection<StockHintDto> hints, DateTimeOffset now, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // The bulk delete bypasses change tracking but runs inside the transaction, so a failure
        // before Commit also brings back the old hints.
        await db.StockHints.ExecuteDeleteAsync(ct);

        // Duplicate ItemIds are collapsed to the last hint in input order, so no item is added
        // twice. Every row gets the same UpdatedAt.
        db.StockHints.AddRange(hints.GroupBy(h => h.ItemId).Select(g => g.Last()).Select(h => new StockHintRow
        {
            ItemId = h.ItemId,
            OnHand = h.OnHand,
            Low = h.Low,
            UpdatedAt = now,
        }));

        await db.SaveChangesAsync(ct);
        // An empty hints collection still commits, which leaves no stock hints at all.
        await tx.CommitAsync(ct);
    }
}
