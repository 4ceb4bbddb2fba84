namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// The till's settings, from configuration.
/// </summary>
public sealed class TillOptions
{
    /// <summary>
    /// How often, in minutes, the till syncs on its own.
    /// </summary>
    public int SyncMinutes { get; set; } = 2;

    /// <summary>The Jaldevio Books URL new tills start from.</summary>
    public string? DefaultBooksUrl { get; set; }
}
