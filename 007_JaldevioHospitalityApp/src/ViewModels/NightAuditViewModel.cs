/*
 * Runs the night audit screen through three stages: Board, Confirm and Done. RefreshAsync asks the
 * audit desk for a preview and fills the posted-night rows, the attention list and the recent
 * audit history. AskRun moves to the Confirm stage only when the preview allows a run and the
 * signed-in role can approve overrides. RunAsync performs the audit as the session's person and
 * shows the Done stage. AfterDoneAsync returns to Board and reloads, so the preview reflects the
 * new business day. Hub outages are reported as notices instead of being thrown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// The night audit bench. The morning person looks at what will happen, confirms once, and the
/// system posts the previous night to every guest in house, then moves the business day on.
/// </summary>
public sealed partial class NightAuditViewModel : ObservableObject
{
    /// <summary>
    /// Dates are formatted with invariant culture, so day and month names do not follow the
    /// machine's settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly NightAuditDesk _desk;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    private readonly IShiftStore _shifts;

    public ObservableCollection<AuditPostRow> Posts { get; } = [];
    public ObservableCollection<string> Attention { get; } = [];
    public ObservableCollection<AuditHistoryRow> History { get; } = [];

    [ObservableProperty] private string _dayText = "";
    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private string _problem = "";
    [ObservableProperty] private bool _hasProblem;
    [ObservableProperty] private string _totalText = "";
    [ObservableProperty] private bool _hasPosts;
    [ObservableProperty] private bool _hasNoPosts;
    [ObservableProperty] private bool _hasAttention;
    [ObservableProperty] private bool _hasHistory;
    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _runHint = "";
    /// <summary>
    /// True only when the preview says the audit can run and IsSupervisor holds.
    /// </summary>
    [ObservableProperty] private bool _canRun;
    /// <summary>
    /// Stage drives which panel shows. Each change raises IsBoard, IsConfirm, IsDone and IsOverlay.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsBoard), nameof(IsConfirm), nameof(IsDone), nameof(IsOverlay))]
    private AuditStage _stage = AuditStage.Board;

    [ObservableProperty] private string _doneTitle = "";
    [ObservableProperty] private string _doneDetail = "";
    [ObservableProperty] private string _confirmText = "";
    [ObservableProperty] private string _confirmError = "";

    /// <summary>
    /// Stops a second RunAsync from starting while one is in flight.
    /// </summary>
    private bool _busy;

    public NightAuditViewModel(NightAuditDesk desk, TillSession session, Navigator nav, IShiftStore shifts)
    {
        _desk = desk;
        _session = session;
        _nav = nav;
        _shifts = shifts;
        // The constructor starts the load without awaiting it. Failures of the hub are handled
        // inside RefreshAsync.
        _ = RefreshAsync();
    }

    /// <summary>
    /// The role is read from the session each time this is evaluated.
    /// </summary>
    private bool IsSupervisor => TillRoles.CanApproveOverrides(_session.Role);

    public bool IsBoard => Stage == AuditStage.Board;
    public bool IsConfirm => Stage == AuditStage.Confirm;
    public bool IsDone => Stage == AuditStage.Done;
    /// <summary>
    /// True for both Confirm and Done, so one overlay covers both stages.
    /// </summary>
    public bool IsOverlay => Stage != AuditStage.Board;

    [RelayCommand]
    private void Back() => _nav.Show<FrontDeskViewModel>();

    [RelayCommand]
    private void CloseForm()
    {
        // Clearing the error here means a reopened confirm panel starts without the last failure.
        Stage = AuditStage.Board;
        ConfirmError = "";
    }

    private async Task RefreshAsync()
    {
        try
        {
            var p = await _desk.PreviewAsync();
            DayText = p.Day.Current.ToString("dddd d MMMM yyyy", Inv);
            Problem = p.Problem ?? "";
            HasProblem = p.Problem is not null;

            // Both lists are emptied before refilling. When the preview has no result, they stay
            // empty.
            Posts.Clear();
            Attention.Clear();
            var r = p.Result;
            if (r is not null)
            {
                foreach (var row in r.Posted)
                    Posts.Add(AuditPostRow.From(row));
                // Attention lines are grouped in order: cannot charge, then overdue, then did not
                // arrive, each with its own prefix.
                foreach (var n in r.NotPosted)
                    Attention.Add($"Cannot charge: {n}");
                foreach (var n in r.Overdue)
                    Attention.Add($"Overdue: {n}");
                foreach (var n in r.NotArrived)
                    Attention.Add($"Did not arrive: {n}");

                TotalText = MoneyText.Format(r.TotalPostedMinor);
                // Uses the singular "room night" only when exactly one night is posted.
                Headline =
                    $"Tonight's audit will post {r.Posted.Count} {(r.Posted.Count == 1 ? "room night" : "room nights")} for the night of {r.Night.ToString("ddd d MMM", Inv)}, then open {r.NextBusinessDate.ToString("ddd d MMM", Inv)}.";
            }
            else
            {
                Headline = "";
            }

            // A till shift left open is worth mentioning before the night rolls over, but it cannot be the
            // reason the audit will not run. A till that does not run shifts at all never sees a warning about one.
            if (p.Result is not null && await _shifts.GetOpenAsync() is { } open)
                Attention.Add($"A shift is still open on this till ({open.OpenedByName}, opened {open.OpenedAt.ToLocalTime():dd MMM HH:mm}). The audit does not need it closed, but close it if the day's trading is over so the day's money is counted on the right date.");

            // With no result, HasPosts and HasNoPosts are both false. HasNoPosts is true only when
            // a result exists with zero posts, so "nothing to post" differs from "no preview".
            HasPosts = Posts.Count > 0;
            HasNoPosts = p.Result is not null && Posts.Count == 0;
            HasAttention = Attention.Count > 0;

            // RunHint is non-empty only when the audit could run but the role prevents it.
            CanRun = p.CanRun && IsSupervisor;
            RunHint = !p.CanRun
                ? ""
                : IsSupervisor
                    ? ""
                    : "Only a supervisor or manager can run the night audit. Sign in as one to run it.";

            History.Clear();
            // Passes 14 to HistoryAsync and shows whatever records come back.
            foreach (var h in await _desk.HistoryAsync(14))
                History.Add(AuditHistoryRow.From(h));
            HasHistory = History.Count > 0;
            // Notice is cleared only after both the preview and the history load succeed.
            Notice = "";
        }
        catch (HubUnavailableException)
        {
            // If the history load fails, the posts and attention lists are already refilled, but
            // History keeps its old rows.
            Notice = "Cannot reach the main till. What is shown may be out of date.";
        }
    }

    [RelayCommand]
    private void AskRun()
    {
        // Repeats the CanRun check, so the command does nothing if it is invoked while running is
        // not allowed.
        if (!CanRun) return;
        ConfirmText =
            "This posts the night of " + DayText +
            " to every guest in house and moves the business day on. It cannot be undone. " +
            "Anything above that needs attention will stay on the list for the desk to deal with.";
        ConfirmError = "";
        Stage = AuditStage.Confirm;
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        // With no signed-in person there is no actor to record, so nothing runs.
        if (_busy || _session.Person is null) return;
        _busy = true;
        try
        {
            var outcome = await _desk.RunAsync(new Actor(_session.Person.UserId, _session.Person.DisplayName));
            if (!outcome.Ok)
            {
                // The stage stays at Confirm, so the error shows in the open panel.
                ConfirmError = outcome.Problem ?? "The audit was not saved.";
                return;
            }

            // When Ok is true, the code expects a Result to be present.
            var r = outcome.Result!;
            DoneTitle = "Night of " + r.Night.ToString("ddd d MMM", Inv) + " audited";
            DoneDetail =
                $"{r.Posted.Count} {(r.Posted.Count == 1 ? "night" : "nights")} posted, {MoneyText.Format(r.TotalPostedMinor)}. The business day is now {r.NextBusinessDate.ToString("dddd d MMMM", Inv)}.";
            Stage = AuditStage.Done;
        }
        catch (HubUnavailableException)
        {
            // The stage stays at Confirm, so the person can retry from the same panel.
            ConfirmError = "Cannot reach the main till, so nothing was saved. Try again.";
        }
        finally
        {
            _busy = false;
        }
    }

    [RelayCommand]
    private async Task AfterDoneAsync()
    {
        // Reloads after returning to the board, so the preview and history reflect the audit that
        // just ran.
        Stage = AuditStage.Board;
        await RefreshAsync();
    }
}
