using System.Globalization;
using System.Windows.Threading;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Watches for stays past their check-out time and for a night audit that has not run, and
/// raises alerts about them.
/// </summary>
public sealed partial class StayMonitor(FolioDesk folios, NightAuditDesk audit, FrontDeskSettings settings, TillSession session, AlertCentre alerts,
    TimeProvider clock)
{
    /// <summary>
    /// Ticks run on the dispatcher thread, so the fields below are read without locks.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };

    // The last level each overdue stay was told about, so "two hours overdue" is not said twice.
    private readonly Dictionary<Guid, int> _told = [];
    private DateOnly? _auditTold;
    private bool _started;
    private bool _busy;
    private string? _autoStopTold;

    /// <summary>Start watching; calling it again does nothing.</summary>
    public void Start()
    {
        if (_started) { return; }
        _started = true;
        // Hooked once here; the started flag stops a second handler being attached.
        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();
        // An immediate first check, so nobody waits a minute for the first alert.
        _ = CheckAsync();
    }

    // Runs the night audit by itself when it was forgotten and the setting allows it, and says
    // so when it stops short.
    private async Task AutoAuditAsync()
    {
        try
        {
            if (!await settings.AutoAuditAsync()) { return; }
            var auto = await audit.RunIfForgottenAsync(await settings.CheckOutTimeAsync(), clock.GetLocalNow().DateTime);
            if (auto.Ran.Count > 0)
            {
                var posted = auto.Ran.Sum(r => r.Posted.Count);
                var nights = string.Join(", ", auto.Ran.Select(r => r.Night.ToString("ddd d MMM", CultureInfo.InvariantCulture)));
                alerts.Raise("Night audit ran by itself", $"Nobody ran the night audit, so it ran automatically for: {nights}. " +
                    $"{posted} room night{(posted == 1 ? "" : "s")} charged. The business date is now " +
                    $"{auto.Ran[^1].NextBusinessDate.ToString("dddd d MMMM", CultureInfo.InvariantCulture)}.", AlertLevel.Info);
            }

            var why = auto.StoppedBecause;
            // The same stop reason is raised only once; a new reason raises again.
            if (why is not null && why != _autoStopTold)
            {
                _autoStopTold = why;
                alerts.Raise("Night audit needs a person", "The automatic night audit stopped: " + why +
                    " Fix it, then run the night audit from Front desk.", AlertLevel.Urgent);
            }
        }
        catch (Exception failure) when (failure is InvalidOperationException or HubUnavailableException)
        {
            // The next tick tries again.
        }
    }

    /// <summary>
    /// True when this stay has not been told at its current level yet, e.g. told level 1 and now
    /// level 2.
    /// </summary>
    private bool NotYetTold(Overstay l) => !_told.TryGetValue(l.FolioId, out var shown) || shown < l.Level;
}
