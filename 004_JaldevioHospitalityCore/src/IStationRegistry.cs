namespace Jaldevio.Hospitality.Core;

/// <summary>Persistence for the stations (KDS / bar display / router) this hub trusts.</summary>
public interface IStationRegistry
{
    /// <summary>
    /// Only the protected secret reaches the registry; the plain secret never goes into
    /// persistence.
    /// </summary>
    Task AddAsync(HubStation station, string protectedSecret, CancellationToken ct);
    /// <summary>The station and its DPAPI-protected secret — the caller unprotects to verify a request.</summary>
    Task<(HubStation Station, string SecretProtected)?> FindAsync(Guid stationId, CancellationToken ct);
    Task<IReadOnlyList<HubStation>> ListAsync(CancellationToken ct = default);
    Task RevokeAsync(Guid stationId, CancellationToken ct = default);
    /// <summary>
    /// Touch records last contact time only; it leaves trust and revocation alone.
    /// </summary>
    Task TouchAsync(Guid stationId, DateTimeOffset at, CancellationToken ct);
}
