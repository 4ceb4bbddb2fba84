using Jaldevio.Contracts.Domain;

namespace Jaldevio.Contracts.Application;

// ---- Application ------------------------------------------------

/// <summary>Outlet create/update payload (admin UI) with explicit power to set IsActive.
/// A null OutletId is a create; a non-null OutletId updates that outlet.</summary>
public record OutletUpsertDto(
    Guid? OutletId,
    string Name,
    string Code,
    Guid BranchId,
    Guid StockWarehouseId,
    bool IsActive);
