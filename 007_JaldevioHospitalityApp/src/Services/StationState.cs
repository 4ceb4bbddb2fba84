using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// What a till is linked to and any problem from talking to it.
/// </summary>
public sealed class StationState
{
    /// <summary>
    /// Null when the till is not linked to a hub.
    /// </summary>
    public HubLink? Link { get; set; }
    public string? Problem { get; set; }
}
