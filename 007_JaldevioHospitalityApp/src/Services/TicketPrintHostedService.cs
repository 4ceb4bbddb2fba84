using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Printing;
using Microsoft.Extensions.Hosting;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Prints the tickets waiting on this till every few seconds, once the till is set up.
/// </summary>
public sealed class TicketPrintHostedService(TicketPrinting printing, IDeviceStore devices) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancellation during this wait ends the service quietly through the outer catch.
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);   // let the till settle before the first look
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A till with no device record is not set up yet, so nothing is printed.
                    if (await devices.GetAsync(stoppingToken) is not null)
                    {
                        await printing.PrintPendingAsync(stoppingToken);
                    }
                }
                catch (Exception failure) when (failure is not OperationCanceledException)
                {
                    Serilog.Log.Warning(failure, "Printing waiting tickets failed");
                }
                // Eight seconds between rounds, counted after each round finishes.
                await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }
}
