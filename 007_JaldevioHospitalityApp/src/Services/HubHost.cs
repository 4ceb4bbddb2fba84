using System.Net.Sockets;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Hardware;
using Jaldevio.Hospitality.Hub;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Runs the hub in this till: the place phones and other tills connect to.
/// </summary>
public sealed class HubHost : IHostedService
{
    private readonly IServiceProvider _services;
    private readonly IStationRegistry _registry;
    private readonly ISecretProtector _protector;
    private readonly ModeSettings _settings;
    private readonly TimeProvider _clock;

    private HubServer? _server;

    public HubHost(IServiceProvider services, IStationRegistry registry,
        ISecretProtector protector, ModeSettings settings, TimeProvider clock)
    {
        _services = services;
        _registry = registry;
        _protector = protector;
        _settings = settings;
        _clock = clock;
    }

    public bool IsRunning => _server is not null;
    public string? Error { get; private set; }

    /// <summary>
    /// Before the hub starts, or after it fails, this reports the configured port rather than the
    /// one in use.
    /// </summary>
    public int Port => _server?.Port ?? _settings.HubPort;
    public string Thumbprint => _server?.Thumbprint ?? "";

    /// <summary>The computer's own addresses, plus its name, for offering to type out.</summary>
    public IReadOnlyList<string> Addresses()
    {
        var list = HubCertificate.LocalAddresses().Select(a => a.ToString()).ToList();
        list.Add(Environment.MachineName);
        return list;
    }

    /// <summary>
    /// Makes a code the next phone or second till can join with, and the time
    /// ten minutes from now until which it is offered. <c>null</c> when the hub
    /// is not running.
    /// </summary>
    public (string Code, DateTimeOffset Until)? NewToken(string host)
    {
        // The code is made by the server; the ten-minute time is worked out here for display only.
        if (_server is null) return null;
        return (_server.NewPairingToken(host).Encode(), _clock.GetUtcNow().AddMinutes(10));
    }

    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            var cert = HubCertificate.LoadOrCreate(AppPaths.HubCertificate,
                                                   _protector, _clock.GetUtcNow());
            var server = new HubServer(_services, _registry, _protector, cert,
                new HubServerOptions(_settings.HubPort), _clock, null, audit: null);
            await server.StartAsync(ct);
            // Set only after StartAsync succeeds, so IsRunning never reports a half-started hub.
            _server = server;
            Log.Information("Hub listening on port {Port}", server.Port);
        }
        catch (Exception ex)
        {
            // A hub that cannot start is reported rather than taking the till
            // down with it.
            Log.Error(ex, "The hub could not start");

            // Port clashes get a message telling the user what to do; other errors show their own
            // text.
            Error = ex is IOException or SocketException || ex.InnerException is SocketException
                ? $"Another program is already using port {_settings.HubPort}. " +
                  $"Choose a different port on this screen, or close the other program."
                : "The hub could not start: " + ex.Message;
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (_server is null) return;
        try { await _server.DisposeAsync(); }
        catch (Exception ex) { Log.Warning(ex, "The hub did not stop cleanly"); }
        // Cleared even when disposal throws, so the hub counts as stopped.
        _server = null;
    }
}
