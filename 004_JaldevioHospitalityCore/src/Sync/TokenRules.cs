namespace Jaldevio.Hospitality.Core.Sync;

/// <summary>
/// The access token's lifetime rule as the till applies it — when to mint a fresh one. Pure so
/// every caller enforces it identically.
/// </summary>
public static class TokenRules
{
    /// <summary>The margin before expiry — a token inside it is useless against the round trip it would ride on.</summary>
    public static readonly TimeSpan Skew = TimeSpan.FromSeconds(60);

    /// <summary>True when there is no usable token — none yet, or it is inside the skew margin.</summary>
    public static bool NeedsRefresh(DateTimeOffset? expiresAt, DateTimeOffset now) =>
        expiresAt is not { } at || at - Skew <= now;
}
