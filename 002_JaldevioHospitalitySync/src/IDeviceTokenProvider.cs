namespace Jaldevio.Hospitality.Sync;

/// <summary>Hands out the server address and device token to call it with.</summary>
public interface IDeviceTokenProvider
{
    /// <summary>
    /// The lease carries both BaseUrl and Token for one server call.
    /// </summary>
    Task<TokenLease> GetAsync(CancellationToken ct);

    /// <summary>Drops the current token, so the next call fetches a fresh one.</summary>
    void Invalidate();
}
