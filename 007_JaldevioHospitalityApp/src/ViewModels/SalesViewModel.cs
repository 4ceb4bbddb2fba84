using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;
using Jaldevio.Hospitality.Core.Staff;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// The one list of every recorded sale, with search and the second void agreement.
///
/// Receipt numbers are back-office labels, not secrets, and the manager searches by the
/// number on a printed slip or by the cashier's name. Only 50 sales show at a time, with
/// "Show more" for the rest, because a counter with years of history cannot render all of
/// them at once and a sale is found by search, not by scrolling.
/// </summary>
public sealed partial class SalesViewModel : ObservableObject
{
    private const int Step = 50;

    private readonly ISaleStore _sales;
    private readonly IShiftStore _shifts;
    private readonly ICashierStore _people;
    private readonly IDeviceStore _device;
    private readonly IAuditLog _audit;
    private readonly ReceiptPrinting _printing;
    private readonly SignInService _signIn;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    private readonly TimeProvider _clock;

    /// <summary>The list. <see cref="RecentRow"/> is reused so every screen shows a sale one way.</summary>
    public ObservableCollection<RecentRow> Rows { get; } = new();

    /// <summary>Managers and above, filtered by PIN, for the approval.</summary>
    public ObservableCollection<CashierRecord> Approvers { get; } = new();

    /// <summary>The approver's PIN pad.</summary>
    public PinEntry Pin { get; } = new();

    /// <summary>What the cashier types. Empty shows the newest sales; filled searches all of them.</summary>
    [ObservableProperty]
    private string _searchText = "";

    /// <summary>"Latest 50 sales" or "18 found".</summary>
    [ObservableProperty]
    private string _countText = "";

    /// <summary>What the empty state says when nothing matches.</summary>
    [ObservableProperty]
    private string _emptyText = "";

    /// <summary><see langword="true"/> when the last page came back full and older sales can be loaded.</summary>
    [ObservableProperty]
    private bool _hasMore;

    /// <summary><see langword="true"/> when nothing matches the search.</summary>
    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>The sale the right pane shows. Null until one is picked.</summary>
    [ObservableProperty]
    private RecentRow? _selectedRow;

    /// <summary><see langword="true"/> while a receipt is open on the right pane.</summary>
    [ObservableProperty]
    private bool _hasReceipt;

    /// <summary>The opened receipt's number, then 'voided'.</summary>
    [ObservableProperty]
    private string _receiptTitle = "";

    /// <summary>Date, cashier, total, and the void record if any.</summary>
    [ObservableProperty]
    private string _receiptSub = "";

    /// <summary>The same text a printer would print, shown in a monospace box.</summary>
    [ObservableProperty]
    private string _receiptPreview = "";

    /// <summary><see langword="true"/> once the opened receipt has been voided.</summary>
    [ObservableProperty]
    private bool _isVoidedReceipt;

    /// <summary>Whether the opened receipt can still be voided.</summary>
    [ObservableProperty]
    private bool _canVoid;

    /// <summary>Why the sale cannot be voided while <see cref="CanVoid"/> is false.</summary>
    [ObservableProperty]
    private string _voidHint = "";

    /// <summary>Print result or problem, solid when safe and amber when it is not.</summary>
    [ObservableProperty]
    private string _status = "";

    /// <summary><see langword="true"/> when <see cref="Status"/> reports a problem.</summary>
    [ObservableProperty]
    private bool _statusIsError;

    /// <summary><see langword="true"/> while printing or voiding.</summary>
    [ObservableProperty]
    private bool _busy;

    /// <summary>False while the void dialog is hidden.</summary>
    [ObservableProperty]
    private bool _isVoidOpen;

    /// <summary>What happened, in the cashier's words.</summary>
    [ObservableProperty]
    private string _voidNote = "";

    /// <summary>Why the void was refused.</summary>
    [ObservableProperty]
    private string _voidMessage = "";

    /// <summary>The sale being voided, named on the dialog.</summary>
    [ObservableProperty]
    private string _voidTitle = "";

    /// <summary>Cashier, when it was taken, and how many lines.</summary>
    [ObservableProperty]
    private string _voidDetail = "";

    /// <summary>Changes with the amount.</summary>
    [ObservableProperty]
    private string _voidButtonText = "Void sale";

    /// <summary>
    /// The reason the cashier picked, or <see langword="null"/> while the void is being prepared.
    /// Its setter rewrites <see cref="ReasonChoice.IsSelected"/> in <see cref="ReasonChoices"/>,
    /// so exactly one choice is highlighted and picking another one lets go of the last.
    /// The store checks this against <see cref="VoidRules.Reasons"/> again.
    /// </summary>
    [ObservableProperty]
    private string? _selectedVoidReason;

    /// <summary>The approver; defaults to whoever is signed in, because a manager usually voids their own sale.</summary>
    [ObservableProperty]
    private CashierRecord? _selectedApprover;

    /// <summary>
    /// The reasons as choices rather than one combo box, because the whole list has to be
    /// readable without being opened and a manager taps these while the cashier waits.
    /// Fixed to <see cref="VoidRules.Reasons"/>; rebuilt by <see cref="OpenVoidAsync"/> each time the dialog opens.
    /// </summary>
    public ObservableCollection<ReasonChoice> ReasonChoices { get; } = new();

    /// <summary>The void reasons on offer, in <see cref="VoidRules"/>' own order.</summary>
    public IReadOnlyList<string> VoidReasons => VoidRules.Reasons;

    /// <summary>One debounce per keystroke. A stale one resolves to no restart.</summary>
    private int _typing;

    /// <summary>Bumped before each query so a slow one for older text cannot overwrite a newer one.</summary>
    private int _stamp;

    /// <summary>The sale on the right pane, so Print does not have to hunt for it.</summary>
    private SaleRecord? _current;

    /// <summary>The open shift, so a sale tied to another shift can be refused.</summary>
    private string? _openShiftId;

    /// <summary>The active till's display name, used when laying out the receipt.</summary>
    private string _tillName = "";

    /// <summary>
    /// Wired by the composition root. Loads the first page of sales so the manager is
    /// looking at the most recent receipts the moment the screen opens.
    /// </summary>
    public SalesViewModel(ISaleStore sales, IShiftStore shifts, ICashierStore people,
        IDeviceStore device, IAuditLog audit, ReceiptPrinting printing,
        SignInService signIn, TillSession session, Navigator nav, TimeProvider clock)
    {
        _sales = sales;
        _shifts = shifts;
        _people = people;
        _device = device;
        _audit = audit;
        _printing = printing;
        _signIn = signIn;
        _session = session;
        _nav = nav;
        _clock = clock;
        LoadAsync();
    }

    /// <summary>Back to the sales floor.</summary>
    [RelayCommand]
    private void Back() => _nav.Show<FloorViewModel>();

    /// <summary>Reloads the list and the receipt shown, in case something was voided elsewhere.</summary>
    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>Loads the next 50 sales from the database and appends them to the list.</summary>
    [RelayCommand]
    private async Task ShowMoreAsync()
    {
        int stamp = _stamp;
        // Pages by offset: the skip is the number of rows already shown, so a sale inserted at the
        // top between pages shifts later rows by one and can appear twice.
        IReadOnlyList<SaleSummary> page = await _sales.SearchAsync(SearchText.Trim(), Rows.Count, Step);
        // ShowMore reads the stamp without bumping it, so a reload started while this page loads
        // wins and this page is dropped rather than appended to a fresh list.
        if (stamp != _stamp)
        {
            return;                                                // older text
        }
        foreach (SaleSummary s in page)
        {
            Rows.Add(Row(s));
        }
        // A full page is the tell that older sales exist: the manager should know a bare
        // search is already showing everything that matched.
        HasMore = page.Count >= Step;
        // Worked example: a search that has shown 100 rows with a full last page reads "100
        // matches so far"; if the last page held 12 it reads "112 found".
        CountText = SearchText.Trim().Length > 0
            ? HasMore ? $"{Rows.Count} matches so far" : $"{Rows.Count} found"
            : HasMore ? $"Latest {Rows.Count} sales" : $"All {Rows.Count} sales";
    }

    /// <summary>The prepared list entry for one sale; red when it has been voided.</summary>
    private static RecentRow Row(SaleSummary s) => new(
        s.ReceiptNo,
        s.At.ToLocalTime().ToString("dd MMM HH:mm"),
        s.CashierName,
        MoneyText.Format(s.TotalMinor),
        s.Voided);

    /// <summary>Loads the till's shift and name, then the list, reopening the last sale.</summary>
    private async Task LoadAsync()
    {
        DeviceInfo? device = await _device.GetAsync();
        // A missing device record keeps the till name already held instead of blanking it, so a
        // failed read does not strip the name from receipts.
        _tillName = device?.TillName ?? _tillName;
        ShiftRecord? open = await _shifts.GetOpenAsync();
        // Read before the list so the void check on the reopened receipt compares against the
        // shift open now, not the one open when the screen first loaded.
        _openShiftId = open?.ShiftId;
        await ReloadAsync();
        // Reopens by receipt number from the store, so after a void elsewhere the pane shows the
        // voided state rather than the stale copy held in _current.
        if (_current is not null)
        {
            await ShowAsync(_current.ReceiptNo);
        }
    }

    /// <summary>
    /// Runs the current search: empty shows the newest sales, typing shows every match
    /// any month, first 50 with "Show more". A counter with years of sales cannot load
    /// them all at once and nobody finds an old sale by scrolling, so the promise is
    /// "search covers every sale", which is why the count says so.
    /// </summary>
    private async Task ReloadAsync()
    {
        // The stamp is bumped before the query starts, so any query still in flight, including a
        // ShowMore page, sees a different stamp when it returns and is discarded.
        int stamp = ++_stamp;
        string q = SearchText.Trim();
        IReadOnlyList<SaleSummary> found = await _sales.SearchAsync(q, 0, Step);
        if (stamp != _stamp)
        {
            return;                                                // older text
        }
        // A page of exactly 50 also counts as full, so "Show more" can appear and then load
        // nothing; the list is only known complete once a page comes back short.
        HasMore = found.Count >= Step;
        // Clearing happens after the await, so the old rows stay on screen until the new ones
        // arrive instead of the list flashing empty.
        Rows.Clear();
        foreach (SaleSummary s in found)
        {
            Rows.Add(Row(s));
        }
        IsEmpty = Rows.Count == 0;
        EmptyText = q.Length > 0
            ? $"No sale matches \"{q}\". Type part of a receipt number or a cashier's name."
            : "No sales yet. Receipts appear here as soon as a sale is paid.";
        CountText = Rows.Count == 0 ? ""
            : q.Length > 0 ? (HasMore ? $"First {Rows.Count} matches" : $"{Rows.Count} found")
            : (HasMore ? $"Latest {Rows.Count} sales" : $"All {Rows.Count} sales");
    }

    /// <summary>
    /// Searches shortly after the cashier stops typing, so a match a year back appears
    /// without Enter. Each keystroke bumps the counter and a stale wait ends at the check.
    /// </summary>
    private async Task DebouncedSearchAsync(int typing)
    {
        await Task.Delay(250);
        // Only the wait for the latest keystroke goes on; every earlier one finds the counter
        // moved on and ends without querying.
        if (typing != _typing)
        {
            return;
        }
        await ReloadAsync();
    }

    /// <summary>Shows the picked sale from the store, so the receipt shown is the one on disk.</summary>
    private async Task ShowAsync(string? receiptNo)
    {
        if (receiptNo is null)
        {
            return;
        }
        SaleRecord? sale = await _sales.GetAsync(receiptNo);
        if (sale is null)
        {
            Status = "That receipt could not be found.";
            StatusIsError = true;
            return;
        }
        await ShowReceiptAsync(sale);
    }

    /// <summary>Fills the right pane from a sale.</summary>
    private async Task ShowReceiptAsync(SaleRecord sale)
    {
        _current = sale;
        // A voided sale skips the rule check so its hint stays blank rather than repeating why it
        // cannot be voided.
        string? problem = sale.IsVoided ? null : VoidRules.Problem(sale, _openShiftId);
        HasReceipt = true;
        IsVoidedReceipt = sale.IsVoided;
        ReceiptTitle = sale.IsVoided ? "Receipt " + sale.ReceiptNo + " (VOIDED)" : "Receipt " + sale.ReceiptNo;
        ReceiptSub = $"{sale.At.ToLocalTime():dddd d MMM yyyy HH:mm} · {sale.CashierName} · {MoneyText.Format(sale.Totals.TotalMinor)}"
            + (sale.IsVoided ? " · voided: " + sale.VoidReason : "");
        CanVoid = !sale.IsVoided && problem is null;
        VoidHint = sale.IsVoided ? "" : problem ?? "";

        // Same layout and settings as the real slip, drawn onto a box instead of the
        // printer driver, so a discounted sale shows its discount on this screen too.
        IReadOnlyList<ReceiptLine> lines = await _printing.LayoutAsync(sale, _tillName, reprint: true);
        ReceiptPreview = string.Join("\n", lines.Select(l => l.Text));
    }

    /// <summary>Reprints the sale on the right pane from the saved receipt.</summary>
    [RelayCommand]
    private async Task PrintAsync()
    {
        // The sale is held here, as the void does, so a row tapped during the print is not the
        // one marked printed.
        SaleRecord? sale = _current;
        if (sale is null)
        {
            return;
        }
        Busy = true;
        Status = "Printing...";
        StatusIsError = false;
        try
        {
            // Reprints are always marked as copies, so a reprint cannot pass for the first slip.
            PrintResult result = await _printing.PrintSaleAsync(sale, _tillName, reprint: true);
            if (result.Ok)
            {
                // The sale is marked printed only once the printer reports success; a failed print
                // leaves it unmarked.
                await _sales.MarkPrintedAsync(sale.SaleId);
                Status = "Receipt printed.";
            }
            else
            {
                Status = result.Message;
                StatusIsError = true;
            }
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Opens the approval dialog, but only for a sale that can be voided.</summary>
    [RelayCommand]
    private async Task OpenVoidAsync()
    {
        if (_current is null)
        {
            return;
        }
        // The rules run again here even though CanVoid was set when the receipt opened, because
        // the shift can have closed since the pane was filled.
        string? problem = VoidRules.Problem(_current, _openShiftId);
        if (problem is not null)
        {
            Status = problem;
            StatusIsError = true;
            CanVoid = false;
            return;
        }

        string amount = MoneyText.Format(_current.Totals.TotalMinor);
        int lines = _current.Lines.Count;
        VoidTitle = "Receipt " + _current.ReceiptNo + " · " + amount;
        VoidDetail = $"{_current.At.ToLocalTime():dd MMM HH:mm} · {_current.CashierName} · {lines} {(lines == 1 ? "item" : "items")}";
        VoidButtonText = "Void sale · " + amount;

        // The choices are rebuilt each time so no highlight from a previous dialog survives;
        // clearing the reason afterwards runs the change handler, which sets the note heading.
        ReasonChoices.Clear();
        foreach (string reason in VoidRules.Reasons)
        {
            ReasonChoices.Add(new ReasonChoice(reason, o => SelectedVoidReason = o.Text));
        }
        // If the reason was already null the change handler does not fire, which is why the
        // message is also cleared just below.
        SelectedVoidReason = null;
        VoidNote = "";
        VoidMessage = "";
        Pin.Clear();

        Approvers.Clear();
        // Only people holding a role that can approve overrides and who have a PIN are offered;
        // anyone without a PIN could never complete the approval.
        foreach (CashierRecord p in await _people.ListAsync(false))
        {
            if (TillRoles.CanApproveOverrides(TillRoles.Parse(p.Role)) && p.HasPin)
            {
                Approvers.Add(p);
            }
        }
        CashierRecord? signedIn = _session.Person;
        // Falls back to the first approver when the signed-in person cannot approve, and leaves
        // none selected if nobody qualifies, which the confirm step then refuses.
        SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == signedIn?.UserId) ?? Approvers.FirstOrDefault();
        IsVoidOpen = true;
    }

    /// <summary>Runs when the cashier picks a reason: highlights it, sets the note heading and clears the last refusal.</summary>
    partial void OnSelectedVoidReasonChanged(string? value)
    {
        foreach (ReasonChoice choice in ReasonChoices)
        {
            // Compares against every choice so exactly one stays highlighted, and none when the
            // value is null.
            choice.IsSelected = choice.Text == value;
        }
        VoidNoteLabel = ReasonNote.Label(value);
        VoidMessage = "";
    }

    /// <summary>The note heading, which says whether it is optional; moved as the reason changes.</summary>
    [ObservableProperty]
    private string _voidNoteLabel = ReasonNote.Label(null);

    /// <summary>Closes the dialog and clears anything typed into it.</summary>
    [RelayCommand]
    private void CloseVoid()
    {
        IsVoidOpen = false;
        Pin.Clear();
    }

    /// <summary>Checks the approval, voids, records it, and reloads.</summary>
    [RelayCommand]
    private async Task ConfirmVoidAsync()
    {
        SaleRecord? sale = _current;
        CashierRecord? cashier = _session.Person;
        // Busy blocks a second tap from voiding twice while the first void is still running.
        if (sale is null || cashier is null || Busy)
        {
            return;
        }

        // The reason is resolved from the picked choice and the note together; null means no
        // usable reason was picked.
        string? reason = VoidRules.Reason(SelectedVoidReason, VoidNote);
        if (reason is null)
        {
            VoidMessage = "Choose why this sale is being voided.";
            return;
        }
        if (ReasonNote.NoteRequired(SelectedVoidReason) && string.IsNullOrWhiteSpace(VoidNote))
        {
            VoidMessage = ReasonNote.NoteNeededMessage;
            return;
        }
        if (SelectedApprover is null)
        {
            VoidMessage = "Choose who is approving.";
            return;
        }
        if (Pin.Digits.Length == 0)
        {
            VoidMessage = $"{SelectedApprover.DisplayName} must type their PIN.";
            return;
        }

        SignInResult approval = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
        // The PIN is cleared whether or not the approval succeeds, so a wrong PIN is never left on
        // the pad for the next try.
        Pin.Clear();
        if (approval.Status != SignInStatus.Ok)
        {
            VoidMessage = approval.Status switch
            {
                SignInStatus.WrongPin => $"Wrong PIN. {approval.TriesLeft} tries left.",
                SignInStatus.Locked => $"Locked for {Math.Ceiling(approval.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
                SignInStatus.NotAllowed => "Only a supervisor or manager can approve a void.",
                _ => "That approval was not accepted.",
            };
            return;
        }

        Busy = true;
        try
        {
            DateTimeOffset now = _clock.GetUtcNow();
            // The void is stamped with one time, which the audit line below reuses so the two
            // records agree.
            SaleRecord voided = await _sales.VoidAsync(sale.SaleId, reason, SelectedApprover.UserId, cashier.DisplayName, now);
            // The audit write gets its own try so a logging failure cannot reach the outer catch
            // and show an error for a void that was saved.
            try
            {
                await _audit.WriteAsync("sale_voided", SelectedApprover.UserId,
                    $"{voided.ReceiptNo} {MoneyText.Format(voided.Totals.TotalMinor)}: {reason} (by {cashier.DisplayName})", now);
            }
            catch
            {
                // The void already stands; a report line is not worth undoing it.
            }
            IsVoidOpen = false;
            Status = "Receipt " + voided.ReceiptNo + " voided.";
            StatusIsError = false;
            // A full reload rather than a list refresh, so the shift and the reopened receipt both
            // reflect the void.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // Errors from the void itself surface in the dialog, which stays open so the manager
            // can retry.
            VoidMessage = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Fires on every keystroke. Bumping the counter and waiting makes a search run 250 ms
    /// after the cashier stops typing: no Enter needed, and typing ahead never floods the
    /// database with requests.
    /// </summary>
    partial void OnSearchTextChanged(string value) => DebouncedSearchAsync(++_typing);

    /// <summary>Loads the picked sale onto the right pane so tapping a row shows its receipt.</summary>
    partial void OnSelectedRowChanged(RecentRow? value) => ShowAsync(value?.ReceiptNo);
}
