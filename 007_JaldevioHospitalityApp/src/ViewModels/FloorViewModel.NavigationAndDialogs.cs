/*
 * Runs the floor screen's exits, its order pane and the dialogs that sit over the board: note,
 * discount, bill, room charge and paying part of the bill. Stage chooses which dialog is showing.
 * Each Open command fills that dialog's fields before setting Stage, and a successful save sets it
 * back to Board. Writes to the order go through RunAsync with a _desk call; on failure the code
 * copies Notice into the dialog's own message. Discount and room charge share the supervisor path:
 * LoadApproversAsync fills Approvers, and ApproveWithPinAsync checks the typed Pin.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.Core.Sync;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Sync;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>One table: start it, send, see every product that is still open, and pay.</summary>
public sealed partial class FloorViewModel : ObservableObject
{
    /// <summary>
    /// Drops any open dialog and the finished receipt, then asks the desk for the order again. It
    /// stays on screen only if that fetch succeeds and the order is still unfinished; a failed
    /// fetch also closes it. The board is refreshed either way.
    /// </summary>
    [RelayCommand]
    private async Task FinishAsync()
    {
        // Whatever stage is left open (note, discount, bill, room), close it so the bill is
        // never stranded on a screen the walking-out guest cannot see.
        Stage = FloorStage.Board;
        DoneReceipt = "";
        _doneSale = null;
        Notice = "";
        if (_order is not null)
        {
            var fresh = await _desk.GetAsync(_order.OrderId);
            if (fresh.Ok && !fresh.Order.IsFinished)
                ShowOrder(fresh.Order);
            else
                CloseOrder();
        }
        await RefreshAsync(true);
    }

    /// <summary>Stops the board's timer and sync listening before leaving the floor.</summary>
    private void Leave<T>() where T : class
    {
        // The timer, the sync handler and Shift are released before navigating, so sync changes
        // stop reaching this view model once the floor is left.
        _timer.Stop();
        _sync.Changed -= OnSyncChanged;
        Shift.Detach();
        _nav.Show<T>();
    }

    [RelayCommand] private void StaffPins() => Leave<StaffPinsViewModel>();

    [RelayCommand] private void OpenSettings() => Leave<SettingsViewModel>();

    [RelayCommand] private void OpenSetup() => Leave<DiningSetupViewModel>();

    [RelayCommand] private void OpenKitchen() => Leave<KitchenViewModel>();

    [RelayCommand] private void OpenFrontDesk() => Leave<FrontDeskViewModel>();

    [RelayCommand] private void OpenHub() => Leave<HubViewModel>();

    [RelayCommand] private void OpenRoomSetup() => Leave<RoomSetupViewModel>();

    [RelayCommand] private void OpenStock() => Leave<StockViewModel>();

    [RelayCommand] private void OpenSales() => Leave<SalesViewModel>();

    [RelayCommand]
    private void AddTable()
    {
        // The flag is set before Leave navigates, so it is already on the shared handoff when the
        // setup screen is shown.
        _handoff.NewTable = true;
        Leave<DiningSetupViewModel>();
    }

    /// <summary>
    /// A non-manager tapping this sets IsManageOpen to false, so the panel only opens for managers.
    /// </summary>
    [RelayCommand] private void OpenManage() => IsManageOpen = IsManager;

    [RelayCommand] private void CloseManage() => IsManageOpen = false;

    [RelayCommand]
    private void SignOut()
    {
        // The session is ended before navigating, so the sign-in screen starts with nobody signed
        // in.
        _session.SignOut();
        Leave<SignInViewModel>();
    }

    // ---- order pane -------------------------------------------------------------

    public bool HasLines => Lines.Count > 0;

    public bool NoLines => Lines.Count == 0;

    /// <summary>
    /// With three lines this reads "ORDER  ·  3 line(s)".
    /// </summary>
    public string LinesTitle => Lines.Count == 0 ? "ORDER" : $"ORDER  ·  {Lines.Count} line(s)";

    /// <summary>Browsing is open while the waiter has nothing on the order, asked to see the rest
    /// of the menu, or has typed a search. The order keeps this pane to itself once they pick.</summary>
    public bool MenuVisible => CanChange && (IsMenuBrowse || SearchText.Length > 0 || Lines.Count == 0);

    /// <summary>
    /// With an empty order MenuVisible is forced true, so hiding is only offered once there is
    /// something to show instead.
    /// </summary>
    public bool CanHideMenu => MenuVisible && Lines.Count > 0;

    public string SendText
    {
        get
        {
            // Only lines still waiting to be sent are counted; two pending lines give "Send (2)".
            var pending = Lines.Count(l => l.IsPending);
            return pending == 0 ? "Send" : $"Send ({pending})";
        }
    }

    public string MenuToggleText => MenuVisible ? "Hide menu" : "Browse menu";

    private void WirePane()
    {
        // HasLines, LinesTitle, MenuVisible and SendText all read Lines, so every change to the
        // collection has to re-raise them.
        Lines.CollectionChanged += (_, _) => RefreshPane();
    }

    /// <summary>
    /// Any new property that depends on Lines or the menu flags must be added here, or the view
    /// keeps its old value.
    /// </summary>
    private void RefreshPane()
    {
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(NoLines));
        OnPropertyChanged(nameof(LinesTitle));
        OnPropertyChanged(nameof(MenuVisible));
        OnPropertyChanged(nameof(CanHideMenu));
        OnPropertyChanged(nameof(MenuToggleText));
        OnPropertyChanged(nameof(SendText));
    }

    [RelayCommand]
    private void ToggleMenu()
    {
        // Hiding also clears the search, because a typed search alone keeps MenuVisible true. An
        // empty order still shows the menu afterwards.
        if (MenuVisible)
        {
            SearchText = "";
            IsMenuBrowse = false;
        }
        else IsMenuBrowse = true;
        // Re-raises MenuVisible and the properties that follow it after the flags have changed.
        RefreshPane();
    }

    // ---- notes, discounts and the bill ---------------------------------------------

    public bool IsNote => Stage == FloorStage.Note;

    public bool IsDiscount => Stage == FloorStage.Discount;

    public bool IsBill => Stage == FloorStage.Bill;

    public bool IsRoom => Stage == FloorStage.Room;

    [RelayCommand]
    private void OpenNote(OrderLineRow? row)
    {
        if (row is null || _order is null) return;
        // SaveNoteAsync uses _noteLine later to know which line the text belongs to.
        _noteLine = row.LineId;
        NoteLineName = row.Name;
        NoteText = row.Note;
        NoteMessage = "";
        Stage = FloorStage.Note;
    }

    [RelayCommand]
    private void AddQuickNote(string phrase)
    {
        if (string.IsNullOrWhiteSpace(phrase)) return;
        // Tapping "Extra cheese" on a note of "No onion" gives "No onion, Extra cheese". The check
        // matches any part of the note, ignoring case.
        var current = NoteText.Trim();

        // Ticking "No sauce" twice should not write it twice; tapping two different phrases
        // still joins them, most recent last, like a written-down order.
        if (current.Contains(phrase, StringComparison.OrdinalIgnoreCase)) return;

        // A note is kept to 120 characters; a phrase that would go past that is not added.
        var joined = current.Length == 0 ? phrase : current + ", " + phrase;
        // If the joined text is too long, the note is left exactly as it was.
        NoteText = joined.Length <= Order.MaxNoteLength ? joined : current;
    }

    [RelayCommand] private void ClearNote() => NoteText = "";

    [RelayCommand]
    private async Task SaveNoteAsync()
    {
        var order = _order;
        if (order is null) return;
        // The order id, line and text are taken before the await, so the call saves what was on
        // screen when Save was tapped.
        var (orderId, line, text) = (order.OrderId, _noteLine, NoteText);
        // On failure the note dialog stays open, showing the reason.
        if (await RunAsync(() => _desk.SetNoteAsync(orderId, line, text))) Stage = FloorStage.Board;
        else NoteMessage = Notice;
    }

    private bool TryDiscountPercent(out decimal percent)
    {
        // Accepts "15" and "15%" alike, parsed with the Inv format provider. A number outside 0 to
        // DiscountPolicy.MaxPercent returns false even though it parsed.
        if (decimal.TryParse(DiscountPercentText.Trim().TrimEnd('%'),
                System.Globalization.NumberStyles.Number, Inv, out percent))
            return percent is >= 0 and <= DiscountPolicy.MaxPercent;
        return false;
    }

    /// <summary>
    /// Text that does not parse needs no approval, so the approval prompt only appears for a valid
    /// percentage.
    /// </summary>
    public bool DiscountNeedsApproval => TryDiscountPercent(out var p) && DiscountPolicy.NeedsApproval(p);

    public string DiscountSavesText
    {
        get
        {
            // Returns empty text when the line is no longer on the order or the percentage is
            // invalid.
            var line = _order?.Lines.FirstOrDefault(l => l.LineId == _discountLine);
            if (line is null || !TryDiscountPercent(out var percent)) return "";
            // The percentage is first rounded to two places, then the amount off is rounded half
            // away from zero. At 12.5% of 2350 minor units, 293.75 becomes 294 off, so the item
            // costs 2056.
            var off = (long)decimal.Round(
                line.GrossMinor * decimal.Round(percent, 2) / 100, 0, MidpointRounding.AwayFromZero);
            return percent == 0
                ? "No discount"
                : $"Takes {MoneyText.Format(off)} off. The item costs {MoneyText.Format(line.GrossMinor - off)}.";
        }
    }

    [RelayCommand]
    private async Task OpenDiscountAsync(OrderLineRow? row)
    {
        if (row is null || _order is null) return;
        _discountLine = row.LineId;
        DiscountLineName = row.Name;
        DiscountLineTotal = row.TotalText;
        // A line that already has a discount can be shown the Remove option.
        DiscountHasCurrent = row.DiscountPercent > 0;
        DiscountPercentText = "";
        DiscountNote = "";
        DiscountMessage = "";
        // An earlier PIN is cleared, so approving needs a PIN typed for this discount.
        Pin.Clear();
        // Approvers are loaded before the stage changes, so the picker is already filled when the
        // dialog appears.
        await LoadApproversAsync();
        Stage = FloorStage.Discount;
    }

    [RelayCommand]
    private void UseDiscountPreset(decimal percent) => DiscountPercentText = percent.ToString("0.##", Inv);

    [RelayCommand]
    private Task RemoveDiscountAsync()
    {
        // Removing is the same as applying 0%, so it goes through the same checks and save.
        DiscountPercentText = "0";
        return ApplyDiscountAsync();
    }

    [RelayCommand]
    private async Task ApplyDiscountAsync()
    {
        var order = _order;
        if (order is null) return;
        if (!TryDiscountPercent(out var percent))
        {
            DiscountMessage = "Type a percentage between 0 and 100.";
            return;
        }
        // 100% parses as valid but is refused here; free items go through Comp instead.
        if (percent == 100)
        {
            DiscountMessage = "To give an item for free, close this and use Comp: it needs a reason and a supervisor.";
            return;
        }

        // by stays null when the percentage needs no approval.
        Guid? by = null;
        if (DiscountPolicy.NeedsApproval(percent))
        {
            var (approverId, why) = await ApproveWithPinAsync(
                "Only a supervisor or manager can approve a discount this large.");
            // A missing approver always comes with its reason in why.
            if (approverId is null)
            {
                DiscountMessage = why ?? "";
                return;
            }
            by = approverId;
        }

        var (orderId, line) = (order.OrderId, _discountLine);
        // A blank note is sent as null, otherwise it is trimmed.
        var reason = string.IsNullOrWhiteSpace(DiscountNote) ? null : DiscountNote.Trim();
        if (await RunAsync(() => _desk.SetDiscountAsync(orderId, line, percent, by, reason)))
            Stage = FloorStage.Board;
        else DiscountMessage = Notice;
    }

    [RelayCommand]
    private Task PrintBillAsync() => ShowBillAsync(print: true);

    private async Task ShowBillAsync(bool print)
    {
        if (_order is null) return;
        // The preview uses the same _order, _policy and till name as the printed bill.
        var lines = await _receipts.LayoutBillAsync(_order, _policy, _tillName);
        BillPreview = string.Join("\n", lines.Select(l => l.Text));
        BillStatus = "";
        BillFailed = false;
        Stage = FloorStage.Bill;
        // The preview is shown before printing, so it stays on screen even if printing fails.
        if (print) await PrintShownBillAsync();
    }

    [RelayCommand]
    private async Task PrintShownBillAsync()
    {
        if (_order is null) return;
        BillStatus = "Printing...";
        BillFailed = false;
        var result = await _receipts.PrintBillAsync(_order, _policy, _tillName);
        // On failure the printer's message replaces the status and BillFailed is set; on success
        // both are reset.
        BillStatus = result.Ok ? "Bill printed." : result.Message;
        BillFailed = !result.Ok;
    }

    // ---- room charge -------------------------------------------------------------

    public bool CanChargeRoom => SelectedGuest is not null && !_busy;

    public string RoomChargeText => SelectedGuest is null
        ? "Choose a guest"
        : "Charge " + RoomTotalText + " to " + SelectedGuest.RoomText;

    [RelayCommand]
    private async Task OpenRoomAsync()
    {
        if (_order is null) return;

        // Everything on the ticket is the room's bill, so a pending round has to reach the
        // kitchen first or the guest is charged for food and drink that never existed.
        if (_order.HasPending && !await RunAsync(() => _desk.SendAsync(_order.OrderId)))
            return;

        // The total covers the lines still owing and decides whether a supervisor PIN is needed.
        var total = OrderTotals.Of(_order.Owing).TotalMinor;
        RoomTotalText = MoneyText.Format(total);
        RoomNeedsApproval = total > ChargeToRoom.ApprovalLimitMinor;
        RoomMessage = "";
        SelectedGuest = null;
        Pin.Clear();
        // Reset without a lookup, then load once, so clearing the search does not start a
        // lookup of its own.
        _roomSearchSilently = true;
        RoomSearchText = "";
        _roomSearchSilently = false;
        // Approvers are only loaded when the total is over the limit.
        if (RoomNeedsApproval) await LoadApproversAsync();
        await LoadRoomGuestsAsync();
        Stage = FloorStage.Room;
    }

    /// <summary>Latest search wins: each change re-queries, and an answer that comes back after the
    /// waiter has typed on again is thrown away rather than painted over the newer list.</summary>
    private async Task LoadRoomGuestsAsync()
    {
        if (_roomSearchSilently) return;
        // Each search takes a new stamp. If "a" runs as stamp 4 and "ab" as stamp 5, the answer
        // for 4 comes back to find _roomStamp at 5 and is dropped.
        var stamp = ++_roomStamp;
        var guests = await _roomCharge.GuestsAsync(RoomSearchText);
        if (stamp != _roomStamp) return;

        RoomGuests.Clear();
        foreach (var g in guests)
            RoomGuests.Add(RoomGuestRow.From(g));
        // RoomEmpty lets the view say no guest matched.
        RoomEmpty = RoomGuests.Count == 0;
    }

    [RelayCommand]
    private async Task ChargeRoomAsync()
    {
        // _busy blocks a second tap from charging the same order twice while a charge is running.
        if (_order is null || SelectedGuest is null || _busy) return;

        Guid? by = null;
        if (RoomNeedsApproval)
        {
            var (approverId, why) = await ApproveWithPinAsync(
                "Only a supervisor or manager can approve a bill this large being charged to a room.");
            if (approverId is null)
            {
                RoomMessage = why ?? "";
                return;
            }
            by = approverId;
        }

        // Takes the signed-in person as given; this dialog runs only while someone is signed in.
        var actor = new Actor(_session.Person!.UserId, _session.Person.DisplayName);
        _busy = true;
        try
        {
            // A non-null string is the reason the charge failed; null means it went through.
            var failure = await _roomCharge.ChargeAsync(_order.OrderId, SelectedGuest.FolioId, null, by, actor);
            if (failure is not null)
            {
                RoomMessage = failure;
                return;
            }

            // The guest's room and name are captured before the order is closed and the board
            // shown.
            var chargedTo = SelectedGuest.RoomText + " (" + SelectedGuest.GuestName + ")";
            Stage = FloorStage.Board;
            CloseOrder();
            Notice = $"Charged {RoomTotalText} to {chargedTo}. The guest pays it when they check out.";
        }
        catch (Exception ex) when (ex is Jaldevio.Hospitality.Core.ConcurrencyConflictException
                                       or Jaldevio.Hospitality.Hub.HubUnavailableException)
        {
            // Only a concurrency conflict or an unreachable hub is shown here. Any other exception
            // leaves the method after finally clears _busy.
            RoomMessage = ex.Message;
        }
        finally { _busy = false; }

        // The board is refreshed after a charge or a caught error, but not after a failure
        // returned by ChargeAsync.
        await RefreshAsync(true);
    }

    private async Task LoadApproversAsync()
    {
        // Only people whose role can approve overrides and who have a PIN are listed.
        Approvers.Clear();
        foreach (var c in await _people.ListAsync())
            if (TillRoles.CanApproveOverrides(TillRoles.Parse(c.Role)) && c.HasPin)
                Approvers.Add(c);

        // Default to the person already signed in so a supervisor signs in once, not twice.
        SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == _session.Person?.UserId)
                        ?? Approvers.FirstOrDefault();
    }

    /// <summary>Someone else's PIN, asked only for this one action. A null id always comes with
    /// the reason it was not given.</summary>
    private async Task<(Guid? ApproverId, string? Why)> ApproveWithPinAsync(string notAllowed)
    {
        // The approver is checked before the PIN, so the message names the first thing missing.
        if (SelectedApprover is null) return (null, "Choose who is approving.");
        if (Pin.Digits.Length == 0) return (null, $"{SelectedApprover.DisplayName} must type their PIN.");

        var result = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
        // The PIN is cleared whatever the answer, so a wrong PIN has to be typed again.
        Pin.Clear();

        if (result.Status == SignInStatus.Ok) return (SelectedApprover.UserId, null);
        // A lock of 4 min 10 s shows "Locked for 5 minute(s)"; with no LockedFor it shows 1.
        return (null, result.Status switch
        {
            SignInStatus.WrongPin => $"Wrong PIN. {result.TriesLeft} tries left.",
            SignInStatus.Locked => $"Locked for {Math.Ceiling(result.LockedFor?.TotalMinutes ?? 1)} minute(s) " +
                                   "after too many wrong PINs.",
            SignInStatus.NotAllowed => notAllowed,
            _ => "That approval was not accepted.",
        });
    }

    // ---- paying a part of the bill ---------------------------------------------------
    // Pick which items belong to this guest and see what they owe with their share of the
    // service charge.

    public bool IsSplit => Stage == FloorStage.Split;

    public bool IsMove => Stage == FloorStage.Move;

    [RelayCommand]
    private async Task OpenSplitAsync()
    {
        if (_order is null) return;
        // The service charge policy is reloaded even when pending items stop the split, so _policy
        // is current either way.
        _policy = await _dining.GetServiceChargeAsync();
        if (_order.HasPending)
        {
            Notice = "Send the new items to the kitchen or bar before taking payment.";
            return;
        }

        SplitItems.Clear();
        // Comped lines are left out, since there is nothing to pay for them.
        foreach (var line in _order.Owing.Where(l => !l.IsComp))
            SplitItems.Add(new SplitItemRow(line, UpdateSplitTotals));

        // With fewer than two payable items a split has no choice to make.
        if (SplitItems.Count < 2)
        {
            Notice = "There is only one item to pay. Use Pay.";
            SplitItems.Clear();
            return;
        }

        // Seat shortcuts only appear once seats are actually in use; shared items come last.
        SplitSeats.Clear();
        // Seat 0 sorts last, so seats 2, 0 and 1 list as Seat 1, Seat 2, Shared.
        var seats = _order.Owing.Where(l => !l.IsComp)
            .GroupBy(l => l.Seat)
            .OrderBy(g => g.Key == 0 ? int.MaxValue : g.Key)
            .ToList();
        // When every item sits on seat 0, no shortcuts are shown.
        if (seats.Count > 1 || seats.Any(g => g.Key > 0))
        {
            foreach (var seat in seats)
                SplitSeats.Add(new SeatPickRow(seat.Key,
                    $"{(seat.Key == 0 ? "Shared" : "Seat " + seat.Key)}  ·  {seat.Count()} item(s)  ·  " +
                    MoneyText.Format(OrderTotals.Of(seat).TotalMinor)));
        }
        HasSplitSeats = SplitSeats.Count > 0;
        UpdateSplitTotals();
        Stage = FloorStage.Split;
    }

    private IEnumerable<OrderLine> ChosenSplitLines()
    {
        // Ticked rows are matched back to the order's owing lines by LineId.
        var ids = SplitItems.Where(i => i.IsChosen).Select(i => i.LineId).ToHashSet();
        return _order?.Owing.Where(l => ids.Contains(l.LineId)) ?? [];
    }

    private void UpdateSplitTotals()
    {
        var chosen = ChosenSplitLines().ToList();
        // With no order, ChosenSplitLines is already empty, so nothing is lost by checking
        // afterwards.
        if (_order is null) return;

        var bill = Billing.Quote(chosen, _policy, 0);
        // Service is left out here: owing goods of 10,000 with 3,500 chosen leave 6,500 open.
        var leftOnOrder = OrderTotals.Of(_order.Owing).TotalMinor - bill.Goods.TotalMinor;

        CanPaySplit = chosen.Count > 0;
        SplitChosenText = chosen.Count == 0
            ? "Tick the items this guest is paying for."
            : $"{chosen.Count} item(s)  ·  {MoneyText.Format(bill.Goods.TotalMinor)}" +
              (bill.ServiceChargeMinor > 0 ? "  +  service " + MoneyText.Format(bill.ServiceChargeMinor) : "");
        SplitHelp = chosen.Count == 0
            ? ""
            : leftOnOrder > 0 ? MoneyText.Format(leftOnOrder) + " will stay open on the order."
            : "This pays everything that is left.";
    }

    [RelayCommand]
    private void TickSeat(SeatPickRow? pick)
    {
        if (pick is null) return;
        var rows = SplitItems.Where(i => i.Seat == pick.Seat).ToList();
        // If every item on the seat is ticked, the tap unticks them all; otherwise it ticks them
        // all.
        var allTicked = rows.Count > 0 && rows.All(i => i.IsChosen);
        foreach (var row in rows) row.IsChosen = !allTicked;
    }

    [RelayCommand]
    private void SplitSelectAll()
    {
        foreach (var row in SplitItems) row.IsChosen = true;
    }

    [RelayCommand]
    private void SplitSelectNone()
    {
        foreach (var row in SplitItems) row.IsChosen = false;
    }

    // ---- equal split -------------------------------------------------------------------

    public bool HasSplitWays => SplitWays >= 2;

    public bool HasPayScope => PayScopeText.Length > 0;

    [RelayCommand]
    private void SetSplitWays(int ways)
    {
        // Tapping the same number again turns the equal split off.
        SplitWays = SplitWays == ways ? 0 : ways;
        ResetAmount();
    }

    private void ResetAmount()
    {
        if (_order is null) return;
        // The remaining amount takes payments already made into account.
        var payable = Bill().PayableMinor;
        var remaining = Tender.Status(payable, _payments).RemainingMinor;
        if (SplitWays < 2)
        {
            SplitHint = "";
            AmountText = MoneyText.Grouped(remaining);
            return;
        }

        // The guest whose turn it is equals the number of payments made, capped at the last share.
        // After one payment in a three-way split, the hint names guest 2 of 3.
        var shares = Billing.Equally(payable, SplitWays);
        var guest = Math.Min(_payments.Count, SplitWays - 1);
        // The amount asked for is capped at what is left, so the last share never asks for more
        // than is owed.
        var next = Math.Min(shares[guest], remaining);
        SplitHint = _payments.Count >= SplitWays || remaining <= 0
            ? "Everyone has paid their share."
            : $"Guest {guest + 1} of {SplitWays} pays {MoneyText.Format(shares[guest])}" +
              (shares.Distinct().Count() > 1 ? " (the odd shillings go to the first guests)" : "") + ".";
        AmountText = MoneyText.Grouped(next);
    }
}
