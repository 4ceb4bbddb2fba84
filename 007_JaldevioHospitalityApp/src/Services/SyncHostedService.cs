using Jaldevio.Hospitality.Sync;
using Microsoft.Extensions.Hosting;

namespace Jaldevio.Hospitality.App.Services;

public sealed class SyncHostedService(SyncLoop loop, UpdateCheckService updates) : BackgroundService
{
    /// <summary>
    /// Cancellation on host shutdown is handed straight to the loop. The update check hooks on
    /// first, so it asks after each sync round.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        updates.Start();
        return loop.RunAsync(stoppingToken);
    }
}
