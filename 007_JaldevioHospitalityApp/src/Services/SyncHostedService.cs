using Jaldevio.Hospitality.Sync;
using Microsoft.Extensions.Hosting;

namespace Jaldevio.Hospitality.App.Services;

public sealed class SyncHostedService(SyncLoop loop) : BackgroundService
{
    /// <summary>
    /// Cancellation on host shutdown is handed straight to the loop.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => loop.RunAsync(stoppingToken);
}
