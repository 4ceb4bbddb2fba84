/*
 * Drives the guest-bill page. It loads the in-house folios from FolioDesk and shows the chosen one
 * on a board. Stage picks which overlay page replaces the board: adding extras, undoing a charge,
 * taking payment, writing off, or the done receipt. Most actions call FolioDesk and then
 * RefreshAsync, which reloads the cards and the chosen folio's detail, posts the arrival charge
 * once per folio and hands the result to Show. Check-out needs an open shift, found in
 * StartCheckOutAsync, and a payment list in _payments checked by Tender; finishing or writing off
 * sends that list with the shift and prints through ReceiptPrinting. RunAsync, check-out and
 * write-off share the _busy flag, so none of them starts while another is saving.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Hub;
using System.Collections.ObjectModel;
using System.Globalization;


namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// A guest's bill, whether it is a day stay or a stay of several nights. Shows what will be
/// charged and what has not been charged yet, lists what is in house, and lets the account be
/// closed. It is not a sales till: it records events, it does not take a new order.
/// </summary>
public sealed partial class FolioViewModel : ObservableObject
{
    /// <summary>
    /// Dates on the page are formatted with the invariant culture, so day and month names stay
    /// English whatever the device culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The same limit the folio applies to reversals; a line whose absolute net amount is strictly
    /// above it needs a supervisor or manager on the reverse page.
    /// </summary>
    private const long ManagerApprovalThresholdMinor = Folio.ReversalApprovalLimitMinor;

    private readonly FolioDesk _desk;
    private readonly ICashierStore _people;
    private readonly SignInService _signIn;
    private readonly TillSession _session;
    private readonly IShiftStore _shifts;
    private readonly IDeviceStore _device;
    private readonly ReceiptPrinting _receipts;
    private readonly DeskHandoff _handoff;
    private readonly Navigator _nav;
    /// <summary>
    /// Payments entered on the pay page, in entry order; PaymentRow indexes point into this list,
    /// and a copy of it goes to check-out or write-off.
    /// </summary>
    private readonly List<PaymentEntry> _payments = new();

    /// <summary>
    /// Last loaded detail of the chosen folio, or null when no guest is in house; Show and every
    /// action read it.
    /// </summary>
    private FolioDetail? _detail;
    /// <summary>
    /// Id of the folio picked on the board; RefreshAsync keeps it only while that folio is still
    /// among the in-house cards.
    /// </summary>
    private Guid? _chosen;
    /// <summary>
    /// Set while RunAsync, check-out or write-off is saving, so a second tap is refused or ignored
    /// rather than saving twice.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Open shift found when check-out starts; finishing and writing off do nothing while it is
    /// null.
    /// </summary>
    private ShiftRecordHolder? _shift;

    [ObservableProperty] private bool _hasCards;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoFolio))] private bool _hasFolio;
    [ObservableProperty] private bool _hasDeposit;
    [ObservableProperty] private bool _hasMissing;
    [ObservableProperty] private bool _hasCheckOutHint;
    [ObservableProperty] private bool _canCheckOut;

    /// <summary>Which part of the page is showing: the board, or one of the folio's pages.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsBoard), nameof(IsExtra), nameof(IsReverse), nameof(IsPay),
        nameof(IsDone), nameof(IsWriteOff), nameof(IsOverlay))]
    private FolioStage _stage = FolioStage.Board;

    [ObservableProperty] private string _notice = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private bool _hasNoCards = true;
    [ObservableProperty] private string _guestName = "";
    [ObservableProperty] private string _roomText = "";
    [ObservableProperty] private string _stayText = "";
    [ObservableProperty] private string _totalText = "";
    [ObservableProperty] private string _depositText = "";
    [ObservableProperty] private string _dueText = "";
    [ObservableProperty] private string _missingText = "";

    /// <summary>The folios whose arrival charge has been tried in this visit, so the arrival
    /// charge is not put on a folio twice when it is opened again.</summary>
    private readonly HashSet<Guid> _autoCharged = new();
    [ObservableProperty] private string _missingButton = "Add the night charge";

    // Extras.
    [ObservableProperty] private string _checkOutHint = "";
    /// <summary>
    /// Extras matching ExtraSearch, rebuilt on each search; only items with a positive price
    /// appear.
    /// </summary>
    public ObservableCollection<ExtraRow> ExtraResults { get; } = new();
    [ObservableProperty] private string _extraSearch = "";
    [ObservableProperty] private ExtraRow? _extraPick;
    /// <summary>
    /// Quantity for the extra, kept between 1 and 99 by ExtraPlus and ExtraMinus.
    /// </summary>
    [ObservableProperty] private int _extraQty = 1;
    [ObservableProperty] private string _extraNote = "";
    [ObservableProperty] private string _extraError = "";

    // Reversing a charge.
    [ObservableProperty] private CashierRecord? _selectedApprover;
    public ObservableCollection<CashierRecord> Approvers { get; } = new();
    /// <summary>
    /// PIN pad shared by the reverse and write-off pages; it is cleared when a form opens or closes
    /// and right after each PIN check.
    /// </summary>
    public PinEntry Pin { get; } = new();
    [ObservableProperty] private string _reverseTitle = "";
    [ObservableProperty] private string _reverseHint = "";
    [ObservableProperty] private string _reverseReason = "";
    [ObservableProperty] private string _reverseError = "";
    [ObservableProperty] private bool _reverseNeedsApproval;
    /// <summary>
    /// Line chosen in AskReverseAsync and sent to FolioDesk by ConfirmReverseAsync.
    /// </summary>
    private Guid _reverseLine;

    // Check-out.
    public ObservableCollection<PaymentRow> PaymentRows { get; } = new();
    [ObservableProperty] private bool _hasChange;
    /// <summary>
    /// When this changes, CanFinish and the finish command's enabled state are refreshed together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanFinish))]
    [NotifyCanExecuteChangedFor(nameof(FinishCheckOutCommand))]
    private bool _isComplete;
    /// <summary>
    /// The key is compared with "cash", "mobile" and "card"; the Is flags, NeedsReference and the
    /// reference label all follow it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(
        nameof(IsCash), nameof(IsMobile), nameof(IsCard), nameof(NeedsReference), nameof(ReferenceLabel))]
    private string _methodKey = "cash";
    [ObservableProperty] private string _selectedProvider = MobileProviders.All[0];
    [ObservableProperty] private string _amountText = "";
    [ObservableProperty] private string _reference = "";
    [ObservableProperty] private string _payMessage = "";
    [ObservableProperty] private string _payDueText = "";
    [ObservableProperty] private string _paidText = "";
    [ObservableProperty] private string _remainingText = "";
    [ObservableProperty] private string _changeText = "";

    // Done.
    [ObservableProperty] private string _doneTitle = "";
    [ObservableProperty] private string _doneDetail = "";
    [ObservableProperty] private string _printStatus = "";
    /// <summary>
    /// Sale of the finished check-out or write-off, kept with _doneTill so PrintAgainAsync can
    /// reprint the same receipt.
    /// </summary>
    private SaleRecord? _doneSale;

    // Write off.
    [ObservableProperty] private string _selectedWriteOffReason = null!;
    [ObservableProperty] private string _writeOffNote = "";
    [ObservableProperty] private string _writeOffMessage = "";
    [ObservableProperty] private string _writeOffAmountText = "";
    [ObservableProperty] private string _writeOffPaidText = "";
    [ObservableProperty] private string _doneReceipt = "";
    private string _doneTill = "";

    public FolioViewModel(FolioDesk desk, ICashierStore people, SignInService signIn, TillSession session,
        IShiftStore shifts, IDeviceStore device, ReceiptPrinting receipts, DeskHandoff handoff,
        Navigator nav, ShiftViewModel shift)
    {
        _desk = desk;
        _people = people;
        _signIn = signIn;
        _session = session;
        _shifts = shifts;
        _device = device;
        _receipts = receipts;
        _handoff = handoff;
        _nav = nav;
        Shift = shift;
        // Loading starts without being awaited; StartAsync catches its own failures and turns them
        // into a notice.
        StartAsync();
    }

    public ShiftViewModel Shift { get; }

    /// <summary>
    /// The signed-in person stamped on each change; Person is read with the null-forgiving
    /// operator, so someone must be signed in.
    /// </summary>
    private Actor Me => new(_session.Person!.UserId, _session.Person.DisplayName);

    public bool HasNoFolio => !HasFolio;

    public bool IsBoard => Stage == FolioStage.Board;
    public bool IsExtra => Stage == FolioStage.Extra;
    public bool IsReverse => Stage == FolioStage.Reverse;
    public bool IsPay => Stage == FolioStage.Pay;
    public bool IsDone => Stage == FolioStage.Done;

    public bool IsWriteOff => Stage == FolioStage.WriteOff;

    /// <summary>Any page that replaces the board: extras, undoing, or settling.</summary>
    public bool IsOverlay => Stage != FolioStage.Board;

    private async Task StartAsync()
    {
        _chosen = null;
        try
        {
            await Shift.LoadAsync();
            // Arriving from the front desk with a guest already chosen: open that folio.
            if (_handoff.Take() is { } booking
                && await _desk.DetailForBookingAsync(booking) is { } detail)
                _chosen = detail.Folio.FolioId;
            // When nothing was handed off, or the booking has no folio, RefreshAsync falls back to
            // the first in-house folio.
            await RefreshAsync();
        }
        catch (HubUnavailableException)
        {
            Notice = "Cannot reach the main till. What is shown may be out of date.";
        }
        catch (Exception ex)
        {
            Notice = "The bill could not be opened: " + ex.Message + " Go back to the front desk and try again.";
        }
    }

    [RelayCommand]
    private void Back()
    {
        // The shift panel is detached before leaving for the front desk.
        Shift.Detach();
        _nav.Show<FrontDeskViewModel>();
    }

    /// <summary>
    /// Returns false only when the hub cannot be reached; the page then keeps its previous content
    /// and shows a notice instead of calling Show.
    /// </summary>
    private async Task<bool> RefreshAsync()
    {
        try
        {
            var cards = await _desk.InHouseAsync();
            // Keeps the current choice while it is still in house; otherwise it picks the first
            // card, or null when the house is empty.
            if (_chosen is null || cards.All(c => c.FolioId != _chosen))
                _chosen = cards.FirstOrDefault()?.FolioId;

            var rows = cards.Select(c => FolioCardRow.From(c, _chosen)).ToList();
            // The card list is rebuilt only when a row differs, so an unchanged board is not
            // cleared and refilled on each refresh.
            if (!Cards.SequenceEqual(rows))
            {
                Cards.Clear();
                foreach (var r in rows) Cards.Add(r);
            }
            HasCards = rows.Count > 0;
            HasNoCards = !HasCards;
            // For example, one card gives "1 guest in house" and three give "3 guests in house";
            // an empty house gives no summary.
            Summary = rows.Count == 0 ? "" : $"{rows.Count} {(rows.Count == 1 ? "guest" : "guests")} in house";

            _detail = _chosen is { } id ? await _desk.DetailAsync(id) : null;
            // A successful load clears any earlier notice, such as a hub warning.
            Notice = "";

            // The night the guest arrived on should already be on the bill. Post its charge once
            // per folio in this visit, and only for the arrival night.
            var d = _detail;
            // Add runs before the arrival-night test and marks the folio even when that night is
            // already charged or the posting fails, so reopening it in this visit never tries
            // again.
            if (d is not null && _autoCharged.Add(d.Folio.FolioId)
                && d.MissingNights.Contains(d.Booking.Arrival))
            {
                var problem = await _desk.PostArrivalChargeAsync(d.Booking.BookingId, Me);
                // The detail is reloaded after the attempt so the board shows the new line, or the
                // still-missing night if it failed.
                _detail = await _desk.DetailAsync(d.Folio.FolioId);
                if (problem is not null)
                    Notice = "The stay charge could not be added: " + problem;
            }
        }
        catch (HubUnavailableException)
        {
            Notice = "Cannot reach the main till. What is shown may be out of date.";
            return false;
        }
        Show();
        return true;
    }

    /// <summary>
    /// Copies _detail into the display properties; with no folio it only clears the lines and
    /// leaves HasNoFolio true.
    /// </summary>
    private void Show()
    {
        HasFolio = _detail is not null;
        if (_detail is not { } d)
        {
            Lines.Clear();
            return;
        }

        var f = d.Folio;
        var b = d.Booking;
        GuestName = f.GuestName;
        RoomText = $"Room {f.RoomNumber}  ·  Folio #{f.Number}";
        // A stay of several nights is shown by its dates and its number of nights. A day stay is
        // shown by its hours, because its dates are the same day and say nothing on their own.
        var stay = d.Type is { IsShortStay: true } type
            ? b.Arrival.ToString("ddd d MMM", Inv) + "  ·  " + type.StayText
            : $"{b.Arrival.ToString("ddd d MMM", Inv)} to {b.Departure.ToString("ddd d MMM", Inv)}"
                + $"  ·  {b.Nights} {(b.Nights == 1 ? "night" : "nights")}";
        // For example, 2 adults and 1 child appends "  ·  2 adults, 1 child"; with no children
        // nothing follows the adults.
        StayText = stay + $"  ·  {b.Adults} {(b.Adults == 1 ? "adult" : "adults")}"
                    + (b.Children > 0 ? $", {b.Children} {(b.Children == 1 ? "child" : "children")}" : "");
        TotalText = MoneyText.Format(d.Quote.TotalMinor);
        HasDeposit = d.Quote.DepositAppliedMinor > 0;
        DepositText = "−" + MoneyText.Format(d.Quote.DepositAppliedMinor);
        DueText = MoneyText.Format(d.Quote.DueMinor);
        HasMissing = d.MissingNights.Count > 0;
        MissingButton = d.Type is { IsShortStay: true } ? "Add the stay charge" : "Add the night charge";
        // Short stays get one fixed sentence; longer stays name the single missing night, or give
        // the count and the first missing night when there are several.
        MissingText = d.MissingNights.Count == 0
            ? ""
            : d.Type is not { IsShortStay: true }
                ? d.MissingNights.Count == 1
                    ? "The night of " + d.MissingNights[0].ToString("d MMM", Inv) + " is not charged yet."
                    : $"{d.MissingNights.Count} nights are not charged yet (from " + d.MissingNights[0].ToString("d MMM", Inv) + ")."
                : "The short stay is not charged yet.";
        CheckOutHint = d.CheckOutProblem ?? "";
        // The hint is hidden while nights are missing and MissingText is showing instead;
        // CanCheckOut depends only on CheckOutProblem being null.
        HasCheckOutHint = CheckOutHint.Length > 0 && !HasMissing;
        CanCheckOut = d.CheckOutProblem is null;
        var lines = FolioLineRow.All(f, d.Type is { IsShortStay: true });
        // As with the cards, lines are replaced only when they differ from what is shown.
        if (!Lines.SequenceEqual(lines))
        {
            Lines.Clear();
            foreach (var l in lines) Lines.Add(l);
        }
    }

    [RelayCommand]
    private async Task SelectFolioAsync(FolioCardRow row)
    {
        if (row is null) return;
        _chosen = row.FolioId;
        await RefreshAsync();
    }

    // ----- Posting an extra -----

    /// <summary>Runs one piece of work and reports a problem instead of letting it escape the page.</summary>
    private async Task<string?> RunAsync(Func<Task<string?>> action)
    {
        // Only one piece of work runs at a time; a second call returns a wait message without
        // running. Only hub outages become a message, other exceptions still reach the caller, and
        // the flag is reset in every case.
        if (_busy) return "Please wait a moment.";
        _busy = true;
        try { return await action(); }
        catch (HubUnavailableException) { return "Cannot reach the main till, so nothing was saved. Try again."; }
        finally { _busy = false; }
    }

    [RelayCommand]
    private void CloseForm()
    {
        Stage = FolioStage.Board;
        // The PIN is cleared so no digits carry over to the next form.
        Pin.Clear();
    }

    [RelayCommand]
    private async Task PostMissingAsync()
    {
        if (_detail is not { } d) return;
        // Nights are posted one at a time from a copy of the list, and the first problem stops the
        // loop.
        var nights = d.MissingNights.ToList();
        string? problem = null;
        foreach (var night in nights)
        {
            problem = await RunAsync(() => _desk.PostNightAsync(d.Folio.FolioId, night, Me));
            if (problem is not null) break;
        }
        // The board is refreshed even after a failure; the problem is set afterwards because
        // RefreshAsync clears Notice on success.
        await RefreshAsync();
        if (problem is not null) Notice = problem;
    }

    /// <summary>
    /// Each change of the search text starts a new search without waiting for it.
    /// </summary>
    partial void OnExtraSearchChanged(string value) => _ = SearchExtrasAsync();

    private async Task SearchExtrasAsync()
    {
        try
        {
            // Only things that can be billed: a zero price is a menu value, not a charge.
            var rows = (await _desk.SearchExtrasAsync(ExtraSearch.Trim()))
                .Where(e => MinorUnits.ToMinor(e.Price) > 0)
                .Select(ExtraRow.From)
                .ToList();
            ExtraResults.Clear();
            foreach (var r in rows) ExtraResults.Add(r);
            // A pick that no longer appears in the results is dropped, so ConfirmExtraAsync cannot
            // post an item the search no longer shows.
            if (ExtraPick is not null && !rows.Contains(ExtraPick))
                ExtraPick = null;
        }
        catch (HubUnavailableException)
        {
            ExtraError = "Cannot reach the main till.";
        }
    }

    [RelayCommand]
    private async Task OpenExtraAsync()
    {
        if (_detail is null) return;
        // When ExtraSearch was not already empty, clearing it also starts a search through
        // OnExtraSearchChanged, besides the awaited one below.
        ExtraSearch = "";
        ExtraPick = null;
        ExtraQty = 1;
        ExtraNote = "";
        ExtraError = "";
        await SearchExtrasAsync();
        Stage = FolioStage.Extra;
    }

    [RelayCommand] private void ExtraPlus() { if (ExtraQty < 99) ExtraQty++; }
    [RelayCommand] private void ExtraMinus() { if (ExtraQty > 1) ExtraQty--; }

    [RelayCommand]
    private void PickExtra(ExtraRow row) => ExtraPick = row;

    [RelayCommand]
    private async Task ConfirmExtraAsync()
    {
        if (_detail is not { } d) return;
        if (ExtraPick is null) { ExtraError = "Choose what to add."; return; }

        // On failure the form stays open with the error; on success it closes and the board
        // reloads.
        var problem = await RunAsync(() =>
            _desk.AddExtraAsync(d.Folio.FolioId, ExtraPick.Item, ExtraQty, ExtraNote, Me));
        if (problem is not null) { ExtraError = problem; return; }

        Stage = FolioStage.Board;
        await RefreshAsync();
    }

    // ----- Reversing a charge -----

    [RelayCommand]
    private async Task AskReverseAsync(FolioLineRow row)
    {
        // Rows that cannot be reversed are ignored.
        if (row is null || !row.CanReverse) return;
        _reverseLine = row.LineId;
        ReverseReason = "";
        ReverseError = "";
        Pin.Clear();
        // The size of the line counts either way, so a net of -600 is compared as 600; a line
        // exactly at the limit needs no approval.
        ReverseNeedsApproval = Math.Abs(row.NetMinor) > ManagerApprovalThresholdMinor;
        ReverseTitle = "Undo " + row.Title;
        ReverseHint = row.AmountText + " comes off the bill. The charge stays on the bill with its undo entry, so the history is complete."
                      + (ReverseNeedsApproval ? " A charge this large needs a supervisor or manager." : "");

        Approvers.Clear();
        if (ReverseNeedsApproval)
        {
            // Approvers are staff whose role may approve overrides and who have a PIN; the
            // signed-in person is preselected when among them, otherwise the first in the list.
            foreach (var c in await _people.ListAsync())
                if (TillRoles.CanApproveOverrides(TillRoles.Parse(c.Role)) && c.HasPin)
                    Approvers.Add(c);
            SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == _session.Person?.UserId) ?? Approvers.FirstOrDefault();
        }
        Stage = FolioStage.Reverse;
    }

    [RelayCommand]
    private async Task ConfirmReverseAsync()
    {
        if (_detail is not { } d) return;
        if (string.IsNullOrWhiteSpace(ReverseReason))
        { ReverseError = "Say why the charge is being undone."; return; }

        Guid? approver = null;
        // Without the need for approval, approver stays null and the reverse is sent under Me
        // alone.
        if (ReverseNeedsApproval)
        {
            if (SelectedApprover is null) { ReverseError = "Choose who is approving."; return; }
            if (Pin.Digits.Length == 0) { ReverseError = SelectedApprover.DisplayName + " must type their PIN."; return; }
            // The PIN is cleared right after it is checked, whatever the result, so a retry starts
            // with an empty pad.
            var approval = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
            Pin.Clear();
            if (approval.Status != SignInStatus.Ok)
            {
                // The lock time is rounded up to whole minutes, so 2.5 minutes reads as 3, and a
                // missing duration reads as 1.
                ReverseError = approval.Status switch
                {
                    SignInStatus.WrongPin => $"Wrong PIN. {approval.TriesLeft} tries left.",
                    SignInStatus.Locked => $"Locked for {Math.Ceiling(approval.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
                    SignInStatus.NotAllowed => "Only a supervisor or manager can approve this.",
                    _ => "That approval was not accepted.",
                };
                return;
            }
            approver = SelectedApprover.UserId;
        }

        var problem = await RunAsync(() =>
            _desk.ReverseAsync(d.Folio.FolioId, _reverseLine, ReverseReason, approver, Me));
        if (problem is not null) { ReverseError = problem; return; }

        Stage = FolioStage.Board;
        await RefreshAsync();
    }

    // ----- Paying the bill -----

    public IReadOnlyList<string> Providers => MobileProviders.All;
    public bool IsCash => MethodKey == "cash";
    public bool IsMobile => MethodKey == "mobile";
    public bool IsCard => MethodKey == "card";
    /// <summary>
    /// Only cash needs no reference; mobile money and card both ask for one.
    /// </summary>
    public bool NeedsReference => MethodKey != "cash";

    public string ReferenceLabel => MethodKey == "card"
        ? "Approval code from the card slip"
        : "Transaction ID from the message";

    public bool CanFinish => IsComplete;

    /// <summary>
    /// Zero when no folio is loaded.
    /// </summary>
    private long DueMinor => _detail?.Quote.DueMinor ?? 0;

    [RelayCommand]
    private async Task StartCheckOutAsync()
    {
        // Refused when no folio is loaded or the folio has a check-out problem.
        if (_detail is not { } d || !CanCheckOut) return;
        try
        {
            var open = await _shifts.GetOpenAsync();
            // Only the shift id is kept; finishing and writing off send it with the payments.
            _shift = open is null ? null : new ShiftRecordHolder(open.ShiftId);
        }
        catch (HubUnavailableException)
        {
            Notice = "Cannot reach the main till.";
            return;
        }

        // Without an open shift the pay page does not open; the shift panel is reloaded and asked
        // to prompt for opening one.
        if (_shift is null)
        {
            Notice = "Open a shift first: money taken is counted in the shift.";
            await Shift.LoadAsync();
            Shift.PromptOpen("No shift is open, so the guest's payment cannot be taken. Open a shift first: all money taken is counted in it.");
            return;
        }

        // Each check-out starts from an empty payment list in cash, with the amount box filled
        // with the full amount due.
        _payments.Clear();
        PaymentRows.Clear();
        Reference = "";
        PayMessage = "";
        MethodKey = "cash";
        SelectedProvider = MobileProviders.All[0];
        PayDueText = MoneyText.Format(d.Quote.DueMinor);
        Recompute();
        AmountText = MoneyText.Grouped(DueMinor);
        Stage = FolioStage.Pay;
    }

    private void Recompute()
    {
        // Tender.Status turns the due amount and the payments into paid, remaining, change and
        // completeness.
        var status = Tender.Status(DueMinor, _payments);
        PaidText = MoneyText.Format(status.PaidMinor);
        RemainingText = MoneyText.Format(status.RemainingMinor);
        HasChange = status.ChangeMinor > 0;
        ChangeText = MoneyText.Format(status.ChangeMinor);
        IsComplete = status.IsComplete;
        // CanWriteOff follows IsComplete but has no generated notice, so it is raised by hand
        // here.
        OnPropertyChanged(nameof(CanWriteOff));
    }

    [RelayCommand]
    private void ChooseMethod(string? key)
    {
        MethodKey = key ?? "cash";
        Reference = "";
        PayMessage = "";
    }

    [RelayCommand]
    private void AddPayment()
    {
        // Amounts use the invariant culture with NumberStyles.Number, so a grouped value such as
        // "1,500.50" parses to 1500.50; empty text, letters, zero and negatives are refused.
        if (!decimal.TryParse(AmountText.Trim(), System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            PayMessage = "Type the amount.";
            return;
        }

        // Mobile money keeps the chosen provider and the trimmed reference, card keeps only the
        // reference, and any other key is recorded as cash with neither.
        var entry = MethodKey switch
        {
            "mobile" => new PaymentEntry(PaymentMethod.MobileMoney,
                MinorUnits.ToMinor(amount), SelectedProvider, Reference.Trim()),
            "card" => new PaymentEntry(PaymentMethod.Card,
                MinorUnits.ToMinor(amount), null, Reference.Trim()),
            _ => new PaymentEntry(PaymentMethod.Cash, MinorUnits.ToMinor(amount), null, null),
        };

        // Tender checks the new entry against the due amount and the payments already taken; a
        // refused entry leaves the list unchanged.
        var problem = Tender.Check(DueMinor, _payments, entry);
        if (problem is not null) { PayMessage = problem; return; }

        _payments.Add(entry);
        RebuildPayments();
        PayMessage = "";
        Reference = "";
        Recompute();
        // The amount box is refilled with what is still owed, so the next entry defaults to the
        // rest of the bill.
        AmountText = MoneyText.Grouped(Tender.Status(DueMinor, _payments).RemainingMinor);
    }

    private void RebuildPayments()
    {
        PaymentRows.Clear();
        // Each row carries its position in _payments; rows are rebuilt after every change so those
        // positions stay in step with the list.
        for (var i = 0; i < _payments.Count; i++)
        {
            var p = _payments[i];
            var label = p.Method switch
            {
                PaymentMethod.MobileMoney => "Mobile money " + p.Provider,
                PaymentMethod.Card => "Card",
                _ => "Cash",
            };
            PaymentRows.Add(new PaymentRow(i, label, MoneyText.Format(p.AmountMinor)));
        }
    }

    [RelayCommand]
    private void RemovePayment(PaymentRow row)
    {
        // A row whose index is outside the list is ignored.
        if (row is null || row.Index < 0 || row.Index >= _payments.Count) return;
        _payments.RemoveAt(row.Index);
        RebuildPayments();
        Recompute();
        AmountText = MoneyText.Grouped(Tender.Status(DueMinor, _payments).RemainingMinor);
    }

    /// <summary>
    /// Enabled only while IsComplete, that is while Tender finds the payments cover the bill.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFinish))]
    private async Task FinishCheckOutAsync()
    {
        if (_detail is not { } d || _shift is null || _busy) return;
        // Sharing _busy with RunAsync keeps a second tap, or another save, from starting while
        // check-out is saved.
        _busy = true;
        try
        {
            // A copy of the payments is sent with the shift id and the signed-in person.
            var outcome = await _desk.CheckOutAsync(d.Folio.FolioId, _payments.ToList(), _shift.ShiftId, Me);
            if (!outcome.Ok)
            {
                PayMessage = outcome.Problem ?? "The check-out was not saved.";
                return;
            }

            // Sale is read as set whenever the outcome is Ok.
            var sale = outcome.Sale!;
            DoneTitle = $"{d.Folio.GuestName} is checked out";
            DoneDetail = $"Paid {MoneyText.Format(sale.Totals.TotalMinor)}"
                         + $"   ·   Receipt {sale.ReceiptNo}"
                         + (sale.ChangeMinor > 0 ? $"   ·   Change {MoneyText.Format(sale.ChangeMinor)}" : "")
                         + $"   ·   Room {d.Folio.RoomNumber} is now waiting to be cleaned";
            var device = await _device.GetAsync();
            // The till name comes from the device record, or an empty string when there is none.
            var till = device?.TillName ?? "";
            await ShowAndPrintReceiptAsync(sale, till);
            Stage = FolioStage.Done;
            return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HubUnavailableException)
        {
            PayMessage = ex.Message;
        }
        finally { _busy = false; }
    }

    [RelayCommand]
    private async Task AfterDoneAsync()
    {
        Stage = FolioStage.Board;
        // Clearing the choice lets RefreshAsync pick the first in-house folio.
        _chosen = null;
        await RefreshAsync();
    }

    // ----- Writing off a bill -----

    public IReadOnlyList<string> WriteOffReasons => OrderReasons.WriteOff;

    /// <summary>A bill that is not fully paid can be written off.</summary>
    public bool CanWriteOff => !IsComplete;

    [RelayCommand]
    private async Task OpenWriteOffAsync()
    {
        // Not opened once the payments already cover the bill.
        if (_detail is null || IsComplete) return;
        // The amount to write off is what the payments leave unpaid, shown beside what was paid.
        var status = Tender.Status(DueMinor, _payments);
        WriteOffAmountText = MoneyText.Format(status.RemainingMinor);
        WriteOffPaidText = MoneyText.Format(status.PaidMinor);
        SelectedWriteOffReason = WriteOffReasons.FirstOrDefault()!;
        WriteOffNote = "";
        WriteOffMessage = "";
        Pin.Clear();

        Approvers.Clear();
        // Write-off approvers are staff whose role can manage staff PINs and who have a PIN; the
        // signed-in person is preselected when among them.
        foreach (var c in await _people.ListAsync())
            if (TillRoles.CanManageStaffPins(TillRoles.Parse(c.Role)) && c.HasPin)
                Approvers.Add(c);
        SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == _session.Person?.UserId) ?? Approvers.FirstOrDefault();
        if (Approvers.Count == 0)
            WriteOffMessage = "No manager has a PIN set yet. A manager must set one under Manage > Staff PINs first.";

        Stage = FolioStage.WriteOff;
    }

    [RelayCommand]
    private void BackToPay()
    {
        // Returning keeps the payments entered so far.
        Stage = FolioStage.Pay;
        Pin.Clear();
    }

    [RelayCommand]
    private async Task ConfirmWriteOffAsync()
    {
        // Needs a loaded folio, the shift found when check-out started, and no other save running.
        if (_detail is not { } d || _shift is null || _busy) return;
        // OrderReasons.Tidy combines the chosen reason and the note; a null result means no usable
        // reason was given.
        var reason = OrderReasons.Tidy(SelectedWriteOffReason, WriteOffNote);
        if (reason is null) { WriteOffMessage = "Choose why the bill is being written off."; return; }
        if (SelectedApprover is null) { WriteOffMessage = "Choose the manager who is approving."; return; }
        if (Pin.Digits.Length == 0) { WriteOffMessage = SelectedApprover.DisplayName + " must type their PIN."; return; }

        // The manager's PIN is checked before _busy is set, and cleared straight after, pass or
        // fail.
        var approval = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
        Pin.Clear();
        if (approval.Status != SignInStatus.Ok)
        {
            WriteOffMessage = approval.Status switch
            {
                SignInStatus.WrongPin => $"Wrong PIN. {approval.TriesLeft} tries left.",
                SignInStatus.Locked => $"Locked for {Math.Ceiling(approval.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
                SignInStatus.NotAllowed => "Only a manager can write off a guest's bill.",
                _ => "That approval was not accepted.",
            };
            return;
        }

        _busy = true;
        try
        {
            var outcome = await _desk.WriteOffAsync(d.Folio.FolioId, _payments.ToList(), _shift.ShiftId, reason, SelectedApprover.UserId, Me);
            if (!outcome.Ok)
            {
                WriteOffMessage = outcome.Problem ?? "The write-off was not saved.";
                return;
            }

            var sale = outcome.Sale!;
            // Paid is summed from the sale's own payments and the written-off part is the bill
            // total minus that; a total of 50,000 minor units with 20,000 paid shows 30,000
            // written off.
            var paid = sale.Payments.Sum(p => p.AmountMinor);
            DoneTitle = $"{d.Folio.GuestName} is checked out, bill written off";
            DoneDetail = $"Bill {MoneyText.Format(sale.Totals.TotalMinor)}"
                         + $"   ·   Paid {MoneyText.Format(paid)}"
                         + $"   ·   Written off {MoneyText.Format(sale.Totals.TotalMinor - paid)}"
                         + $"   ·   Receipt {sale.ReceiptNo}"
                         + $"   ·   Room {d.Folio.RoomNumber} is now waiting to be cleaned";
            var device = await _device.GetAsync();
            await ShowAndPrintReceiptAsync(sale, device?.TillName ?? "");
            Stage = FolioStage.Done;
            return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HubUnavailableException)
        {
            WriteOffMessage = ex.Message;
        }
        finally { _busy = false; }
    }

    // ----- Receipt -----

    private async Task ShowAndPrintReceiptAsync(SaleRecord sale, string till)
    {
        // The sale and till are stored before printing, so PrintAgainAsync can reprint even when
        // this print fails.
        _doneSale = sale;
        _doneTill = till;
        try
        {
            // A layout failure leaves the on-screen receipt blank but does not stop the print
            // attempt below.
            var layout = await _receipts.LayoutAsync(sale, till);
            DoneReceipt = string.Join("\n", layout.Select(l => l.Text));
        }
        catch (Exception) { DoneReceipt = ""; }

        var result = await _receipts.PrintSaleAsync(sale, till);
        // A failed print keeps the printer's message and adds that the receipt is saved for a
        // reprint.
        PrintStatus = result.Ok ? "Receipt printed." : result.Message + " The receipt is saved; it can be printed again.";
    }

    [RelayCommand]
    private async Task PrintAgainAsync()
    {
        // Does nothing until a check-out or write-off has finished on this page.
        if (_doneSale is null) return;
        PrintStatus = "Printing...";
        var result = await _receipts.PrintSaleAsync(_doneSale, _doneTill, true);
        PrintStatus = result.Ok ? "Receipt printed." : result.Message;
    }

    // ----- State for the board -----

    public ObservableCollection<FolioLineRow> Lines { get; } = new();
    public ObservableCollection<FolioCardRow> Cards { get; } = new();

    /// <summary>
    /// Holds the id of the shift that was open when check-out started.
    /// </summary>
    private sealed record ShiftRecordHolder(string ShiftId);
}
