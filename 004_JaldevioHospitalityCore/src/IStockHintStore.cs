using Jaldevio.Contracts.Application;

namespace Jaldevio.Hospitality.Core;

/// <summary>
/// Persistence for the hub's copy of stock level. The ack carries Odoo's qty_available back; This
/// keeps it so the POS can flag "only 3 left" while the WAN is down — a cached hint, never a rule
/// applied here. Replaced wholesale because a full poll is the truth; a partial overwrite would
/// leave a product Odoo stopped tracking serving a stale number forever.
/// </summary>
public interface IStockHintStore
{
    /// <summary>
    /// An empty collection replaces all hints with none, so every product loses its cached number.
    /// </summary>
    Task ReplaceAsync(
        IReadOnlyCollection<StockHintDto> hints,
        DateTimeOffset now,
        CancellationToken ct);
}
