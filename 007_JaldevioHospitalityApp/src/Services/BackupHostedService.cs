using Jaldevio.Hospitality.Core;
using Microsoft.Extensions.Hosting;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Makes sure a backup is made once a day.
///
/// It checks every half hour rather than once a day, so a till that was off
/// at its usual time still gets one when it is next turned on. It does
/// nothing while the till has not been set up.
/// </summary>
public sealed class BackupHostedService : BackgroundService
{
    private readonly BackupService _backups;
    private readonly IDeviceStore _devices;

    public BackupHostedService(BackupService backups, IDeviceStore devices)
    {
        _backups = backups;
        _devices = devices;
    }

    /// <summary>
    /// Cancellation ends the loop through the outer catch, so shutdown is not logged as a failed
    /// check.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Not in the first minute, while the till is still coming up.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // No device record means the till is not set up yet, so there is nothing to
                    // back up.
                    if (await _devices.GetAsync(stoppingToken) is not null)
                        await _backups.RunDueAsync();
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Serilog.Log.Error(ex, "The daily backup check failed");
                }

                // Any other failure is logged and the loop carries on, retrying on the next
                // half-hour check.
                await Task.Delay(TimeSpan.FromMinutes(30), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The till is shutting down.
        }
    }
}
