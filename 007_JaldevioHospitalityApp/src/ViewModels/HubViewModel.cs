/*
 * Lets the user change this PC's till role and, when it is the hub, manage how stations pair with
 * it. The hub's addresses, thumbprint, pairing codes and list of paired stations are shown here.
 * Each StationRow builds its display text once from a HubStation at a given moment. Its Revoke
 * command calls back into HubViewModel.RevokeAsync, which checks the user's role, revokes the
 * station and rebuilds the whole list. A role change has two steps: Choose sets Pending, then
 * Confirm checks permission and the port, writes the mode file and calls AppRestart.Now; Cancel
 * clears Pending.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class StationRow : ObservableObject
{
    /// <summary>
    /// Kept after construction because IsActive reads Revoked from it on each access.
    /// </summary>
    private readonly HubStation _station;
    /// <summary>
    /// Supplied by the owning view model; the Revoke command passes this row to it.
    /// </summary>
    private readonly Func<StationRow, Task> _revoke;

    public StationRow(HubStation s, DateTimeOffset now, Func<StationRow, Task> revoke)
    {
        _station = s;
        _revoke = revoke;
        Id = _station.StationId;
        Name = _station.Name;
        Revoked = _station.Revoked;
        // Converted to local time and formatted with the invariant culture, so the month name
        // reads the same on any machine locale.
        PairedText = "Paired " + _station.PairedAt.ToLocalTime().ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        // Checked in order: removed wins over everything, then never seen, then time since last
        // seen measured against the passed-in now. The text is fixed until the row is rebuilt.
        SeenText = _station.Revoked
            ? "Removed"
            : _station.LastSeenAt is null ? "Has not connected yet" : Ago(now - _station.LastSeenAt.Value);
    }

    public Guid Id { get; }
    public string Name { get; }
    public bool Revoked { get; }

    /// <summary>True while the station has not been removed.</summary>
    public bool IsActive => !_station.Revoked;
    public string PairedText { get; }
    public string SeenText { get; }

    [RelayCommand]
    private Task Revoke() => _revoke(this);

    /// <summary>
    /// Example: 3 h 20 min gives TotalHours 3.33, shown as "Seen 3 hours ago"; 90 seconds gives
    /// "Connected just now". A negative span, with last seen after now, also falls under two
    /// minutes.
    /// </summary>
    private static string Ago(TimeSpan t)
        => t.TotalMinutes < 2 ? "Connected just now"
         : t.TotalHours < 1 ? $"Seen {(int)t.TotalMinutes} minutes ago"
         : t.TotalDays < 1 ? $"Seen {(int)t.TotalHours} hours ago"
         : $"Seen {(int)t.TotalDays} days ago";
}

/// <summary>Chooses what a till does, and - for the hub - shows what it is serving.</summary>
public sealed partial class HubViewModel : ObservableObject
{
    private readonly HubHost _hub;
    private readonly IStationRegistry _registry;
    private readonly ModeSettings _mode;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Filled once in the constructor from the hub and not refreshed afterwards.
    /// </summary>
    public ObservableCollection<string> Addresses { get; } = [];
    public ObservableCollection<StationRow> Stations { get; } = [];

    [ObservableProperty] private string _selectedAddress = "";
    [ObservableProperty] private string _token = "";
    [ObservableProperty] private string _tokenNote = "";
    [ObservableProperty] private string _notice = "";

    /// <summary>The role the user has chosen and is now confirming. Nothing is applied and
    /// nothing restarts until they confirm, because changing a till's role is not reversible
    /// from the till and interrupts anyone serving a guest.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Confirming),
        nameof(ConfirmTitle), nameof(ConfirmText), nameof(ChoosePort))]
    private TillMode? _pending;

    [ObservableProperty] private string _port = "";
    [ObservableProperty] private string _portProblem = "";

    public HubViewModel(HubHost hub, IStationRegistry registry, ModeSettings mode,
        TillSession session, Navigator nav, TimeProvider clock)
    {
        _hub = hub; _registry = registry; _mode = mode; _session = session;
        _nav = nav; _clock = clock;

        // Seeds the port box from the saved setting, so confirming the hub role keeps that port
        // unless the user edits it.
        Port = mode.HubPort.ToString(CultureInfo.InvariantCulture);
        foreach (var a in hub.Addresses()) Addresses.Add(a);
        SelectedAddress = Addresses.FirstOrDefault() ?? "";

        // Not awaited: the station list fills in after the constructor returns.
        _ = RefreshAsync();
    }

    public TillMode Current => _mode.Mode;
    public bool IsSingle => _mode.Mode == TillMode.Single;
    public bool IsHub => _mode.Mode == TillMode.Hub;
    public bool IsStation => _mode.Mode == TillMode.Station;

    public string CurrentText => _mode.Mode switch
    {
        TillMode.Hub => "This PC is the hub: it holds the property's data and the other tills connect to it.",
        TillMode.Station => "This PC is a station: it works through the hub and keeps no sales of its own.",
        _ => "This PC is a single till: it keeps its own data and nothing connects to it.",
    };

    public string RoleName => ModeSettings.Describe(_mode.Mode);

    public bool HubRunning => _hub.IsRunning;
    public string HubProblem => _hub.Error ?? "";
    public bool HasHubProblem => _hub.Error is not null;
    public bool HasStations => Stations.Count > 0;
    public bool HasNoStations => IsHub && Stations.Count == 0;
    public bool HasToken => Token.Length > 0;

    /// <summary>
    /// Reads the first 64 characters as eight groups of eight, separated by spaces; an empty
    /// thumbprint gives an empty string.
    /// </summary>
    public string Fingerprint =>
        _hub.Thumbprint.Length == 0 ? ""
        : string.Join(" ", Enumerable.Range(0, 8).Select(i => _hub.Thumbprint.Substring(i * 8, 8)));

    public string ListeningText => _hub.IsRunning ? $"Listening on port {_hub.Port}" : "Not running";

    /// <summary>
    /// Rebuilds every row against a single now. Active stations sort before revoked ones (false
    /// before true), then by name ignoring case.
    /// </summary>
    private async Task RefreshAsync()
    {
        var all = await _registry.ListAsync();
        var now = _clock.GetUtcNow();
        Stations.Clear();
        foreach (var s in all.OrderBy(s => s.Revoked).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            Stations.Add(new StationRow(s, now, RevokeAsync));
        // Both values derive from Stations.Count, which the generated properties do not track, so
        // they are raised by hand.
        OnPropertyChanged(nameof(HasStations));
        OnPropertyChanged(nameof(HasNoStations));
    }

    [RelayCommand]
    private void NewCode()
    {
        // Each guard reports its reason in Notice and leaves any previous code in place.
        if (!_hub.IsRunning) { Notice = _hub.Error ?? "The hub is not running."; return; }
        if (string.IsNullOrWhiteSpace(SelectedAddress))
        { Notice = "Choose the address the stations will use."; return; }

        // A null result is also treated as the hub not running.
        var made = _hub.NewToken(SelectedAddress.Trim());
        if (made is null) { Notice = "The hub is not running."; return; }

        Token = made.Value.Code;
        TokenNote = "Type or paste this on the station. It works once and lasts 10 minutes.";
        Notice = "";
        // HasToken is computed from Token, so it must be raised separately after Token changes.
        OnPropertyChanged(nameof(HasToken));
    }

    [RelayCommand]
    private void CopyToken()
    {
        if (Token.Length == 0) return;
        // Setting the clipboard can fail while another program holds it open; the user is told to
        // copy by hand.
        try { System.Windows.Clipboard.SetText(Token); Notice = "Copied."; }
        catch (System.Runtime.InteropServices.ExternalException)
        { Notice = "Could not copy. Select the code and copy it by hand."; }
    }

    private async Task RevokeAsync(StationRow row)
    {
        // Checked before touching the registry, so a refused user changes nothing.
        if (!TillRoles.CanApproveOverrides(_session.Role))
        { Notice = "Only a supervisor or manager can remove a station."; return; }

        await _registry.RevokeAsync(row.Id);
        Notice = row.Name + " was removed. It can no longer reach this hub; pair it again to let it back in.";
        // Refreshing rebuilds the row, so the revoked station moves to the end and shows
        // "Removed".
        await RefreshAsync();
    }

    /// <summary>True while a chosen role waits for confirmation.</summary>
    public bool Confirming => Pending is not null;

    /// <summary>
    /// Only the hub role asks for a port.
    /// </summary>
    public bool ChoosePort => Pending == TillMode.Hub;

    public string ConfirmTitle => Pending is null ? "" : "Make this PC a " + ModeSettings.Describe(Pending!.Value).ToLowerInvariant() + "?";

    /// <summary>Says what the change does, in the words of someone about to make it. The
    /// hub's data stays where it is either way; what changes is where this PC looks for it.</summary>
    public string ConfirmText => Pending switch
    {
        TillMode.Hub => "This PC will also serve the other tills in the property. It must stay on, and open, while they work. Windows may ask you to allow the connection through its firewall: allow it on the private network. This PC's own sales and settings carry on as they are.",
        TillMode.Station => "This PC will stop using its own data and work through the hub. Its own tables, tabs and unsent shift closes stay on this PC but are not used, so close and send every shift here first. You will connect it to the hub with a pairing code next.",
        TillMode.Single => IsHub ? "Stations will lose their connection to this PC and cannot work until they are connected to a hub again. This PC keeps all its data." : "This PC will go back to using its own data. The hub's data is not copied here.",
        _ => "",
    };

    [RelayCommand]
    private void Choose(string? role)
    {
        // Text that does not parse, or the role already in use, is ignored, so Pending never
        // equals the current mode.
        if (!Enum.TryParse(role, out TillMode mode) || mode == _mode.Mode) return;
        PortProblem = "";
        Pending = mode;
    }

    [RelayCommand]
    private void Cancel()
    {
        Pending = null;
        PortProblem = "";
    }

    /// <summary>Applies the change and restarts. Only a manager may: demoting the hub takes
    /// it away from the other tills, which is a decision about the whole property, not
    /// about this till.</summary>
    [RelayCommand]
    private void Confirm()
    {
        // Copies Pending into mode; with nothing pending there is nothing to apply.
        if (Pending is not { } mode) return;

        // A refusal clears Pending and closes the confirmation. Port and save errors below leave
        // it open so the user can correct them.
        if (!TillRoles.CanManageStaffPins(_session.Role))
        { Notice = "Only a manager can change what this PC is."; Pending = null; return; }

        // Keeps the port the till already works with, unless the user asks for another.
        var port = _mode.HubPort;
        // Only the hub role reads the port box; the other roles save the existing HubPort
        // unchanged.
        if (mode == TillMode.Hub)
        {
            // NumberStyles.None rejects signs, inner spaces and separators, so "-1" or "8 080"
            // fail; Trim only removes outer whitespace.
            if (!int.TryParse(Port.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port))
            { PortProblem = "Type the port as a number."; return; }

            var problem = ModeSettings.CheckPort(port);
            if (problem is not null) { PortProblem = problem; return; }
        }

        // On an I/O or access failure, the message is shown, Pending stays set and no restart
        // happens.
        try { ModeFile.Save(AppPaths.ModeFile, new ModeSettings(mode, port)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { PortProblem = "The setting could not be saved: " + ex.Message; return; }

        // Reached only after the new settings were saved.
        AppRestart.Now();
    }

    [RelayCommand]
    private void Back() => _nav.Show<FloorViewModel>();
}
