// Return aggregate — value objects (immutable ledger entry; append-only book;
// correction via void-and-replace at the tab tier -- ADR-026 §V6/§V8).

using Jaldevio.Hospitality.Core.Sales; // PaymentMethod (the refund leg reuses it)

namespace Jaldevio.Hospitality.Core.Returns;

/// <summary>
/// One return — goods taken back against a till receipt.
/// Immutable ledger entry; correction = void + corrected re-entry at the tab tier (ADR-026 §V8).
/// </summary>
public sealed record ReturnRecord(
    Guid ReturnId,
    string ReturnNo,
    long Sequence,
    DateTimeOffset At,
    Guid CashierId,
    string CashierName,
    Guid ApprovedBy,
    string ApprovedByName,
    string? ShiftId,
    Guid SaleId,
    string OriginalReceiptNo,
    long CatalogueVersion,
    string Reason,
    PaymentMethod RefundMethod,
    string? Provider,
    string? Reference,
    IReadOnlyList<ReturnLineRecord> Lines,
    int PrintCount)
{
    /// <summary>
    /// Refund total is the sum of line net amounts in minor units; with no lines it is 0. Each
    /// property re-sums Lines on every read.
    /// </summary>
    public long TotalMinor => Lines.Sum(l => l.NetMinor);
    /// <summary>
    /// Tax is summed separately from the net lines, so it is added to TotalMinor only where the
    /// lines' NetMinor excludes it.
    /// </summary>
    public long VatMinor => Lines.Sum(l => l.VatMinor);
    /// <summary>
    /// Quantity is decimal, so fractional measures such as weights count as they stand.
    /// </summary>
    public decimal ItemQuantity => Lines.Sum(l => l.Quantity);
}

/// <summary>
/// Mirror of <see cref="SaleDraft"/> for returns — the funnel's draft step. The Service assigns
/// Return No + Sequence; <see cref="ToRecord"/> produces the immutable entity.
/// </summary>
public sealed record ReturnDraft(
    Guid ReturnId,
    DateTimeOffset At,
    Guid CashierId,
    string CashierName,
    Guid ApprovedBy,
    string ApprovedByName,
    string? ShiftId,
    Guid SaleId,
    string OriginalReceiptNo,
    long CatalogueVersion,
    string Reason,
    PaymentMethod RefundMethod,
    string? Provider,
    string? Reference,
    IReadOnlyList<ReturnLineRecord> Lines)
{
    public long TotalMinor => Lines.Sum(l => l.NetMinor);
    public long VatMinor => Lines.Sum(l => l.VatMinor);
    public decimal ItemQuantity => Lines.Sum(l => l.Quantity);

    /// <summary>
    /// Lines is passed by reference, so the record sees any later change to that list. A new entry
    /// starts unprinted.
    /// </summary>
    public ReturnRecord ToRecord(string returnNo, long sequence, int printCount = 0)
        => new(ReturnId, returnNo, sequence, At, CashierId, CashierName, ApprovedBy,
               ApprovedByName, ShiftId, SaleId, OriginalReceiptNo, CatalogueVersion,
               Reason, RefundMethod, Provider, Reference, Lines, printCount);
}
