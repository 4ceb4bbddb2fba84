using Jaldevio.Contracts.Domain;

namespace Jaldevio.Hospitality.Core;

/// <summary>
/// The sellable catalogue as the till keeps it — decoupled from the wire shape: the
/// <em>entity</em>, not the DB row.
/// </summary>
public sealed record CatalogueEntry(
    Guid ItemId,
    string Name,
    string? Sku,
    string? Barcode,
    decimal Price,
    TaxClassification TaxClass,
    bool IsActive,
    string RetailUnit,
    decimal? OnHand,
    bool LowStock);

/// <summary>A page of the catalogue plus the total the cashier can page on.</summary>
public sealed record CataloguePage(IReadOnlyList<CatalogueEntry> Items, int Total);
