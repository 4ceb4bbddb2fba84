using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Hardening;
using Jaldevio.Hospitality.Core.Outbox;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Hub;
using Jaldevio.Hospitality.Sync;
using Jaldevio.Contracts.Application;
using System.Text.Json;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>The shift home page: the one place a cashier runs their shift from. Opening,
/// cash in and out, the close, the printed report, and the record of closes Jaldevio Books
/// has been sent.
///
/// <para>Every number on this page is computed from what the till recorded, never typed
/// by hand, so the close cannot be fudged. The cashier counts the drawer and the till
/// shows what should be there; the bookkeeper decides why they differ.</para>
///
/// <para>Writing the close to the outbox and closing the shift touch one database, so
/// they cannot be half done.</para></summary>
public sealed partial class ShiftViewModel : ObservableObject
{
    private readonly IShiftStore _shifts;
    private readonly ISaleStore _sales;
    private readonly IReturnStore _returns;
    private readonly IOutboxStore _outbox;
    private readonly IDeviceStore _device;
    private readonly ReceiptPrinting _printing;
    private readonly IOutboxSender _sender;
    private readonly SyncLoop _loop;
    private readonly TillSession _session;
    private readonly TimeProvider _clock;
    private readonly BackupService _backup;
    private readonly IBusinessDayStore _days;

    public ShiftViewModel(IShiftStore shifts, ISaleStore sales, IReturnStore returns, IOutboxStore outbox,
        IDeviceStore device, ReceiptPrinting printing, IOutboxSender sender, SyncLoop loop, TillSession session,
        TimeProvider clock, BackupService backup, IBusinessDayStore days)
    {
        _backup = backup;
        _days = days;
        _shifts = shifts;
        _sales = sales;
        _returns = returns;
        _outbox = outbox;
        _device = device;
        _printing = printing;
        _sender = sender;
        _loop = loop;
        _session = session;
        _clock = clock;
        IsManager = TillRoles.CanManageStaffPins(session.Role);

        _sender.Changed += OnSent;
    }

    public bool IsManager { get; }

    /// <summary>The shift that is open, or null.</summary>
    public ShiftRecord? Current { get; private set; }

    public ObservableCollection<MovementRow> Movements { get; } = new();
    public ObservableCollection<CloseRow> Closes { get; } = new();
    public ObservableCollection<string> SummaryLines { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpenStage), nameof(IsMovementStage),
        nameof(IsCloseStage), nameof(IsClosedStage), nameof(IsClosesStage), nameof(IsAnyStage))]
    private ShiftStage _stage = ShiftStage.None;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasOpenShift), nameof(HasNoShift))]
    private string _shiftLine = "No shift open";

    [ObservableProperty] private string _floatLine = "";

    private string _tillName = "";

    /// <summary>How many closes are still waiting for Jaldevio Books.</summary>
    [ObservableProperty] private string _pendingText = "";
    [ObservableProperty] private bool _hasPending;

    [ObservableProperty] private string _message = "";

    [ObservableProperty] private string _floatText = "0.00";

    [ObservableProperty] private CashEventInfo? _selectedKind;
    [ObservableProperty] private string _movementAmountText = "";
    [ObservableProperty] private string _movementNote = "";

    [ObservableProperty] private string _countedText = "";
    [ObservableProperty] private bool _skipCount;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConfirmCloseCommand))]
    private bool _busy;
    [ObservableProperty] private string _resultTitle = "";
    [ObservableProperty] private string _resultDetail = "";
    [ObservableProperty] private bool _resultIsProblem;

    [ObservableProperty] private string _reportPreview = "";
    [ObservableProperty] private string _printStatus = "";
    [ObservableProperty] private bool _printFailed;

    /// <summary>What the drawer should hold right now.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasDrawer))]
    private string _drawerText = "";

    /// <summary>When was the drawer last worked out, so a refresh does not run the maths twice.</summary>
    private DateTime _drawerAt = DateTime.MinValue;

    public bool HasDrawer => DrawerText.Length > 0;

    [ObservableProperty] private string _openReason = "";
    [ObservableProperty] private bool _hasOpenReason;

    public IReadOnlyList<CashEventInfo> Kinds => CashEvents.All;

    public bool IsOpenStage => Stage == ShiftStage.Open;
    public bool IsMovementStage => Stage == ShiftStage.Movement;
    public bool IsCloseStage => Stage == ShiftStage.Close;
    public bool IsClosedStage => Stage == ShiftStage.Closed;
    public bool IsClosesStage => Stage == ShiftStage.Closes;
    public bool IsAnyStage => Stage != ShiftStage.None;
    public bool HasOpenShift => Current is not null;
    public bool HasNoShift => Current is null;

    private bool CanConfirm => !Busy;

    [ObservableProperty] private bool _checking;
    [ObservableProperty] private string _checkText = "";

    public async Task LoadAsync()
    {
        _tillName = (await _device.GetAsync())?.TillName ?? "";
        Current = await _shifts.GetOpenAsync();
        UpdateLine();
        OnPropertyChanged(nameof(Current));
        await RefreshPendingAsync();
        await RefreshDrawerAsync(force: true);
    }

    /// <summary>What the drawer should hold right now, worked out from the shift's own books.
    ///
    /// <para>The cashier counts what is in the drawer, and the count means nothing until
    /// they know what it was meant to be. The opening cash, the cash taken and refunded,
    /// tips taken today in cash, and every pay-in and pay-out - that is the number.</para>
    ///
    /// <para>It is computed when the shift screen is shown and again after anything that
    /// can change it, so it is always about now. With no shift open it shows nothing.</para></summary>
    public async Task RefreshDrawerAsync(bool force = false)
    {
        ShiftRecord? shift = Current;
        if (shift is null)
        {
            DrawerText = "";
            return;
        }

        // Worked out at most every 20 seconds unless someone changed what was recorded:
        // the screen redraws the drawer on every click and that must not re-run the maths.
        if (!force && DateTime.UtcNow - _drawerAt < TimeSpan.FromSeconds(20)) return;
        _drawerAt = DateTime.UtcNow;

        try
        {
            var sales = await _sales.SalesForShiftAsync(shift.ShiftId);
            var moves = await _shifts.MovementsAsync(shift.ShiftId);
            var refunds = await _returns.ForShiftAsync(shift.ShiftId);
            var voided = await _sales.VoidedForShiftAsync(shift.ShiftId);

            // Whether the shift moved on while this was being worked out.
            if (Current?.ShiftId != shift.ShiftId) return;
            DrawerText = MoneyText.Format(ShiftMath.Summarise(shift, sales, moves, refunds, voided).ExpectedCashMinor);
        }
        catch (Exception ex) when (ex is InvalidOperationException or HubUnavailableException)
        {
            // Leave it as it was. A cashier can always close without seeing the number.
        }
    }

    /// <summary>The day being worked on, which is what a report for today means.</summary>
    private async Task<DateOnly> BusinessDateAsync()
    {
        try
        {
            BusinessDay? day = await _days.GetAsync();
            if (day is not null) return day.Current;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HubUnavailableException)
        {
            // The close still has to happen, on the local date.
        }

        return DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);
    }

    /// <summary>What the drawer should hold right now, figured from the shift's own records.</summary>
    private async Task<long> DrawerMinorAsync(ShiftRecord shift)
    {
        var sales = await _sales.SalesForShiftAsync(shift.ShiftId);
        var moves = await _shifts.MovementsAsync(shift.ShiftId);
        var refunds = await _returns.ForShiftAsync(shift.ShiftId);
        var voided = await _sales.VoidedForShiftAsync(shift.ShiftId);

        return ShiftMath.Summarise(shift, sales, moves, refunds, voided).ExpectedCashMinor;
    }

    /// <summary>
    /// Clearing Current also clears the drawer text, so a closed shift never leaves its last
    /// expected total on screen.
    /// </summary>
    private void UpdateLine()
    {
        if (Current is null) DrawerText = "";
        ShiftLine = Current is null
            ? "No shift open"
            : $"Shift {Current.ShiftId[^6..]} opened {Current.OpenedAt.ToLocalTime():dd MMM HH:mm} by {Current.OpenedByName}";
        FloatLine = Current is null ? "" : "Opening float " + MoneyText.Format(Current.OpeningFloatMinor);
        OnPropertyChanged(nameof(HasOpenShift));
        OnPropertyChanged(nameof(HasNoShift));
    }

    public void Detach() => _sender.Changed -= OnSent;

    /// <summary>
    /// The sender can raise Changed off the UI thread. The refresh is moved onto the dispatcher
    /// because it touches bound collections, and it does nothing once the application has gone.
    /// </summary>
    private void OnSent() => System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
    {
        await RefreshPendingAsync();
        if (IsClosesStage) await LoadClosesAsync();
    });

    /// <summary>Counts what still needs to reach Jaldevio Books: waiting, or refused and awaiting review.
    ///
    /// <para>Refused rows are never retried automatically, so without this count a refused close sits
    /// unseen in the Closes list.</para></summary>
    private async Task RefreshPendingAsync()
    {
        // Only the first 100 outbox entries are looked at, so the counts can fall short when more
        // are stored.
        IReadOnlyList<OutboxEntry> entries = await _outbox.ListAsync(100);
        int waiting = entries.Count(o => o.Status is OutboxStatus.Pending);
        // Error and HeldByBooks entries are counted together as "need attention". Only Pending
        // counts as waiting.
        int needs = entries.Count(o => o.Status is OutboxStatus.Held or OutboxStatus.Refused);
        HasPending = waiting + needs > 0;
        PendingText = waiting == 0 && needs == 0 ? ""
            : needs == 0 ? (waiting == 1 ? "1 close waiting to reach Jaldevio Books" : $"{waiting} closes waiting to reach Jaldevio Books")
            : waiting == 0 ? (needs == 1 ? "1 close needs attention in Jaldevio Books" : $"{needs} closes need attention in Jaldevio Books")
            : $"{waiting} waiting, {needs} need attention";
    }

    // ------------------------------------------------------------------ the stages

    [RelayCommand] private void Dismiss() { Stage = ShiftStage.None; Message = ""; }

    public void PromptOpen(string? reason = null)
    {
        Message = "";
        FloatText = "0.00";
        Stage = ShiftStage.Open;
        OpenReason = reason ?? "";
        HasOpenReason = !string.IsNullOrEmpty(reason);
        if (HasOpenReason)
        {
            // The sound is a nicety. A failure to play it must not stop the open prompt from
            // showing.
            try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
        }
    }

    [RelayCommand] private void StartOpen() => PromptOpen();

    [RelayCommand]
    private async Task OpenShiftAsync()
    {
        var person = _session.Person;
        if (person is null) return;

        long floatMinor = 0;
        // A blank float, or exactly "0", opens with an empty drawer without going through the
        // parser.
        if (!string.IsNullOrWhiteSpace(FloatText) && FloatText.Trim() != "0")
        {
            var parsed = MoneyText.ParseMinor(FloatText);
            if (parsed is null) { Message = "Type the cash in the drawer as an amount, for example 50,000 (or 0 if it is empty)."; return; }
            floatMinor = parsed.Value;
        }

        try
        {
            Current = await _shifts.OpenAsync(person.UserId, person.DisplayName, floatMinor, _clock.GetUtcNow(), await BusinessDateAsync());
        }
        catch (InvalidOperationException ex)
        {
            Message = ex.Message;
            await LoadAsync();
            return;
        }

        UpdateLine();
        OnPropertyChanged(nameof(Current));
        Message = "";
        Stage = ShiftStage.None;
        // The force flag skips the 20-second hold so the opening float shows at once.
        await RefreshDrawerAsync(force: true);
    }

    [RelayCommand]
    private async Task OpenMovementAsync()
    {
        if (Current is null)
        {
            // One door into the till: open the drawer rather than refuse the money.
            PromptOpen();
            return;
        }

        Message = "";
        MovementAmountText = "";
        MovementNote = "";
        // The kind is reset to the first entry, so the list of cash events must never be empty.
        SelectedKind = Kinds[0];
        await LoadMovementsAsync();
        Stage = ShiftStage.Movement;
    }

    private async Task LoadMovementsAsync()
    {
        Movements.Clear();
        if (Current is null) return;
        foreach (var m in await _shifts.MovementsAsync(Current.ShiftId))
        {
            var label = CashEvents.Find(m.EventType)?.Label ?? m.EventType;
            Movements.Add(new(label, (m.MoneyIn ? "+" : "-") + MoneyText.Format(m.AmountMinor), m.Narration ?? "", m.MoneyIn));
        }
    }

    [RelayCommand]
    private async Task AddMovementAsync()
    {
        var person = _session.Person;
        if (Current is null || person is null) return;

        if (SelectedKind is null) { Message = "Choose what the cash was for."; return; }

        var amount = MoneyText.ParseMinor(MovementAmountText);
        if (amount is null) { Message = "Type the amount, for example 4,000."; return; }

        // Only money going out needs a note. Pay-ins may be saved without one.
        if (string.IsNullOrWhiteSpace(MovementNote) && !SelectedKind.MoneyIn)
        {
            Message = "Write a few words about what it was for, so the accountant can see.";
            return;
        }

        // Taking cash out of a drawer with less than that in it is never right: it is either a
        // mistake or the count is already wrong.
        if (!SelectedKind.MoneyIn)
        {
            // Pay-outs are checked against a fresh calculation, not the possibly stale DrawerText.
            // For example, with 30,000 expected in the drawer, a pay-out of 30,001 is refused and
            // a pay-out of 30,000 is allowed.
            var drawer = await DrawerMinorAsync(Current);
            if (amount.Value > drawer)
            {
                Message = $"The drawer holds only {MoneyText.Format(drawer)}, so {MoneyText.Format(amount.Value)} cannot be paid out of it.";
                return;
            }
        }

        try
        {
            await _shifts.AddMovementAsync(Current.ShiftId, SelectedKind.Key, amount.Value, MovementNote,
                _clock.GetUtcNow(), person.UserId);
        }
        catch (InvalidOperationException ex)
        {
            Message = ex.Message;
            return;
        }

        MovementAmountText = "";
        MovementNote = "";
        SelectedKind = Kinds[0];
        Message = "Saved.";
        await LoadMovementsAsync();
        // The movement changes the expected cash, so the refresh is forced past the 20-second
        // hold.
        await RefreshDrawerAsync(force: true);
    }

    [RelayCommand]
    private async Task OpenCloseAsync()
    {
        if (Current is null)
        {
            Message = "There is no open shift to close.";
            // The message is set, but PromptOpen then clears Message, so only the open reason
            // stays on screen.
            PromptOpen("There is no open shift to close.");
            return;
        }

        Message = "";
        CountedText = "";
        SkipCount = false;

        var sales = await _sales.SalesForShiftAsync(Current.ShiftId);
        var moves = await _shifts.MovementsAsync(Current.ShiftId);
        var refunds = await _returns.ForShiftAsync(Current.ShiftId);
        var voided = await _sales.VoidedForShiftAsync(Current.ShiftId);
        var s = ShiftMath.Summarise(Current, sales, moves, refunds, voided);

        SummaryLines.Clear();
        SummaryLines.Add($"Sales: {s.SaleCount}   Total: {MoneyText.Format(s.GrossMinor)}");
        if (s.ReturnCount > 0)
            SummaryLines.Add($"Returns: {s.ReturnCount}   Refunded: {MoneyText.Format(s.ReturnsMinor)}   Net sales: {MoneyText.Format(s.NetSalesMinor)}");
        SummaryLines.Add("Cash taken: " + MoneyText.Format(s.CashTakingsMinor)
            + (s.CashRefundsMinor > 0 ? "   refunded in cash: " + MoneyText.Format(s.CashRefundsMinor) : ""));
        SummaryLines.Add("Mobile money: " + MoneyText.Format(s.MobileTakingsMinor)
            + (s.MobileRefundsMinor > 0 ? "   refunded: " + MoneyText.Format(s.MobileRefundsMinor) : ""));
        if (s.CardTakingsMinor > 0)
            SummaryLines.Add("Card: " + MoneyText.Format(s.CardTakingsMinor));
        if (s.TipsMinor > 0)
            SummaryLines.Add($"Tips (not sales): {MoneyText.Format(s.TipsMinor)}"
                + $"   in cash: {MoneyText.Format(s.TipCashMinor)}"
                + $"   by mobile money: {MoneyText.Format(s.TipMobileMinor)}");
        if (s.VoidCount > 0)
            SummaryLines.Add($"Voided sales: {s.VoidCount}   worth {MoneyText.Format(s.VoidValueMinor)} (left out of the sales above)");
        if (s.PaidInMinor > 0 || s.PaidOutMinor > 0)
            SummaryLines.Add("Cash paid in: " + MoneyText.Format(s.PaidInMinor) + "   paid out: " + MoneyText.Format(s.PaidOutMinor));

        Stage = ShiftStage.Close;
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmCloseAsync()
    {
        var person = _session.Person;
        var shift = Current;
        if (shift is null || person is null) return;

        // The count is what the cashier measures in the drawer, so it must be typed. A skip is
        // explicit and leaves the counted figure null (distinct from a genuine zero count).
        long? counted = null;
        if (!SkipCount)
        {
            if (string.IsNullOrWhiteSpace(CountedText))
            {
                Message = "Count the cash in the drawer and type the total. If you did not count it, tick the box.";
                return;
            }

            // A typed "0" is taken as a real count of zero without going through the parser. This
            // keeps it apart from a skipped count, which stays null.
            if (CountedText.Trim() == "0")
            {
                counted = 0;
            }
            else
            {
                var parsed = MoneyText.ParseMinor(CountedText);
                if (parsed is null)
                {
                    Message = "Type the counted cash as an amount, for example 52,500.";
                    return;
                }

                counted = parsed.Value;
            }
        }

        // Busy disables the confirm command until the finally block runs, so a double press cannot
        // close the same shift twice.
        Busy = true;
        Message = "";
        try
        {
            // A till with no pairing record cannot build the request, so the close is stopped
            // before anything is written.
            var device = await _device.GetAsync() ?? throw new InvalidOperationException("This till is not paired.");

            var sales = await _sales.SalesForShiftAsync(shift.ShiftId);
            var moves = await _shifts.MovementsAsync(shift.ShiftId);
            var returns = await _returns.ForShiftAsync(shift.ShiftId);
            // The sums are re-read inside the try rather than taken from the close screen, so
            // sales or movements recorded after the summary was shown are part of the close.
            var voided = await _sales.VoidedForShiftAsync(shift.ShiftId);

            // A problem found here returns before anything is written, so the shift stays open and
            // the cashier can correct the count and confirm again.
            var problem = CloseBuilder.Problem(shift, sales, moves, counted);
            if (problem is not null)
            {
                Message = problem;
                return;
            }

            DateTimeOffset now = _clock.GetUtcNow();

            // A shift that recorded nothing has nothing for Jaldevio Books to hold.
            OutboxEntry? entry = null;
            // Only sales, movements and returns count toward sending. A shift with nothing but
            // voided sales closes without an outbox entry, and the result says nothing was sent.
            if (sales.Count + moves.Count + returns.Count > 0)
            {
                PosCloseRequest request = CloseBuilder.Build(device, shift, sales, moves, counted, now, returns, voided);
                entry = new OutboxEntry(
                    Guid.NewGuid(),
                    OutboxKinds.PosClose,
                    shift.ShiftId,
                    JsonSerializer.Serialize(request, BooksApi.Json),
                    OutboxStatus.Pending,
                    now,
                    0,
                    now,
                    ResultJson: null,
                    LastError: null,
                    UpdatedAt: now);
            }

            // The close and its outbox entry are handed over together in one call, so there is
            // never a closed shift whose entry was lost, or an entry for a shift that stayed open.
            ShiftRecord closed = await _shifts.CloseAsync(shift.ShiftId, person.UserId, person.DisplayName,
                counted, now, entry);

            // The report and the screen are built from the close as it now stands.
            var finalSummary = ShiftMath.Summarise(closed, sales, moves, returns, voided);

            // These three fields outlive the closed shift so that Print can be pressed again after
            // Current is cleared. They are only replaced by the next successful close.
            _closedShift = closed;
            _closedSummary = finalSummary;
            _closedCount = counted;

            // Current is cleared before the result and the print, so a refresh of the drawer that
            // is still running sees the shift change and drops its answer.
            Current = null;
            UpdateLine();
            OnPropertyChanged(nameof(Current));

            await ShowResultAsync(entry is not null);
            // A sync is only requested when something was queued. A close with no entry has
            // nothing to send.
            if (entry is not null) _loop.SyncNow();
            // This is not awaited, so the close and the print go ahead without waiting for the
            // backup to finish.
            _backup.BackUpAsync(BackupWhy.ShiftClose);
            await RefreshPendingAsync();

            // Prints itself, without the 'Done' having to be pressed.
            await PrintReportAsync();
        }
        catch (InvalidOperationException ex)
        {
            Message = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private ShiftRecord? _closedShift;
    private ShiftSummary? _closedSummary;
    private long? _closedCount;

    // ------------------------------------------------------------------ the deferred close
    //
    // The accountant releases held entries in Jaldevio Books, so until that happens a close may
    // still sit HeldByBooks. These actions let the cashier ask Jaldevio Books again rather than
    // wait for the next ordinary sync tick.

    [RelayCommand]
    private async Task OpenClosesAsync()
    {
        Message = "";
        CheckText = "";
        await LoadClosesAsync();
        Stage = ShiftStage.Closes;
    }

    /// <summary>Ask Jaldevio Books what is outstanding and show the answer on screen.</summary>
    public async Task CheckBooksAsync()
    {
        if (Checking) return;

        Checking = true;
        CheckText = "Asking Jaldevio Books...";
        try
        {
            // The 25-second limit covers both making entries due and the send. Cancellation ends
            // up in the OperationCanceledException handler below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));

            // A press here is an explicit judgement that it is worth asking now, so anything
            // waiting or held is made due before the send.
            DateTimeOffset now = _clock.GetUtcNow();
            foreach (OutboxEntry e in await _outbox.ListAsync(100, cts.Token))
            {
                // Entries with Error status are not made due here, so pressing Refresh does not
                // resend them. Only Send Now on a single entry does that.
                if (e.Status is OutboxStatus.Pending or OutboxStatus.Held)
                    await _outbox.MakeDueAsync(e.Id, now, cts.Token);
            }

            OutboxRound round = await _sender.SendDueAsync(cts.Token);

            CheckText = round.Problem is not null
                ? "Could not finish: " + round.Problem
                : round.Sent > 0
                    ? round.Sent == 1 ? "1 close is now in Jaldevio Books."
                      : $"{round.Sent} closes are now in Jaldevio Books."
                    : "Checked with Jaldevio Books just now.";
        }
        catch (OperationCanceledException)
        {
            CheckText = "Jaldevio Books did not answer in time. Nothing is lost; the till keeps trying.";
        }
        catch (Exception ex)
        {
            CheckText = "Could not reach Jaldevio Books: " + ex.Message;
        }
        finally
        {
            Checking = false;

            // LoadClosesAsync already refreshes the pending banner after listing the entries.
            // Guard the refresh itself too: if the hub has gone away mid-check, the result text
            // above is still worth showing, and an unhandled exception here would lose it.
            try { await LoadClosesAsync(); }
            catch { /* the result the cashier asked for is already on screen */ }
        }
    }

    [RelayCommand]
    private Task RefreshClosesAsync() => CheckBooksAsync();

    private async Task LoadClosesAsync()
    {
        // The Closes list shows at most 40 entries, while the pending count looks at up to 100.
        // Read before the list is cleared, so two reloads at once cannot both add their rows.
        var entries = await _outbox.ListAsync(40);
        Closes.Clear();
        foreach (var e in entries)
            Closes.Add(ToRow(e));

        await RefreshPendingAsync();
    }

    [RelayCommand]
    private async Task SendNowAsync(Guid id)
    {
        // The entry is made due before the general check. The check skips Error entries, so
        // without this step a refused entry would never be sent again.
        await _outbox.MakeDueAsync(id, _clock.GetUtcNow());
        await CheckBooksAsync();
    }

    private static CloseRow ToRow(OutboxEntry e)
    {
        // Keys of six characters or fewer are shown whole. Longer keys show only their last six.
        string shift = e.Key.Length <= 6 ? e.Key : e.Key[^6..];
        switch (e.Status)
        {
            case OutboxStatus.Sent:
                // The result is read from the stored JSON. When it is missing or does not parse,
                // the row still says Posted, just without a voucher number.
                var r = Result(e);
                return new CloseRow(
                    e.Id,
                    "Shift " + shift,
                    (r is null
                        ? "Posted in Jaldevio Books"
                        : r.Variances.Count == 0
                            ? "Posted in Jaldevio Books (" + r.VoucherNumber + ")"
                            : $"Posted ({r.VoucherNumber}) with {r.Variances.Count} difference(s) for the accountant to review"),
                    "",
                    false,
                    r is not null && r.Variances is not null && r.Variances.Count > 0);
            case OutboxStatus.Held:
                return new CloseRow(
                    e.Id,
                    "Shift " + shift,
                    "Waiting in Jaldevio Books",
                    (e.LastError ?? "The accountant must release it in Jaldevio Books.")
                        + "  The till checks again every few minutes, or press Refresh.",
                    false,
                    true);
            case OutboxStatus.Refused:
                return new CloseRow(
                    e.Id,
                    "Shift " + shift,
                    "Refused by Jaldevio Books",
                    e.LastError ?? "",
                    false,
                    true);
            default:
                // With no attempts yet there is no error to show. Once an attempt has been made,
                // the last error is appended, and it may be empty.
                string note = e.Attempts == 0
                    ? "Waiting to be sent."
                    : $"Tried {e.Attempts} time(s). {e.LastError}";
                return new CloseRow(e.Id, "Shift " + shift, "Waiting to reach Jaldevio Books", note, true, false);
        }
    }

    private static PosCloseResultDto? Result(OutboxEntry e)
    {
        // Returning null here lets a posted row with a blank or bad result still be drawn.
        if (string.IsNullOrWhiteSpace(e.ResultJson)) return null;
        try { return JsonSerializer.Deserialize<PosCloseResultDto>(e.ResultJson, BooksApi.Json); }
        catch (JsonException) { return null; }
    }

    [RelayCommand]
    private async Task PrintReportAsync()
    {
        // Printing needs a close made on this page. Before the first close it does nothing.
        if (_closedShift is null || _closedSummary is null) return;
        PrintStatus = "Printing...";
        PrintFailed = false;
        var result = await _printing.PrintShiftReportAsync(_closedShift, _closedSummary, _closedCount, _tillName);
        PrintStatus = result.Ok ? "Shift report printed." : result.Message;
        PrintFailed = !result.Ok;
    }

    /// <summary>Shows what the till's own figures were, so a difference in the drawer is explainable.</summary>
    private async Task ShowResultAsync(bool queued)
    {
        // This is only called after a close has filled these fields, so the null-forgiving reads
        // hold.
        var s = _closedSummary!;
        var shift = _closedShift!;
        if (_closedCount is { } counted)
        {
            // The difference is counted minus expected. For example, an expected 52,500 with
            // 50,000 counted gives -2,500, which shows as SHORT by 2,500.
            long difference = counted - s.ExpectedCashMinor;
            ResultIsProblem = difference != 0;

            ResultTitle = difference == 0
                ? "Shift closed. The drawer is exactly right."
                : difference < 0
                    ? "Shift closed. The drawer is SHORT by " + MoneyText.Format(-difference) + "."
                    : "Shift closed. The drawer is OVER by " + MoneyText.Format(difference) + ".";

            ResultDetail = $"Expected {MoneyText.Format(s.ExpectedCashMinor)}, counted {MoneyText.Format(counted)}.";
        }
        else
        {
            // A skipped count is never flagged as a problem, because there is no difference to
            // measure.
            ResultIsProblem = false;
            ResultTitle = "Shift closed.";
            ResultDetail = "The drawer was not counted. It should hold " + MoneyText.Format(s.ExpectedCashMinor) + ".";
        }

        ResultDetail += queued
            ? "  It is saved and will be sent to Jaldevio Books when the internet is available. Open Closes to see whether Books accepted it."
            : "  Nothing was sold, so nothing is sent to Jaldevio Books.";

        // The same memo the printer would get, shown here so the cashier can read it without paper.
        var lines = await _printing.LayoutShiftReportAsync(shift, s, _closedCount, _tillName);
        ReportPreview = string.Join("\n", lines.Select(l => l.Text));

        Stage = ShiftStage.Closed;
    }
}
