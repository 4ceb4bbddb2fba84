using Jaldevio.Contracts.Domain;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>One line on a sale, with its discount, net and tax in minor units.</summary>
public sealed record SaleLineRecord(
    Guid LineId,
    Guid ItemId,
    string Name,
    string Sku,
    string Unit,
    long UnitPriceMinor,
    decimal Quantity,
    TaxClassification TaxClass,
    decimal DiscountPercent,
    long DiscountMinor,
    long NetMinor,
    long VatMinor,
    Guid? DiscountApprovedBy);
