using Jaldevio.Contracts.Domain;

namespace Jaldevio.Contracts.Application;

// ---- Application (catalogue snapshot + changes + stock hint) -------------------------

// A catalogue item's catalogue state on the offline workstation: the part selling/taxing
// reads locally. `IsService` marks a non-stock service item.
public record CatalogueItemDto(
    Guid ItemId, string Name, string Sku,
    List<string> Barcodes, bool IsIngredient, bool IsActive,
    string RetailUnit, string WholesaleUnit, int UnitConversionFactor,
    decimal Price, TaxClassification TaxClass, string AttributesJson,
    bool IsService = false);

// One event in the offline change feed. `Version` is the change cursor; `ItemId` is the
// catalogue item id; `Kind` names the change; `Item` carries the item state, if any.
public record CatalogueChangeDto(
    long Version, Guid ItemId, string Kind, CatalogueItemDto? Item);

// The catalogue-changes result: the current version plus either a whole-catalogue
// snapshot or the ordered change events, with the catalogue hash.
public record CatalogueChangesResponse(
    long CurrentVersion,
    bool Snapshot,
    List<CatalogueChangeDto> Changes,
    string CatalogueHash);

// Stock-at-outlet hint: on-hand of a sellable catalogue item and whether it is low.
public record StockHintDto(Guid ItemId, decimal OnHand, bool Low);
