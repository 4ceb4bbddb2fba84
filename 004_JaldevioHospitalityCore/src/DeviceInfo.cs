namespace Jaldevio.Hospitality.Core;

/// <summary>Identity + role of this till, from the local device row.</summary>
public sealed record DeviceInfo(
    Guid TenantId,
    Guid DeviceId,
    Guid TillId,
    string TillName,
    Guid OutletId,
    string OutletName,
    string DeviceName,
    string DevicePrefix,
    string BooksBaseUrl,
    DateTimeOffset PairedAt);
