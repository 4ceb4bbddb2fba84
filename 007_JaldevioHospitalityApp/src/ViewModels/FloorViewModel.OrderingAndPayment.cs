/*
 * Runs the waiter's floor screen, from choosing a table or tab through the menu, overrides and
 * payment. Picking an empty table starts a local draft that becomes a dine-in order only when its
 * first item is added. Order changes go through the desk service inside RunAsync, whose false
 * result is followed by copying Notice into the panel that asked. Voids, comps, cancels and
 * write-offs pass through an approval stage that checks a supervisor's PIN. Payment collects
 * tenders against a quoted bill, settles them in the open shift and prints the receipt. The Stage
 * value decides which panel shows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Data;
using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>The waiter's floor: boards, orders, and settlement.</summary>
public sealed partial class FloorViewModel : ObservableObject
{
    // ---- Tiles and tabs ----

    [RelayCommand]
    private async Task SelectTileAsync(TileRow tile)
    {
        if (tile is null) return;
        // A tile that already has an order just loads it; only a free table goes down the draft
        // path.
        if (tile.OrderId is { } id)
        {
            await RunAsync(() => _desk.GetAsync(id));
        }
        else
        {
            // The draft exists only on this screen: nothing is sent to the desk until AddItemAsync
            // opens the order, and it starts at one guest.
            CloseOrder();
            Notice = "";
            _draft = tile;
            _draftGuests = 1;
            ShowDraft();
        }
        // Both paths end by refreshing the board so the selected tile and its state are current.
        await RefreshAsync(true);
    }

    [RelayCommand]
    private async Task SelectTabAsync(TabRow tab)
    {
        if (tab is null) return;
        await RunAsync(() => _desk.GetAsync(tab.OrderId));
    }

    [RelayCommand]
    private void CloseOrderPanel()
    {
        CloseOrder();
        Notice = "";
    }

    [RelayCommand]
    private void StartTab()
    {
        NewTabName = "";
        NewTabMessage = "";
        NewTabIsTakeaway = false;
        Stage = FloorStage.NewTab;
    }

    [RelayCommand]
    private void StartTakeaway()
    {
        NewTabName = "";
        NewTabMessage = "";
        NewTabIsTakeaway = true;
        Stage = FloorStage.NewTab;
    }

    [RelayCommand]
    private void BackToBoard()
    {
        Stage = FloorStage.Board;
        // The PIN is cleared so digits typed for an approval do not stay behind after the panel is
        // left.
        Pin.Clear();
        PayMessage = ApproveMessage = NoteMessage = DiscountMessage = RoomMessage = MoveMessage = "";
    }

    [RelayCommand]
    private async Task ConfirmNewTabAsync()
    {
        if (string.IsNullOrWhiteSpace(NewTabName))
        {
            NewTabMessage = NewTabIsTakeaway
                ? "Type the customer's name or number."
                : "Type a name for the tab, for example the guest's name.";
            return;
        }
        // Tabs and takeaways are opened with no table and zero covers, unlike dine-in orders.
        var kind = NewTabIsTakeaway ? OrderKind.Takeaway : OrderKind.BarTab;
        var ok = await RunAsync(() => _desk.OpenAsync(kind, null, NewTabName, 0, Me));
        if (ok)
        {
            Stage = FloorStage.Board;
            await RefreshAsync(true);
        }
        else
        {
            // RunAsync leaves its failure text in Notice; it is copied here so the message shows
            // inside the new-tab panel.
            NewTabMessage = Notice;
        }
    }

    // ---- The menu ----

    private async Task SearchAsync(string text)
    {
        // With no open order and no draft there is nothing to add items to, so the menu is emptied
        // instead of searched.
        if (_order is null && _draft is null)
        {
            Results.Clear();
            MenuCountText = "";
            HasMoreMenu = false;
            return;
        }
        await LoadMenuAsync(text.Trim(), 0);
    }

    /// <summary>
    /// One page of the menu. Room nights on sale are left out by the search itself, so the
    /// total it returns matches the list shown here.
    /// </summary>
    private async Task LoadMenuAsync(string text, int skip)
    {
        // The room-night ids are reloaded only for the first page, so every later page of the same
        // search uses the same exclusion list.
        if (skip == 0)
        {
            var types = await _rooms.RoomTypesAsync(includeInactive: false);
            _nightItems = types.Select(t => t.NightItemId).ToHashSet();
        }
        var page = await _catalogue.SearchPageExceptAsync(text, skip, MenuPage, sellableOnly: true,
            exclude: _nightItems.ToList());
        // Drops a stale page: if the search box changed while awaiting, for example "bee"
        // answering after "beer" was typed, or the order was closed, the rows are not added.
        if (text != SearchText.Trim() || (_order is null && _draft is null)) return;
        if (skip == 0) Results.Clear();
        foreach (var entry in page.Items) Results.Add(ProductRow.From(entry));
        // More pages remain while fewer rows are shown than the search total, for example 60 shown
        // of 95.
        HasMoreMenu = Results.Count < page.Total;
        MenuCountText = page.Total == 0
            ? text.Length == 0 ? "The menu is empty. Sync with Jaldevio Books." : "No item matches that."
            : HasMoreMenu
                ? $"Showing {Results.Count:N0} of {page.Total:N0}. Type to narrow the list."
                : page.Total == 1 ? "1 item" : $"{page.Total:N0} items";
    }

    /// <summary>
    /// Skipping the rows already shown makes the next page continue the list.
    /// </summary>
    [RelayCommand]
    private Task ShowMoreMenuAsync() => LoadMenuAsync(SearchText.Trim(), Results.Count);

    private void EnsureMenu()
    {
        // The menu shows its first page as soon as a table is open: an empty till would look broken.
        if (Results.Count == 0 && MenuCountText.Length == 0 && string.IsNullOrWhiteSpace(SearchText))
        {
            // The load is not awaited; its result only fills the list.
            _ = LoadMenuAsync("", 0);
        }
    }

    [RelayCommand]
    private async Task AddItemAsync(ProductRow row)
    {
        if (row is null) return;
        // The guest count is read before the await so later taps on the guest buttons cannot
        // change what this open uses.
        if (_order is null && _draft is { } tile)
        {
            var guests = _draftGuests;
            await RunAsync(() => OpenThenAddAsync(tile, guests, row));
            SearchText = "";
            await RefreshAsync(true);
            return;
        }
        if (_order is null) return;
        // Adds one unit at the current seat; the search box is then cleared for the next item.
        await RunAsync(() => _desk.AddAsync(_order.OrderId, row.Entry, 1m, 1, null, CurrentSeat));
        SearchText = "";
    }

    private async Task<DeskResult> OpenThenAddAsync(TileRow tile, int guests, ProductRow row)
    {
        // The order is opened with the draft's table and guest count; if opening fails, that
        // result is returned and nothing is added.
        var opened = await _desk.OpenAsync(OrderKind.DineIn, tile.TableId, null, guests, Me);
        if (!opened.Ok) return opened;
        var order = opened.Order!;
        // Covers are corrected only while the returned order has no lines; if setting them fails,
        // the item is still added to the order as opened.
        if (order.Covers != guests && !order.Lines.Any())
        {
            var coversResult = await _desk.SetCoversAsync(order.OrderId, guests);
            if (coversResult.Ok) order = coversResult.Order!;
        }
        return await _desk.AddAsync(order.OrderId, row.Entry, 1m, 1, null, CurrentSeat);
    }

    [RelayCommand]
    private async Task MoreAsync(OrderLineRow row)
    {
        if (row is null || _order is null) return;
        if (_order.Lines.FirstOrDefault(l => l.LineId == row.LineId) is not { } line) return;
        // The new quantity is taken from the loaded order's line, not the row, so it builds on the
        // desk's latest value.
        await RunAsync(() => _desk.SetQuantityAsync(_order.OrderId, row.LineId, line.Quantity + 1m));
    }

    [RelayCommand]
    private async Task LessAsync(OrderLineRow row)
    {
        if (row is null || _order is null) return;
        if (_order.Lines.FirstOrDefault(l => l.LineId == row.LineId) is not { } line) return;
        // No lower limit is applied here; the desk decides what a quantity at or below zero means.
        await RunAsync(() => _desk.SetQuantityAsync(_order.OrderId, row.LineId, line.Quantity - 1m));
    }

    [RelayCommand]
    private async Task MoreGuestsAsync()
    {
        if (_order is not null)
        {
            await RunAsync(() => _desk.SetCoversAsync(_order.OrderId, _order.Covers + 1));
        }
        else if (_draft is not null && _draftGuests < 99)
        {
            _draftGuests++;
            ShowDraft();
        }
    }

    [RelayCommand]
    private async Task FewerGuestsAsync()
    {
        if (_order is not null)
        {
            // An open order never goes below one cover from this button.
            if (_order.Covers > 1)
                await RunAsync(() => _desk.SetCoversAsync(_order.OrderId, _order.Covers - 1));
        }
        else if (_draft is not null && _draftGuests > 1)
        {
            _draftGuests--;
            ShowDraft();
        }
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        if (_order is null) return;
        var ok = await RunAsync(() => _desk.SendAsync(_order.OrderId));
        // "Sent." shows only when the call succeeded and left no other notice to keep.
        if (ok && Notice.Length == 0)
        {
            Notice = "Sent.";
            ClearNoticeSoonAsync("Sent.");
        }
    }

    [RelayCommand]
    private async Task BillAsync()
    {
        if (_order is null) return;
        // Unsent items are sent before the bill is asked for; if sending fails, no bill is
        // requested.
        if (_order.HasPending && !await RunAsync(() => _desk.SendAsync(_order.OrderId))) return;
        if (await RunAsync(() => _desk.RequestBillAsync(_order.OrderId)))
        {
            await RefreshAsync(true);
            await ShowBillAsync(true);
        }
    }

    // ---- Overrides that change the numbers ----

    [RelayCommand]
    private Task VoidLineAsync(OrderLineRow row) => row is null ? Task.CompletedTask :
        AskApprovalAsync(OverrideKind.VoidLine, row.LineId, "Void this item",
            row.Name + " was already sent. The kitchen or bar gets a CANCEL ticket.", OrderReasons.Void);

    [RelayCommand]
    private Task CompLineAsync(OrderLineRow row) => row is null ? Task.CompletedTask :
        AskApprovalAsync(OverrideKind.CompLine, row.LineId, "Comp this item",
            row.Name + " will not be charged. It stays on the report as a comp.", OrderReasons.Comp);

    /// <summary>
    /// Cancel and write-off act on the whole order, so no line id is given.
    /// </summary>
    [RelayCommand]
    private Task CancelOrderAsync() => AskApprovalAsync(OverrideKind.CancelOrder, Guid.Empty,
        "Cancel this order", "Use this when the order was never served. Items already sent need a supervisor.",
        OrderReasons.Void);

    [RelayCommand]
    private Task WriteOffAsync() => AskApprovalAsync(OverrideKind.WriteOff, Guid.Empty,
        "Write off this bill", "The guest left without paying. It is not a sale: it is reported, not posted to Books.",
        OrderReasons.WriteOff);

    private async Task AskApprovalAsync(OverrideKind what, Guid line, string title, string hint,
        IReadOnlyList<string> reasons)
    {
        if (_order is null) return;
        // The kind and line are kept for ConfirmApprovalAsync, which runs the matching desk call
        // after the PIN is checked.
        _override = what;
        _overrideLine = line;
        ApproveTitle = title;
        ApproveHint = hint;
        ApproveMessage = "";
        ApproveNote = "";
        Pin.Clear();
        Reasons.Clear();
        foreach (var reason in reasons) Reasons.Add(reason);
        ReasonChoices.Clear();
        foreach (var reason in reasons)
            ReasonChoices.Add(new ReasonChoice(reason, c => SelectedReason = c.Text));
        SelectedReason = null;
        Approvers.Clear();
        foreach (var person in await _people.ListAsync(includeInactive: false))
        {
            // Approvers are active staff whose role may approve overrides and who have a PIN set.
            if (TillRoles.CanApproveOverrides(TillRoles.Parse(person.Role)) && person.HasPin)
                Approvers.Add(person);
        }
        // The signed-in person is preselected when they qualify; otherwise the first approver, or
        // none when the list is empty.
        SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == _session.Person?.UserId)
            ?? Approvers.FirstOrDefault();
        Stage = FloorStage.Approve;
    }

    [RelayCommand]
    private async Task ConfirmApprovalAsync()
    {
        if (_order is null) return;
        if (SelectedApprover is null)
        {
            ApproveMessage = "Choose who is approving.";
            return;
        }
        if (Pin.Digits.Length == 0)
        {
            ApproveMessage = SelectedApprover.DisplayName + " must type their PIN.";
            return;
        }
        // Tidy joins the chosen reason and the note; null means there is no usable reason.
        var reason = Jaldevio.Hospitality.Core.Dining.OrderReasons.Tidy(SelectedReason, ApproveNote);
        if (reason is null)
        {
            ApproveMessage = "Choose a reason.";
            return;
        }
        // Some reasons need a note as well; which ones is decided by ReasonNote.
        if (ReasonNote.NoteRequired(SelectedReason) && string.IsNullOrWhiteSpace(ApproveNote))
        {
            ApproveMessage = "Say what happened in the note.";
            return;
        }
        var verified = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
        // The PIN is wiped as soon as it has been checked, whatever the outcome.
        Pin.Clear();
        if (verified.Status != SignInStatus.Ok)
        {
            ApproveMessage = verified.Status switch
            {
                SignInStatus.WrongPin => $"Wrong PIN. {verified.TriesLeft} tries left.",
                SignInStatus.Locked => $"Locked for {Math.Ceiling(verified.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
                SignInStatus.NotAllowed => "Only a supervisor or manager can approve this.",
                _ => "That approval was not accepted.",
            };
            return;
        }
        // Captured here, so the action uses the approver and order that were confirmed.
        var approver = SelectedApprover.UserId;
        var orderId = _order.OrderId;
        // Any kind other than the first three is treated as a write-off.
        var ok = await RunAsync(() => _override switch
        {
            OverrideKind.VoidLine => _desk.VoidAsync(orderId, _overrideLine, reason, approver),
            OverrideKind.CompLine => _desk.CompAsync(orderId, _overrideLine, reason, approver),
            OverrideKind.CancelOrder => _desk.CancelAsync(orderId, reason, approver),
            _ => _desk.WriteOffAsync(orderId, reason, approver),
        });
        if (!ok)
        {
            ApproveMessage = Notice;
            return;
        }
        Stage = FloorStage.Board;
        // A cancel or write-off can finish the order, which then closes and leaves the board; a
        // void or comp keeps it open.
        if (_order?.IsFinished == true)
        {
            CloseOrder();
            await RefreshAsync(true);
        }
    }

    // ---- Taking the money ----

    [RelayCommand]
    private async Task StartPayAsync()
    {
        if (_order is null) return;
        if (Shift.Current is null)
        {
            Notice = "Open a shift first: money taken is counted in the shift.";
            Shift.PromptOpen("No shift is open, so payment cannot be taken. Open a shift first: all money taken is counted in it.");
            return;
        }
        await BeginPayAsync(null);
    }

    private async Task BeginPayAsync(List<Guid>? lines)
    {
        if (_order is null) return;
        if (Shift.Current is null)
        {
            Notice = "Open a shift first: money taken is counted in the shift.";
            Shift.PromptOpen("No shift is open, so payment cannot be taken. Open a shift first: all money taken is counted in it.");
            return;
        }
        // Problem returns a message when the order, or the chosen lines, cannot be paid now.
        if (Jaldevio.Hospitality.Core.Dining.BillSettlement.Problem(_order, lines) is { } blocked)
        {
            Notice = blocked;
            return;
        }
        // Null means the whole order; a list means paying only those owing lines, which Bill() and
        // SettleAsync both use.
        _payLines = lines;
        SplitWays = 0;
        SplitHint = "";
        PayScopeText = lines is null
            ? ""
            : $"Paying for {lines.Count} of {_order.Owing.Count()} items. The rest of the order stays open.";
        // The service charge policy and the tip setting are read again for each payment.
        _policy = await _dining.GetServiceChargeAsync();
        ShowTip = await _dining.TipsEnabledAsync();
        Notice = "";
        _payments.Clear();
        PaymentRows.Clear();
        TipText = "";
        Reference = "";
        PayMessage = "";
        // Every payment starts as cash with the first mobile provider selected and no tenders
        // taken.
        MethodKey = "cash";
        SelectedProvider = MobileProviders.All[0];
        Recompute();
        ResetAmount();
        Stage = FloorStage.Pay;
    }

    private long TipMinor =>
        ShowTip && decimal.TryParse(TipText.Trim(), System.Globalization.NumberStyles.Number, Inv, out var tip) && tip > 0m
            ? MinorUnits.ToMinor(tip) : 0L;

    /// <summary>What this payment is for: the chosen items, or the whole order.</summary>
    private Bill Bill() => Jaldevio.Hospitality.Core.Dining.Billing.Quote(
        _payLines is null ? _order!.Owing : _order!.Owing.Where(l => _payLines.Contains(l.LineId)),
        _policy, TipMinor);

    /// <summary>
    /// Quotes the bill, measures the tenders against what is payable and refreshes every total; it
    /// runs after each change to tenders.
    /// </summary>
    private void Recompute()
    {
        if (_order is null) return;
        var bill = Bill();
        var status = Tender.Status(bill.PayableMinor, _payments);
        GoodsText = MoneyText.Format(bill.Goods.TotalMinor);
        HasService = bill.StaffMoneyMinor > 0;
        ServiceText = MoneyText.Format(bill.StaffMoneyMinor);
        PayableText = MoneyText.Format(bill.PayableMinor);
        PaidText = MoneyText.Format(status.PaidMinor);
        RemainingText = MoneyText.Format(status.RemainingMinor);
        HasChange = status.ChangeMinor > 0;
        ChangeText = MoneyText.Format(status.ChangeMinor);
        IsComplete = status.IsComplete;
    }

    [RelayCommand]
    private void ChooseMethod(string key)
    {
        // A null key falls back to cash; the reference is cleared because it belonged to the
        // previous method.
        MethodKey = key ?? "cash";
        Reference = "";
        PayMessage = "";
    }

    [RelayCommand]
    private void AddPayment()
    {
        if (_order is null) return;
        if (!decimal.TryParse(AmountText.Trim(), System.Globalization.NumberStyles.Number, Inv, out var amount)
            || amount <= 0m)
        {
            PayMessage = "Type the amount.";
            return;
        }
        var amountMinor = MinorUnits.ToMinor(amount);
        // Unknown keys count as cash, which carries no provider or reference.
        var entry = MethodKey switch
        {
            "mobile" => new PaymentEntry(PaymentMethod.MobileMoney, amountMinor, SelectedProvider, Reference.Trim()),
            "card" => new PaymentEntry(PaymentMethod.Card, amountMinor, null, Reference.Trim()),
            _ => new PaymentEntry(PaymentMethod.Cash, amountMinor, null, null),
        };
        // Tender.Check tests the new tender against the payable total and those already taken; a
        // non-null result is the message to show.
        var problem = Tender.Check(Bill().PayableMinor, _payments, entry);
        if (problem is not null)
        {
            PayMessage = problem;
            return;
        }
        _payments.Add(entry);
        // The row keeps its index in _payments so RemovePayment can find the same tender.
        PaymentRows.Add(new PaymentRow(_payments.Count - 1, MethodKey switch
        {
            "mobile" => "Mobile money " + SelectedProvider,
            "card" => "Card",
            _ => "Cash",
        }, MoneyText.Format(entry.AmountMinor)));
        PayMessage = "";
        Reference = "";
        Recompute();
        ResetAmount();
    }

    [RelayCommand]
    private void RemovePayment(PaymentRow row)
    {
        if (row is null || row.Index < 0 || row.Index >= _payments.Count) return;
        _payments.RemoveAt(row.Index);
        // Rows are rebuilt so indexes stay in step: removing the first of three leaves tenders
        // numbered 0 and 1.
        PaymentRows.Clear();
        for (var i = 0; i < _payments.Count; i++)
        {
            PaymentRows.Add(new PaymentRow(i, _payments[i].Method switch
            {
                PaymentMethod.MobileMoney => "Mobile money " + _payments[i].Provider,
                PaymentMethod.Card => "Card",
                _ => "Cash",
            }, MoneyText.Format(_payments[i].AmountMinor)));
        }
        Recompute();
        ResetAmount();
    }

    /// <summary>
    /// The command is enabled by IsComplete, which Recompute sets when the tenders cover the bill.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsComplete))]
    private async Task TakePaymentAsync()
    {
        // The busy flag stops a second tap from settling twice; it is reset in the finally block.
        if (_order is null || Shift.Current is null || _busy) return;
        _busy = true;
        try
        {
            var state = await _state.GetAsync();
            // Settles with the same lines, policy and tip the quote used, a copy of the tenders,
            // the open shift and the catalogue version.
            var outcome = await _desk.SettleAsync(_order.OrderId, _payLines, _policy, TipMinor,
                _payments.ToList(), Shift.Current.ShiftId, state.CatalogueVersion, Me);
            if (!outcome.Ok)
            {
                PayMessage = outcome.Problem ?? "The payment was not saved.";
                return;
            }
            var sale = outcome.Sale!;
            // The headline total includes the tip.
            DoneTitle = "Paid  " + MoneyText.Format(sale.Totals.TotalMinor + sale.TipMinor);
            DoneDetail = "Receipt " + sale.ReceiptNo
                + (sale.ChangeMinor > 0 ? "   ·   Change " + MoneyText.Format(sale.ChangeMinor) : "");
            _doneSale = sale;
            // A failed layout only blanks the on-screen receipt; the sale is already saved.
            try
            {
                var lines = await _receipts.LayoutAsync(sale, _tillName, reprint: false);
                DoneReceipt = string.Join("\n", lines.Select(l => l.Text));
            }
            catch (Exception) { DoneReceipt = ""; }
            // A printer failure still moves on to Done, and the message says the receipt can be
            // printed again.
            var printed = await _receipts.PrintSaleAsync(sale, _tillName, reprint: false);
            PrintStatus = printed.Ok ? "Receipt printed." : printed.Message + " The receipt is saved; it can be printed again.";
            Stage = FloorStage.Done;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HubUnavailableException)
        {
            PayMessage = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    [RelayCommand]
    private async Task PrintAgainAsync()
    {
        // Reprinting is possible only after a sale finished on this screen, and it marks the
        // receipt as a reprint.
        if (_doneSale is null) return;
        PrintStatus = "Printing...";
        var result = await _receipts.PrintSaleAsync(_doneSale, _tillName, reprint: true);
        PrintStatus = result.Ok ? "Receipt printed." : result.Message;
    }
}
