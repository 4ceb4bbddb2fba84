/*
 * Immutable records for device sync data: a timestamped people roster, retail branch and warehouse
 * choices, a device's tenant, till, outlet and branch identity, and point-of-sale closing lines
 * and tenders.
 */
using Jaldevio.Contracts.Domain;

namespace Jaldevio.Contracts.Application;

public record DeviceRosterDto(List<DeviceRosterEntryDto> People, DateTimeOffset GeneratedAt);

public record RetailBranchOptionDto(Guid BranchId, string Name);

public record RetailWarehouseOptionDto(Guid WarehouseId, Guid BranchId, string Name);

public record RetailOptionsDto(List<RetailBranchOptionDto> Branches, List<RetailWarehouseOptionDto> Warehouses);

public record DeviceIdentity(
    Guid TenantId,
    Guid DeviceId,
    string DeviceName,
    Guid TillId,
    string TillName,
    Guid OutletId,
    string OutletName,
    Guid BranchId);

/// <summary>
/// LineTotal is carried as given; nothing here derives it from Quantity, UnitPrice and Discount.
/// </summary>
public sealed record PosCloseLineDto(
    Guid ItemId,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal LineTotal,
    TaxClassification TaxClass,
    long CatalogueVersion);

/// <summary>
/// Takings and Tips stay separate amounts for each tender Method.
/// </summary>
public sealed record PosTenderDto(string Method, decimal Takings, decimal Tips);
