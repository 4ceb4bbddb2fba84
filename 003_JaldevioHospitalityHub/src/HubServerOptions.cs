/*
 * Holds the hub server's port, which defaults to ModeSettings.DefaultPort.
 */
namespace Jaldevio.Hospitality.Hub;

public sealed record HubServerOptions(int Port = ModeSettings.DefaultPort);
