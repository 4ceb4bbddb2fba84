using System.Globalization;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.Services;

public sealed partial class StayMonitor
{
    /// <summary>
    /// One tick: every guest past check-out is told about once per level of lateness, a
    /// forgotten night audit runs by itself when that is switched on, and an audit that is
    /// still due is told about once per business date.
    /// </summary>
    private async Task CheckAsync()
    {
        // A slow tick is not overlapped by the next one.
        if (_busy) { return; }
        _busy = true;
        try
        {
            var checkOut = await settings.CheckOutTimeAsync();
            var now = clock.GetLocalNow().DateTime;
            foreach (var late in StayWatch.Check(await folios.InHouseAsync(), checkOut, now).Where(NotYetTold))
            {
                _told[late.FolioId] = late.Level;
                alerts.Raise($"Room {late.RoomNumber} is past check-out",
                    $"{late.GuestName} was due to leave {late.LateText} ago. Check them out or extend the stay.",
                    late.Level >= 3 ? AlertLevel.Urgent : AlertLevel.Warning);
            }

            await AutoAuditAsync();

            var day = await audit.TodayAsync(default);
            if (NightAuditDesk.IsDue(day, checkOut, now) && _auditTold != day.Current)
            {
                _auditTold = day.Current;
                alerts.Raise("Night audit is due",
                    $"The night audit for {day.Current.ToString("dddd d MMMM", CultureInfo.InvariantCulture)} has not been run. " +
                    "Run it from Front desk, Night audit.");
            }
        }
        catch (Exception failure) when (failure is InvalidOperationException or HubUnavailableException)
        {
            // The next tick tries again.
        }
        finally
        {
            _busy = false;
        }
    }
}
