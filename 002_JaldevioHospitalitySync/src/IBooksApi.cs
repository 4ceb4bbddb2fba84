using Jaldevio.Contracts.Application;

namespace Jaldevio.Hospitality.Sync;

/// <summary>
/// The till's whole vocabulary over the wire.
/// </summary>
public interface IBooksApi
{
    /// <summary>
    /// Every call except pairing and token fetch takes the base address and device token.
    /// </summary>
    Task<PairDeviceResponse> PairAsync(string baseUrl, PairDeviceRequest request, CancellationToken ct);
    Task<DeviceTokenResponse> GetTokenAsync(string baseUrl, DeviceTokenRequest request, CancellationToken ct);
    Task<CatalogueChangesResponse> GetChangesAsync(string baseUrl, string token, long since, CancellationToken ct);
    Task<DeviceRosterDto> GetRosterAsync(string baseUrl, string token, CancellationToken ct);
    Task<List<StockHintDto>> GetStockHintsAsync(string baseUrl, string token, Guid outletId, CancellationToken ct);

    /// <summary>The latest release. A till asks this at most every six hours, so
    /// nothing here is hot.</summary>
    Task<ReleaseInfo> GetReleaseAsync(string baseUrl, string token, CancellationToken ct);

    /// <summary>
    /// Posts a closed shift and returns the server's result.
    /// </summary>
    Task<PosCloseResultDto> PostCloseAsync(string baseUrl, string token, PosCloseRequest request, CancellationToken ct);
}
