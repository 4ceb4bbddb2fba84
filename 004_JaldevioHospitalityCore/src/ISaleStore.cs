using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core;

// Abstractions for the local POS database — lives here, not in Infrastructure, so the
// ViewModels never depend on EF.

public interface ISaleStore
{
    /// <summary>
    /// The returned record is what was stored; a caller that needs fiscal numbers reads them from
    /// here, not from the draft.
    /// </summary>
    Task<SaleRecord> SaveAsync(SaleDraft draft, CancellationToken ct);
    Task<SaleRecord?> GetAsync(string receiptNo, CancellationToken ct = default);
    Task<IReadOnlyList<SaleSummary>> RecentAsync(int take, CancellationToken ct = default);
    Task<IReadOnlyList<SaleSummary>> SearchAsync(string text, int skip, int take, CancellationToken ct = default);
    Task MarkPrintedAsync(Guid saleId, CancellationToken ct = default);
    /// <summary>
    /// Voided sales come from a separate query, so a shift report can total sales and voids apart.
    /// </summary>
    Task<IReadOnlyList<SaleRecord>> SalesForShiftAsync(string shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<SaleRecord>> VoidedForShiftAsync(string shiftId, CancellationToken ct = default);
    /// <summary>Records a manager's void — flips status and the reason; fiscal fields are untouched.</summary>
    Task<SaleRecord> VoidAsync(Guid saleId, string reason, Guid approvedBy, string voidedByName, DateTimeOffset at, CancellationToken ct = default);
}
