namespace Jaldevio.Hospitality.Hub;

/// <summary>
/// The error shape a hub answer carries to a till: what kind of error it is,
/// a message, and optionally what it concerns.
/// </summary>
public sealed record HubError(string Kind, string Message, string? What = null);
