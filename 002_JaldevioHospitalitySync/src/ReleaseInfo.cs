using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jaldevio.Hospitality.Sync;

/// <summary>What the software shelf in Jaldevio Books says is new (design §8.6).</summary>
/// <param name="Published"><c>true</c> when a release has been promoted for this till (Stable).</param>
public sealed record ReleaseInfo(
    bool Published,
    string Version,
    string? MinimumVersion,
    string? DownloadUrl,
    string? Sha256,
    DateOnly? ReleasedOn,
    string? Notes);
