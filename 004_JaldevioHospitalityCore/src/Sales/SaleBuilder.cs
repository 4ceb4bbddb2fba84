using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// A voided sale keeps its lines, totals and payments; VoidedAt alone marks it void, and the other
/// void fields go with it.
/// </summary>
public sealed record SaleRecord(
    Guid SaleId,
    string ReceiptNo,              // DDD-NNNNNN, local to the device.
    long Sequence,                 // Monotonic tie-breaker and merge floor.
    DateTimeOffset At,             // Device clock — advisory only.
    Guid CashierId,
    string CashierName,
    IReadOnlyList<SaleLineRecord> Lines,
    SaleTotals Totals,
    IReadOnlyList<SalePaymentRecord> Payments,
    long ChangeMinor,
    int PrintCount,
    string? ShiftId = null,
    long CatalogueVersion = 0,
    long TipCashMinor = 0,
    long TipMobileMinor = 0,
    DateTimeOffset? VoidedAt = null,
    string? VoidReason = null,
    string? VoidedByName = null,
    Guid? VoidApprovedBy = null)
{
    /// <summary>
    /// Total gratuity is always the sum of its two shares, so the split in SaleBuilder must account
    /// for every unit of the tip.
    /// </summary>
    public long TipMinor => TipCashMinor + TipMobileMinor;
    public bool IsVoided => VoidedAt is not null;
}

public sealed record SaleSummary(
    Guid SaleId, string ReceiptNo, DateTimeOffset At, string CashierName, long TotalMinor, bool Voided = false);

/// <summary>
/// The one place a register order becomes a Sale.
///
/// The calculation used at the till and the one stored with the sale are the same.
/// So this calls Cart.Totals() and Tender.Status() — it never recomputes.
///
/// It refuses to build an incomplete sale (no lines, or a shortfall / overpaid-beyond-
/// change payment set) by returning null.
/// </summary>
public static class SaleBuilder
{
    public static SaleDraft? Build(
        Cart cart, IEnumerable<PaymentEntry> payments,
        Guid saleId, DateTimeOffset at, Guid cashierId, string cashierName,
        string? shiftId = null, long catalogueVersion = 0, long tipMinor = 0)
    {
        var totals = cart.Totals();
        var tendered = payments.Select(Tender.Tidy).ToList();
        // The tip check comes before Tender.Status so a negative tip can never lower the amount
        // due.
        if (tipMinor < 0) return null;                              // gratuity can't be negative
        // The payments must cover the goods total plus the tip, so a tip raises what counts as
        // fully paid.
        var status = Tender.Status(totals.TotalMinor + tipMinor, tendered);
        if (cart.IsEmpty || !status.IsComplete) return null;

        var lines = cart.Lines.Select(l => new SaleLineRecord(
            l.LineId, l.ItemId, l.Name, l.Sku, l.Unit, l.UnitPriceMinor, l.Quantity,
            l.TaxClass, l.DiscountPercent, l.DiscountMinor, l.NetMinor, l.VatMinor,
            l.DiscountApprovedBy)).ToList();

        var recorded = tendered.Select(p => new SalePaymentRecord(p.Method, p.AmountMinor, p.Provider, p.Reference)).ToList();

        // The cash the till keeps: the tendered cash less the change handed back.
        var cashGiven = tendered.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.AmountMinor);
        // Example: 50,000 cash tendered with 8,000 change leaves 42,000 netted, the cash actually
        // kept against which the tip is split.
        var netted = cashGiven - status.ChangeMinor;
        // The tip is split into its cash and mobile shares against that net.
        var (tipCash, tipMobile) = TipRules.Split(tipMinor, netted);
        return new SaleDraft(saleId, at, cashierId, cashierName, lines, totals, recorded, status.ChangeMinor,
            shiftId, catalogueVersion, tipCash, tipMobile);
    }
}
