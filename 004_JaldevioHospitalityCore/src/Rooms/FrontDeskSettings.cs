using System.Globalization;

using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Partly about compliance, partly about staffing — so the owner decides it, once, on the desk's
/// own terms.
/// </summary>
public sealed class FrontDeskSettings(ISettingsStore settings)
{
    /// <summary>
    /// Whether a booking has to carry a phone number and a NIN before it will be taken. Off unless
    /// the owner turns it on.
    /// </summary>
    public async Task<bool> RequireGuestDetailsAsync(CancellationToken ct = default)
        => string.Equals((await settings.GetAsync("front_desk_require_details", ct))?.Trim(), "1", StringComparison.Ordinal);

    /// <summary>Turns <see cref="RequireGuestDetailsAsync"/> on or off.</summary>
    public Task SaveRequireGuestDetailsAsync(bool require, CancellationToken ct = default)
        => settings.SetAsync("front_desk_require_details", require ? "1" : "0", ct);

    /// <summary>
    /// Whether the automatic audit is on. On unless it has been turned off.
    /// </summary>
    public async Task<bool> AutoAuditAsync(CancellationToken ct = default)
        => !string.Equals((await settings.GetAsync("front_desk_auto_audit", ct))?.Trim(), "0", StringComparison.Ordinal);

    /// <summary>Turns <see cref="AutoAuditAsync"/> on or off.</summary>
    public Task SaveAutoAuditAsync(bool on, CancellationToken ct = default)
        => settings.SetAsync("front_desk_auto_audit", on ? "1" : "0", ct);

    /// <summary>
    /// The departure hour, or the default one when it has never been decided. Lives here rather than
    /// in deployment because different premises hold departure at different hours.
    /// </summary>
    public async Task<TimeOnly> CheckOutTimeAsync(CancellationToken ct = default)
        => StayWatch.ParseTime(await settings.GetAsync("front_desk_checkout_time", ct)) ?? StayWatch.DefaultCheckOut;

    /// <summary>Turns <see cref="CheckOutTimeAsync"/> away from or back to the default.</summary>
    public Task SaveCheckOutTimeAsync(TimeOnly time, CancellationToken ct = default)
        => settings.SetAsync("front_desk_checkout_time", time.ToString("HH:mm", CultureInfo.InvariantCulture), ct);
}
