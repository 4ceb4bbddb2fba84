/*
 * Records for outlets with their nested tills, the payload for creating or updating a till, and a
 * till pairing code with its expiry.
 */
namespace Jaldevio.Contracts.Application;

public record OutletDto(
    Guid OutletId,
    string Name,
    string Code,
    Guid BranchId,
    Guid StockWarehouseId,
    bool IsActive,
    List<TillDto> Tills
);

/// <summary>
/// TillId is nullable here, unlike in TillDto, so an upsert can be sent without an existing till
/// identifier.
/// </summary>
public record TillUpsertDto(Guid? TillId, Guid OutletId, string Name, bool IsActive);

public record TillDto(
    Guid TillId,
    Guid OutletId,
    string Name,
    bool IsActive,
    int PairedDevices
);

public record PairingCodeDto(string Code, DateTimeOffset ExpiresAt, Guid TillId);
