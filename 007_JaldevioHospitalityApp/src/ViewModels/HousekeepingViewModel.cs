/*
 * Loads a housekeeping board from the desk, shows it as filter chips and sorted room rows, and
 * reloads it every eight seconds. Marking a room clean or dirty goes straight to the desk, using
 * the signed-in role's supervisor flag. Taking a room out of order, or bringing it back, goes
 * through a change panel. The panel asks for a note and, if the signed-in role cannot approve
 * overrides, an approver and their PIN, which the sign-in service checks before the change is sent
 * with the supervisor flag set. A shared busy flag stops writes from overlapping and makes
 * refreshes skip while a write runs. The room and target status chosen in the panel are held in
 * fields from AskChangeAsync until ConfirmChangeAsync reads them.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// The housekeeping board: what every room needs, by status, and the one shared
/// screen where a room is taken out of service and brought back.
///
/// <para>
/// A room taken out of service cannot be sold. So taking one out of service needs the
/// same two things as an open-bill override: somebody accountable who is a
/// supervisor or manager, and their PIN, typed here on the device. Bringing a room
/// back too, so a single waiting key cannot put a guest into a room that was never
/// checked. Cleaning a room is not supervised: it is the everyday thing.
/// </para>
/// </summary>
public sealed partial class HousekeepingViewModel : ObservableObject
{
    private readonly HousekeepingDesk _desk;
    private readonly ICashierStore _people;
    private readonly SignInService _signIn;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    /// <summary>
    /// Ticks that arrive while the change panel is open do nothing, so the board is next reloaded
    /// by the first tick after the panel closes or by a confirmed change.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(8) };

    public HousekeepingViewModel(
        HousekeepingDesk desk, ICashierStore people, SignInService signIn,
        TillSession session, Navigator nav)
    {
        _desk = desk;
        _people = people;
        _signIn = signIn;
        _session = session;
        _nav = nav;
        _timer.Tick += async (_, _) => { if (!ShowChange) await RefreshAsync(); };
        // A constructor cannot await, so loading is started and not awaited; the timer starts only
        // after the first load finishes.
        _ = StartAsync();
    }

    public ObservableCollection<RoomHkRow> Rooms { get; } = [];
    public ObservableCollection<HkChip> Chips { get; } = [];

    /// <summary>
    /// Expected keys are "all", "dirty", "clean", "occupied" and "ooo"; any other key shows every
    /// room, because the status switch in Arrange falls through to null.
    /// </summary>
    [ObservableProperty] private string _filter = "all";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private bool _hasRooms;
    [ObservableProperty] private bool _hasNoRooms = true;

    /// <summary>Whoever may approve a room leaving service: supervisors and managers.</summary>
    public ObservableCollection<CashierRecord> Approvers { get; } = [];

    [ObservableProperty] private CashierRecord? _selectedApprover;
    public PinEntry Pin { get; } = new();

    /// <summary>The screen that takes a room out of service and brings it back.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotChange))]
    private bool _showChange;

    [ObservableProperty] private string _changeTitle = "";
    [ObservableProperty] private string _changeHint = "";
    [ObservableProperty] private string _changeNote = "";
    [ObservableProperty] private string _changeError = "";
    [ObservableProperty] private bool _changeNeedsNote;
    [ObservableProperty] private bool _changeNeedsApproval;

    /// <summary>
    /// The last board that loaded. It is kept when a reload fails, so the screen goes on showing it
    /// under the warning notice.
    /// </summary>
    private HousekeepingBoard? _board;
    /// <summary>
    /// Set only while SetAsync is waiting on the desk; RefreshAsync and SetAsync both return early
    /// while it is set.
    /// </summary>
    private bool _busy;
    private Guid _changeRoom;
    private HousekeepingStatus _changeTo;

    private bool IsSupervisor => TillRoles.CanApproveOverrides(_session.Role);

    private async Task StartAsync()
    {
        await RefreshAsync();
        _timer.Start();
    }

    [RelayCommand]
    private void Back()
    {
        _timer.Stop();
        _nav.Show<FrontDeskViewModel>();
    }

    [RelayCommand]
    private void PickFilter(string key)
    {
        // A null key from the view becomes "all".
        Filter = key ?? "all";
        Arrange();
    }

    private async Task RefreshAsync()
    {
        if (_busy) return;
        try
        {
            _board = await _desk.BoardAsync();
            Notice = "";
        }
        catch (HubUnavailableException)
        {
            Notice = "Cannot reach the main till. What is shown may be out of date.";
            // Returning before Arrange leaves the chips and rows exactly as they were.
            return;
        }
        Arrange();
    }

    private void Arrange()
    {
        var b = _board;
        if (b is null) return;

        // For example, ToClean 3, Ready 5, Occupied 7 and OutOfOrder 0 give "3 to clean · 5 ready
        // · 7 occupied"; the out-of-order part appears only when the count is above zero.
        Summary = $"{b.ToClean} to clean  ·  {b.Ready} ready  ·  {b.Occupied} occupied"
                  + (b.OutOfOrder > 0 ? $"  ·  {b.OutOfOrder} out of order" : "");

        var wanted = Filter switch
        {
            "dirty" => HousekeepingStatus.VacantDirty,
            "clean" => HousekeepingStatus.VacantClean,
            "occupied" => HousekeepingStatus.Occupied,
            "ooo" => HousekeepingStatus.OutOfOrder,
            _ => (HousekeepingStatus?)null,
        };

        var chips = new[]
        {
            new HkChip("all", $"All  {b.Rooms.Count}", Filter == "all"),
            new HkChip("dirty", $"To clean  {b.ToClean}", Filter == "dirty"),
            new HkChip("clean", $"Ready  {b.Ready}", Filter == "clean"),
            new HkChip("occupied", $"Occupied  {b.Occupied}", Filter == "occupied"),
            new HkChip("ooo", $"Out of order  {b.OutOfOrder}", Filter == "ooo"),
        };
        // SequenceEqual compares items with their Equals, so the bound collection is cleared and
        // refilled only when the chips actually differ, not on every timer tick.
        if (!Chips.SequenceEqual(chips))
        {
            Chips.Clear();
            foreach (var c in chips) Chips.Add(c);
        }

        // Room numbers are compared as text, not as numbers. For example, dirty "9", dirty "10"
        // and clean "101" come out as 10, 9, 101. LeavingToday marks rooms whose guests leave
        // today.
        var rows = b.Rooms
            .Where(c => wanted is null || c.Room.Status == wanted)
            // The run that matters is dirty rooms first, then by number.
            .OrderBy(c => c.Room.Status == HousekeepingStatus.VacantDirty ? 0 : 1)
            .ThenBy(c => c.Room.Number, StringComparer.OrdinalIgnoreCase)
            .Select(c => RoomHkRow.From(c, b.LeavingToday.Contains(c.Room.RoomId)))
            .ToList();

        if (!Rooms.SequenceEqual(rows))
        {
            Rooms.Clear();
            foreach (var r in rows) Rooms.Add(r);
        }
        HasRooms = rows.Count > 0;
        HasNoRooms = !HasRooms;
    }

    private async Task<string?> SetAsync(
        Guid room, HousekeepingStatus to, string? note, bool supervisor)
    {
        // A null result means the desk accepted the change; any string is a message to show
        // instead.
        if (_busy) return "Please wait a moment.";
        _busy = true;
        try
        {
            return await _desk.SetAsync(room, to, note, supervisor);
        }
        catch (HubUnavailableException)
        {
            return "Cannot reach the main till, so nothing was saved. Try again.";
        }
        finally { _busy = false; }
    }

    private async Task SimpleAsync(RoomHkRow? row, HousekeepingStatus to)
    {
        if (row is null) return;
        // Cleaning needs no PIN, so the signed-in role's own flag is passed.
        var reason = await SetAsync(row.RoomId, to, null, IsSupervisor);
        if (reason is not null)
            Notice = reason;
        else
            Notice = "";
        // The board reloads whether or not the change was saved.
        await RefreshAsync();
    }

    [RelayCommand]
    private Task MarkCleanAsync(RoomHkRow row) => SimpleAsync(row, HousekeepingStatus.VacantClean);

    [RelayCommand]
    private Task MarkDirtyAsync(RoomHkRow row) => SimpleAsync(row, HousekeepingStatus.VacantDirty);

    public bool IsNotChange => !ShowChange;

    [RelayCommand]
    private Task AskOutAsync(RoomHkRow row) => AskChangeAsync(
        row,
        HousekeepingStatus.OutOfOrder,
        "Room " + row?.Number + ": out of order",
        "The room cannot be sold or given to a guest until it is brought back.",
        needsNote: true);

    [RelayCommand]
    private Task AskBackAsync(RoomHkRow row) => AskChangeAsync(
        row,
        HousekeepingStatus.VacantDirty,
        "Room " + row?.Number + ": back in service",
        "The room goes back on the list as needing cleaning, so it is checked before a guest is given it.",
        needsNote: false);

    /// <summary>
    /// Resets every panel field, so nothing typed for an earlier room carries over. The chosen room
    /// and status are kept for ConfirmChangeAsync.
    /// </summary>
    private async Task AskChangeAsync(
        RoomHkRow row, HousekeepingStatus to, string title, string hint, bool needsNote)
    {
        if (row is null) return;
        _changeRoom = row.RoomId;
        _changeTo = to;
        ChangeTitle = title;
        ChangeHint = hint;
        ChangeNote = "";
        ChangeError = "";
        ChangeNeedsNote = needsNote;
        Pin.Clear();

        // A supervisor or manager at the till approves their own change, so no approver list is
        // built.
        ChangeNeedsApproval = !IsSupervisor;
        Approvers.Clear();
        if (ChangeNeedsApproval)
        {
            // Only staff whose role can approve overrides and who have a PIN are offered. The
            // first is preselected; if there are none, the selection stays null and confirming
            // reports that an approver must be chosen.
            foreach (var c in await _people.ListAsync())
                if (TillRoles.CanApproveOverrides(TillRoles.Parse(c.Role)) && c.HasPin)
                    Approvers.Add(c);
            SelectedApprover = Approvers.FirstOrDefault();
        }

        ShowChange = true;
    }

    [RelayCommand]
    private void CloseChange()
    {
        ShowChange = false;
        Pin.Clear();
    }

    [RelayCommand]
    private async Task ConfirmChangeAsync()
    {
        // Checks run in this order: note, approver, PIN typed, then PIN verified. Each failure
        // sets ChangeError and leaves the panel open.
        if (ChangeNeedsNote && string.IsNullOrWhiteSpace(ChangeNote))
        {
            ChangeError = "Say what is wrong with the room.";
            return;
        }

        if (ChangeNeedsApproval)
        {
            if (SelectedApprover is null)
            {
                ChangeError = "Choose who is approving.";
                return;
            }
            if (Pin.Digits.Length == 0)
            {
                ChangeError = SelectedApprover.DisplayName + " must type their PIN.";
                return;
            }
            var approval = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
            // The PIN is cleared after every attempt, accepted or not, so a retry needs it typed
            // again.
            Pin.Clear();
            if (approval.Status != SignInStatus.Ok)
            {
                ChangeError = approval.Status switch
                {
                    SignInStatus.WrongPin => $"Wrong PIN. {approval.TriesLeft} tries left.",
                    SignInStatus.Locked =>
                        $"Locked for {Math.Ceiling((approval.LockedFor ?? TimeSpan.FromMinutes(1)).TotalMinutes)} minute(s) after too many wrong PINs.",
                    SignInStatus.NotAllowed => "Only a supervisor or manager can approve this.",
                    _ => "That approval was not accepted.",
                };
                return;
            }
        }

        // True here because either the signed-in role can approve or a supervisor's PIN has just
        // been accepted.
        var reason = await SetAsync(_changeRoom, _changeTo, ChangeNote, supervisor: true);
        if (reason is not null)
        {
            ChangeError = reason;
            return;
        }
        // The panel closes only after the desk accepts the change. A refusal is shown in the panel
        // and the panel stays open.
        ShowChange = false;
        await RefreshAsync();
    }
}
