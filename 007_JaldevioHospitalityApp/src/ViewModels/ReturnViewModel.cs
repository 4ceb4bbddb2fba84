/*
 * Runs a refund against an earlier sale in stages, where None means closed, Find picks the
 * receipt, Choose picks lines and the refund method, and Done shows the outcome. OpenAsync needs
 * an open shift from the ShiftViewModel passed to Bind, then lists recent sales. FindAsync, or
 * picking a recent row, loads a sale through LoadSaleAsync. That method rejects voided or fully
 * returned sales and fills the pick rows and the approver list. ConfirmAsync checks the inputs,
 * builds a draft with ReturnRules, checks the approver's PIN with SignInService, saves the return,
 * raises ReturnSaved and then prints the slip. _sale, _earlier and _current carry state from one
 * stage to the next.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;
using Jaldevio.Hospitality.Core.Staff;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// Giving stock or money back, after the customer has gone. The cashier finds the receipt, picks
/// which lines and how many of each come back, and says why. A supervisor or manager approves it by
/// typing their own PIN, and the refund slip is printed.
/// </summary>
public sealed partial class ReturnViewModel(
    ISaleStore sales,
    IReturnStore returns,
    ICashierStore people,
    IDeviceStore device,
    ReceiptPrinting printing,
    SignInService signIn,
    Services.TillSession session,
    TimeProvider clock) : ObservableObject
{
    private readonly ISaleStore _sales = sales;
    private readonly IReturnStore _returns = returns;
    private readonly ICashierStore _people = people;
    private readonly IDeviceStore _device = device;
    private readonly ReceiptPrinting _printing = printing;
    private readonly SignInService _signIn = signIn;
    private readonly Services.TillSession _session = session;
    private readonly TimeProvider _clock = clock;
    /// <summary>
    /// Set only by Bind, so Bind must run before OpenAsync. If it has not, the null-conditional
    /// checks make OpenAsync return without doing anything.
    /// </summary>
    private ShiftViewModel _shift = null!;

    private SaleRecord? _sale;
    /// <summary>
    /// Returns already saved against the loaded sale. They are passed with the sale to Returnable,
    /// MobileRefundable and Build.
    /// </summary>
    private IReadOnlyList<ReturnRecord> _earlier = [];
    /// <summary>
    /// Set by ShowDoneAsync and cleared by Finish. PrintAsync reads it for both the first print and
    /// a reprint.
    /// </summary>
    private ReturnRecord? _current;
    private string _tillName = "";
    /// <summary>
    /// While this is true Recalculate returns at once. This lets ReturnEverything change many rows
    /// and total them only once at the end.
    /// </summary>
    private bool _updating;

    public ObservableCollection<RecentRow> Recent { get; } = [];
    public ObservableCollection<ReturnPickRow> Rows { get; } = [];
    public ObservableCollection<CashierRecord> Approvers { get; } = [];
    public IReadOnlyList<string> Reasons => ReturnReasons.All;
    public IReadOnlyList<string> Providers => MobileProviders.All;
    public PinEntry Pin { get; } = new();

    public void Bind(ShiftViewModel shift) => _shift = shift;

    /// <summary>
    /// A change of stage also raises change notices for the four stage flags derived from it, so
    /// anything bound to them stays current.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFindStage), nameof(IsChooseStage), nameof(IsDoneStage), nameof(IsAnyStage))]
    private ReturnStage _stage = ReturnStage.None;

    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _receiptText = "";
    [ObservableProperty] private RecentRow? _selectedRecent;

    // The sale being returned against.
    [ObservableProperty] private string _saleTitle = "";
    [ObservableProperty] private string _saleDetail = "";
    [ObservableProperty] private string _refundTotalText = "0.00";

    // Why it came back.
    [ObservableProperty] private string? _reason;

    // The refund.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCash))] private bool _byMobile;
    [ObservableProperty] private string _mobileNote = "";
    [ObservableProperty] private bool _mobileAllowed;
    [ObservableProperty] private string _provider = "MTN";
    [ObservableProperty] private string _reference = "";

    // Who is approving it.
    [ObservableProperty] private CashierRecord? _selectedApprover;

    /// <summary>
    /// Busy feeds CanConfirm, so ConfirmCommand is disabled while an approval and save are under
    /// way. This stops a second tap from saving twice.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _busy;

    // After it is saved.
    [ObservableProperty] private string _doneTitle = "";
    [ObservableProperty] private string _handBackText = "";
    [ObservableProperty] private string _handBackLabel = "";
    [ObservableProperty] private string _slipPreview = "";
    [ObservableProperty] private string _printStatus = "";
    [ObservableProperty] private bool _printFailed;

    public bool IsFindStage => Stage == ReturnStage.Find;
    public bool IsChooseStage => Stage == ReturnStage.Choose;
    public bool IsDoneStage => Stage == ReturnStage.Done;
    public bool IsAnyStage => Stage != ReturnStage.None;
    public bool IsCash => !ByMobile;
    private bool CanConfirm => !Busy;

    [RelayCommand]
    private async Task OpenAsync()
    {
        // A refund is paid from the shift's drawer, so the flow stops here and asks for a shift to
        // be opened.
        if (_shift?.Current is null)
        {
            _shift?.PromptOpen("No shift is open, so a refund cannot be made. Open a shift first: a refund comes out of the shift's drawer.");
            return;
        }

        var info = await _device.GetAsync();
        _tillName = info?.TillName ?? "";
        Message = "";
        ReceiptText = "";
        SelectedRecent = null;

        Recent.Clear();
        foreach (var s in await _sales.RecentAsync(60))
        {
            // Times are shown in local time. For example, a sale at 14:05 local time on 3 March
            // shows as "03 Mar 14:05".
            Recent.Add(new RecentRow(s.ReceiptNo, s.At.ToLocalTime().ToString("dd MMM HH:mm"),
                s.CashierName, MoneyText.Format(s.TotalMinor), false));
        }
        Stage = ReturnStage.Find;
    }

    /// <summary>Raised after a return has been saved.</summary>
    public event Action? ReturnSaved;

    [RelayCommand]
    private void Dismiss()
    {
        Stage = ReturnStage.None;
        Message = "";
        Pin.Clear();
    }

    [RelayCommand]
    private async Task FindAsync()
    {
        // Typed receipt numbers are trimmed and upper-cased before lookup, so " r-12 " is looked
        // up as "R-12".
        var no = ReceiptText.Trim().ToUpperInvariant();
        if (no.Length == 0)
        {
            Message = "Type the receipt number, or pick the sale from the list.";
            return;
        }
        var sale = await _sales.GetAsync(no);
        if (sale is null)
        {
            Message = "Receipt " + no + " was not found on this till. Only goods sold here can be returned here.";
            return;
        }
        await LoadSaleAsync(sale);
    }

    /// <summary>
    /// The returned task is discarded, so changing the selection starts the load without waiting
    /// for it to finish.
    /// </summary>
    partial void OnSelectedRecentChanged(RecentRow? value) => _ = PickRecentAsync(value);

    private async Task PickRecentAsync(RecentRow? row)
    {
        // OpenAsync resets the selection to null, and that change lands here and does nothing.
        if (row is null) return;
        var sale = await _sales.GetAsync(row.ReceiptNo);
        if (sale is not null) await LoadSaleAsync(sale);
    }

    private async Task LoadSaleAsync(SaleRecord sale)
    {
        if (sale.IsVoided)
        {
            Message = "Receipt " + sale.ReceiptNo + " was voided, so nothing was sold and there is nothing to return.";
            return;
        }

        _earlier = await _returns.ForSaleAsync(sale.SaleId);
        var lines = ReturnRules.Returnable(sale, _earlier);
        if (!lines.Any(l => l.CanReturn))
        {
            Message = "Everything on receipt " + sale.ReceiptNo + " has already been returned.";
            return;
        }

        // _sale is replaced only after the sale has passed the voided check and the nothing-left
        // check.
        _sale = sale;
        SaleTitle = "Receipt " + sale.ReceiptNo;
        SaleDetail = sale.At.ToLocalTime().ToString("dd MMM yyyy HH:mm")
            + ", served by " + sale.CashierName + ", total "
            + MoneyText.Format(sale.Totals.TotalMinor);

        Rows.Clear();
        // Each row is given Recalculate as a callback, so editing one row's quantity refreshes the
        // refund total.
        foreach (var line in lines) Rows.Add(new ReturnPickRow(line, Recalculate));

        // The reason, the refund method, the provider, the reference and the PIN are reset for
        // each newly loaded sale.
        Reason = null;
        Reference = "";
        Provider = "MTN";
        ByMobile = false;
        Pin.Clear();
        Message = "";

        var mobile = ReturnRules.MobileRefundable(sale, _earlier);
        // ChooseMobile checks this flag and shows MobileNote instead of switching when it is
        // false.
        MobileAllowed = mobile > 0;
        MobileNote = mobile > 0
            ? "This sale was paid with mobile money. Up to " + MoneyText.Format(mobile)
                + " can go back by mobile money."
            : "This sale was not paid with mobile money, so the refund is in cash.";

        // Anyone whose role can approve overrides and who has a PIN.
        Approvers.Clear();
        foreach (var c in await _people.ListAsync(includeInactive: false))
        {
            // Only active people whose role can approve overrides and who have a PIN set are
            // listed.
            if (!TillRoles.CanApproveOverrides(TillRoles.Parse(c.Role))) continue;
            if (!c.HasPin) continue;
            Approvers.Add(c);
        }
        // The signed-in person is chosen by default if they qualify, otherwise the first approver.
        // If nobody qualifies the choice is null, and ConfirmAsync rejects that.
        SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == _session.Person?.UserId)
            ?? Approvers.FirstOrDefault();

        Recalculate();
        Stage = ReturnStage.Choose;
    }

    [RelayCommand]
    private void BackToFind()
    {
        Message = "";
        Pin.Clear();
        Stage = ReturnStage.Find;
    }

    // -------------------------------------------------------------- the lines

    private void Recalculate()
    {
        if (_updating) return;
        // Each row's Refresh returns a number, and these are summed and formatted as the refund
        // total.
        var total = Rows.Sum(r => r.Refresh());
        RefundTotalText = MoneyText.Format(total);
    }

    [RelayCommand]
    private void ReturnAll(ReturnPickRow? row) => row?.TakeAll();

    [RelayCommand]
    private void ReturnNone(ReturnPickRow? row) => row?.TakeNone();

    [RelayCommand]
    private void ReturnEverything()
    {
        _updating = true;
        // Rows that cannot be returned are skipped, so TakeAll is called only where a quantity can
        // be picked.
        foreach (var r in Rows.Where(r => r.CanReturn)) r.TakeAll();
        // The flag is reset before Recalculate runs. Otherwise Recalculate would return early and
        // leave the total stale.
        _updating = false;
        Recalculate();
    }

    // --------------------------------------------------------------- the refund

    [RelayCommand]
    private void ChooseCash()
    {
        ByMobile = false;
        Message = "";
    }

    [RelayCommand]
    private void ChooseMobile()
    {
        if (!MobileAllowed)
        {
            Message = MobileNote;
            return;
        }
        ByMobile = true;
        Message = "";
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAsync()
    {
        var cashier = _session.Person;
        var shift = _shift?.Current;
        // With no loaded sale or no signed-in person, confirming returns without a message.
        if (_sale is null || cashier is null) return;

        if (shift is null)
        {
            Message = "There is no open shift. Open one to make a return.";
            _shift?.PromptOpen("No shift is open, so a refund cannot be made. Open a shift first.");
            return;
        }
        if (Rows.Any(r => r.HasProblem))
        {
            Message = "Fix the quantities marked in red.";
            return;
        }
        if (SelectedApprover is null)
        {
            Message = "Choose who is approving the return.";
            return;
        }

        var method = ByMobile ? PaymentMethod.MobileMoney : PaymentMethod.Cash;
        // Every row becomes a pick, and a row with a null quantity is sent as zero.
        var picks = Rows.Select(r => new ReturnPick(r.Line.Line.LineId, r.Quantity ?? 0)).ToList();

        // Build receives the current UTC time and a new time-ordered version 7 Guid. A null Draft
        // means the return was refused, and Problem explains why.
        var built = ReturnRules.Build(_sale, _earlier, picks, Reason, method, Provider, Reference,
            cashier.UserId, cashier.DisplayName,
            SelectedApprover.UserId, SelectedApprover.DisplayName,
            shift.ShiftId, _clock.GetUtcNow(), Guid.CreateVersion7());
        if (built.Draft is null)
        {
            Message = built.Problem ?? "That return cannot be made.";
            return;
        }

        // The PIN is asked for only after Build accepts the return, so mistakes in the return
        // itself are reported first.
        if (Pin.Digits.Length == 0)
        {
            Message = SelectedApprover.DisplayName + " must type their PIN to approve the return.";
            return;
        }

        Busy = true;
        Message = "";
        try
        {
            // The supervisor proves who they are by typing their own PIN.
            var approval = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
            // The typed PIN is cleared straight after the attempt, whether it succeeded or not.
            Pin.Clear();
            if (approval.Status != SignInStatus.Ok)
            {
                Message = approval.Status switch
                {
                    SignInStatus.WrongPin => $"Wrong PIN. {approval.TriesLeft} tries left.",
                    SignInStatus.Locked => $"Locked for {Math.Ceiling(approval.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
                    SignInStatus.NotAllowed => "Only a supervisor or manager can approve a return.",
                    _ => "That approval was not accepted.",
                };
                return;
            }

            ReturnRecord saved;
            try
            {
                saved = await _returns.SaveAsync(built.Draft);
            }
            catch (InvalidOperationException ex)
            {
                Message = ex.Message;
                return;
            }

            // Listeners are told the return was saved before the slip prints, so they hear of it
            // even if printing fails.
            ReturnSaved?.Invoke();
            await ShowDoneAsync(saved);
        }
        finally { Busy = false; }
    }

    private async Task ShowDoneAsync(ReturnRecord saved)
    {
        _current = saved;
        PrintFailed = false;
        PrintStatus = "";
        DoneTitle = "Return " + saved.ReturnNo + " saved";
        HandBackLabel = saved.RefundMethod == PaymentMethod.Cash
            ? "Give the customer cash"
            : "Send " + saved.Provider + " Money to the customer";
        HandBackText = MoneyText.Format(saved.TotalMinor);

        // The slip is laid out for the on-screen preview, and Stage becomes Done before printing
        // so that screen is already showing while the slip prints.
        var slip = await _printing.LayoutReturnAsync(saved, _tillName, reprint: false);
        SlipPreview = string.Join("\n", slip.Select(l => l.Text));
        Stage = ReturnStage.Done;
        await PrintAsync(reprint: false);
    }

    private async Task PrintAsync(bool reprint)
    {
        // Held here, so a Finish tapped during the print cannot leave nothing to mark printed.
        var saved = _current;
        if (saved is null) return;
        PrintStatus = "Printing...";
        PrintFailed = false;
        var r = await _printing.PrintReturnAsync(saved, _tillName, reprint);
        if (r.Ok)
        {
            // The return is marked printed only after a successful print. On failure PrintFailed
            // and the printer's message are shown, and PrintAgain retries with reprint set to
            // true.
            await _returns.MarkPrintedAsync(saved.ReturnId);
            PrintStatus = "Refund slip printed.";
        }
        else
        {
            PrintFailed = true;
            PrintStatus = r.Message;
        }
    }

    [RelayCommand]
    private Task PrintAgainAsync() => PrintAsync(reprint: true);

    [RelayCommand]
    private void Finish()
    {
        // Finish clears the loaded sale, the rows and the preview. _earlier and Approvers stay as
        // they are until the next LoadSaleAsync replaces them.
        _current = null;
        _sale = null;
        Rows.Clear();
        SlipPreview = "";
        Stage = ReturnStage.None;
    }
}
