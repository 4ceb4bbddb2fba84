namespace Jaldevio.Hospitality.Core;

/// <summary>
/// A paired kiosk station. Active until revoked.
/// </summary>
public sealed record HubStation(
    Guid StationId,
    string Name,
    DateTimeOffset PairedAt,
    DateTimeOffset? LastSeenAt,
    bool Revoked);
