
/*
 * Immutable records hold one sale's cashier, lines, totals, payments, change and tips, with money
 * amounts kept as whole long values.
 */
namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// Omitted trailing arguments leave no shift and zero catalogue version and tips.
/// </summary>
public sealed record SaleDraft(
    Guid SaleId,
    DateTimeOffset At,
    Guid CashierId,
    string CashierName,
    IReadOnlyList<SaleLineRecord> Lines,
    SaleTotals Totals,
    IReadOnlyList<SalePaymentRecord> Payments,
    long ChangeMinor,
    string? ShiftId = null,
    long CatalogueVersion = 0,
    long TipCashMinor = 0,
    long TipMobileMinor = 0);

public sealed record SalePaymentRecord(PaymentMethod Method, long AmountMinor, string Provider, string Reference);
