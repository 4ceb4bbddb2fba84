using Jaldevio.Contracts.Domain;

namespace Jaldevio.Hospitality.Core.Returns;

/// <summary><para>
/// A return line, as Core hands it to the repository's own transaction.
/// </para><para>
/// The money a line rings up is counted once, in <see cref="NetMinor"/> and
/// <see cref="VatMinor"/>, and everything downstream carries those.
/// </para></summary>
public sealed record ReturnLineRecord(
    Guid     SaleLineId,
    Guid     ItemId,
    string   Name,
    string   Sku,
    string   Unit,
    long     UnitPriceMinor,
    decimal  Quantity,
    TaxClassification TaxClass,
    long     DiscountMinor,
    long     NetMinor,
    long     VatMinor);
