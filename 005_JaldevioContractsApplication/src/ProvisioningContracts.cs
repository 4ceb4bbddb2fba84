/*
 * Records for pairing a device by code, answered with the device's identifier, its till and
 * outlet, and a device secret.
 */
namespace Jaldevio.Contracts.Application;

public record PairDeviceRequest(
    string Code,
    string DeviceName,
    string Platform,
    string HardwareId,
    string? AppCode = null
);

public record PairDeviceResponse(
    Guid DeviceId,
    Guid TillId,
    Guid OutletId,
    string DeviceSecret
);
