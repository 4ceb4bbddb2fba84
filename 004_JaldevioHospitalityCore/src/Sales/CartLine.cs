using Jaldevio.Contracts.Domain;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// A discount percentage is the ceiling a cashier may give alone. Above it, a manager has to
/// PIN-approve.
/// </summary>
public static class DiscountPolicy
{
    public const decimal CashierLimitPercent = 5m;
    public const decimal MaxPercent = 100m;

    /// <summary>
    /// Exactly 5% needs no approval. Only values above it do.
    /// </summary>
    public static bool NeedsApproval(decimal percent) => percent > CashierLimitPercent;
}

/// <summary>One line of a cart. VAT is worked out from the line's tax class, never carried as a rate.</summary>
public sealed record CartLine(
    Guid LineId,
    Guid ItemId,
    string Name,
    string Sku,
    string Unit,
    long UnitPriceMinor,
    decimal Quantity,
    TaxClassification TaxClass,
    decimal DiscountPercent = 0m,
    Guid? DiscountApprovedBy = null)
{
    /// <summary>
    /// Quantity may be fractional. For example, 1,250 x 1.5 = 1,875, and a midpoint such as 0.5
    /// rounds away from zero.
    /// </summary>
    public long GrossMinor => (long)decimal.Round(UnitPriceMinor * Quantity, 0, MidpointRounding.AwayFromZero);

    public long DiscountMinor =>
        (long)decimal.Round(GrossMinor * DiscountPercent / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Net is worked as gross less the rounded discount, so the three values always reconcile
    /// exactly.
    /// </summary>
    public long NetMinor => GrossMinor - DiscountMinor;

    public long VatMinor => TaxRules.VatIncluded(NetMinor, TaxClass);
}
