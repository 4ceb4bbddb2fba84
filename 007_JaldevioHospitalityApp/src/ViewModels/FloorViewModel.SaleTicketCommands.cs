/*
 * Runs the floor screen's command actions on the active sale: opening tables and tabs, changing
 * lines, guests, notes and discounts, voiding, comping and cancelling, taking card and other
 * payments, room charges, splits, reprints and admin navigation. Most commands change the shared
 * sale draft in _sale, then call Resync or LoadFloorAsync so bound rows and totals follow. Loss
 * actions also record a count in _counters against the business day taken from the open service's
 * clock. Screen state moves through OrderView and Overlay. Payment runs in order: StartPay,
 * ChooseMethod, AddPayment once per method, then TakePayment, which can only run while IsComplete
 * holds.
 */
using System.Globalization;
using System.IO;
using Jaldevio.Hospitality.Contracts;
using Microsoft.Win32;
using Jaldevio.Hospitality.Data;
using Jaldevio.Hospitality.Hardware;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class FloorViewModel : ObservableObject
{
    /// <summary>
    /// HasPayScope is derived from the pay scope text, so its change is raised here to keep
    /// bindings on it current.
    /// </summary>
    partial void OnPayScopeTextChanged(string value) => OnPropertyChanged(nameof(HasPayScope));

    /// <summary>
    /// Every edit to the move search text rebuilds the move list at once.
    /// </summary>
    partial void OnMoveSearchChanged(string value) => RebuildMove();
    [RelayCommand] public void PickSection(ChipRow r) => MoveSection = r.Zone;
    /// <summary>
    /// A null row, or a tile with no BasedOnTableId, does nothing; otherwise the jump targets that
    /// table as Occupied.
    /// </summary>
    [RelayCommand] private async Task SelectTileAsync(TileRow? r) { if (r?.BasedOnTableId is not null) await JumpToTableAsync(r.BasedOnTableId, TableStatus.Occupied); }
    /// <summary>
    /// Tab rows jump to their table id with Free status, unlike tiles, which use Occupied.
    /// </summary>
    [RelayCommand] private async Task SelectTabAsync(TabRow? r) { if (r?.Table.Id is { } tid) await JumpToTableAsync(tid, TableStatus.Free); }
    [RelayCommand] private void CloseOrderPanel() => OrderView = OrderView.Hidden;
    /// <summary>
    /// StartTab and StartTakeaway both start an unnamed table and differ only in the default label
    /// passed.
    /// </summary>
    [RelayCommand] private void StartTab() => StartTable(null, "New tab");
    [RelayCommand] private void StartTakeaway() => StartTable(null, "Take-out");
    [RelayCommand] private void BackToBoard() => OrderView = OrderView.Floor;
    /// <summary>
    /// A blank composer name aborts. If _newTabId is already set, the table is renamed and the
    /// visible tab's record is replaced with a `with` copy, so the new name shows without a reload.
    /// Otherwise a new order starts under the typed name, DineIn under table service and TakeAway
    /// otherwise, and its form opens. The view is switched before the floor reloads.
    /// </summary>
    [RelayCommand] private async Task ConfirmNewTabAsync() { if (string.IsNullOrWhiteSpace(ComposerName)) return; var s = _svc.Open!; if (_newTabId is { } existing) { _tables.Rename(new TableCode(existing), ComposerName); if (VisibleTab is { Table: var t } && t.Id == existing) VisibleTab.Table = t with { Name = ComposerName }; } else { var orderType = IsTableService ? OrderType.DineIn : OrderType.TakeAway; var t = s.Orders.Start(new TableCode(ComposerName!), WithPrice(orderType)); OpenForm(new OrderTicket(t), VisibleTab?.Table.Id); } OrderView = IsTableService ? OrderView.Order : OrderView.Form; await LoadFloorAsync(); }
    /// <summary>
    /// The dining-room menu is chosen only for a dine-in ticket that is not replacing an order;
    /// every other case gets the takeaway menu for the zoned current time. The import finishes
    /// before the catalogue refreshes.
    /// </summary>
    [RelayCommand] private async Task ShowMoreMenuAsync() { var menu = _menus.MenuFor(_sale.Ticket.OrderType == OrderType.DineIn && !IsReplacingOrder ? MenuScheduler.DiningRoom : MenuScheduler.Takeaway, ZonedNow()); await _menus.ImportFullMenuAsync(menu); await RefreshCatalogueAsync(); }
    [RelayCommand] private async Task AddItemAsync(ProductRow? row) { if (row is not null) await AddProductAsync((ProductId)row.ProductId); }
    /// <summary>
    /// The new quantity is the row's quantity plus one here and minus one in LessAsync, e.g. 2
    /// becomes 3 or 1; ChangeQtyAsync decides what a result of 0 means.
    /// </summary>
    [RelayCommand] private async Task MoreAsync(OrderLineRow? row) { if (row is not null) await ChangeQtyAsync(row.Number, row.Qty + 1); }
    [RelayCommand] private async Task LessAsync(OrderLineRow? row) { if (row is not null) await ChangeQtyAsync(row.Number, row.Qty - 1); }
    /// <summary>
    /// Guest count moves by one step, then Resync pushes it to the bindings.
    /// </summary>
    [RelayCommand] private async Task MoreGuestsAsync() { _sale.AdjustGuests(1); await Resync(); }
    [RelayCommand] private async Task FewerGuestsAsync() { _sale.AdjustGuests(-1); await Resync(); }
    // "Send to kitchen" — re-saves a sent ticket, prints only the new lines.
    [RelayCommand] private async Task SendAsync() { if (ResendCommand.CanExecute(null)) await ResendCommand.ExecuteAsync(null); }
    [RelayCommand] private async Task BillAsync() { await AskBillOptionsAsync(); }

    // ------------------------------------------------------------------
    // Row-action panel — one panel that changes shape with its target.
    // ------------------------------------------------------------------

    /// <summary>Void the line: remove from the ticket, count the loss, clear the method.</summary>
    [RelayCommand] private async Task VoidLineAsync(OrderLineRow? row)
    {
        // Order matters: the line is removed first, so the text added to VoidedDrinks carries the
        // ticket total read after the removal. Resync runs last.
        if (row is null) return;
        _sale.RemoveLine(row.Number);
        _counters.Voided(BusinessDay(_svc.Open!.Clock.UtcNow));
        VoidedDrinks.Add($"{row.Product.Name} · {Money(_sale.Ticket.Total)}");
        Gone.Add(row);
        await Resync();
    }

    /// <summary>Comp the line: a freebie — it leaves the cheque, is added to stock, never re-ordered.</summary>
    [RelayCommand] private async Task CompLineAsync(OrderLineRow? row)
    {
        if (row is null) return;
        _sale.CompLine(row.Number);
        _counters.Comped(BusinessDay(_svc.Open!.Clock.UtcNow));
        Gone.Add(row);
        // Any earlier SoldOut entry for this product is removed first, so this path leaves one
        // entry per product id.
        SoldOut.Remove(SoldOut.FirstOrDefault(x => x.ProductId == row.ProductId));
        // The SKU is the first two letters of the name in upper case; Math.Min keeps short names
        // in range, e.g. "Tea" gives "TE" and "X" gives "X". The tile has a price of 0.
        SoldOut.Add(new TileRow(new Product(row.ProductId, new Sku(row.Product.Name[..Math.Min(2, row.Product.Name.Length)].ToUpper()), row.Product.Name, ProductCategory.Other, Jaldevio.Hospitality.Core.BusinessType.Custom, 0, TaxClass.Standard, IsAvailable: true), $"{row.Product.Name} · freebie (in stock)"));
        // If comping emptied the ticket, the whole order is cancelled and the view returns to the
        // floor; the early return skips Resync.
        if (_sale.Ticket.Lines.Count == 0) { await CancelOrderAsync(); OrderView = OrderView.Floor; return; }
        await Resync();
    }

    /// <summary>Cancel the whole order (server voiding a tab): drops the table back to free. Needs a selected line/sale.</summary>
    [RelayCommand] private async Task CancelOrderAsync()
    {
        // A void is counted only when money was owed; a zero-total order is just discarded.
        if (_sale.Ticket.Total > 0) _counters.Voided(BusinessDay(_svc.Open!.Clock.UtcNow));
        await DiscardSaleAsync();
    }

    /// <summary>Write off the whole tab: the money is forfeited to loss, the table frees. Needs a cashier sign-off.</summary>
    [RelayCommand] private async Task WriteOffAsync()
    {
        // The PIN sign-off is asked for only when the total is above zero; a refused PIN leaves
        // the sale untouched.
        if (_sale.Ticket.Total > 0 && !ConfirmVoidPin(_sale.Ticket.Total))
            return;
        if (_sale.Ticket.Total > 0) _counters.Voided(BusinessDay(_svc.Open!.Clock.UtcNow));
        await DiscardSaleAsync();
    }

    // --- Card terminal portion ------------------------------------------
    [RelayCommand] private async Task ConfirmApprovalAsync()
    {
        // Without an approval code, nothing is sent and the pay panel stays shown.
        if (string.IsNullOrWhiteSpace(CardApprovalCode)) { SetStatus("Enter the approval code to continue.", showPay: true); return; }
        // The Hardware:PinPad setting picks the path: with an address, a TCP pin pad confirms the
        // sale; with none, the in-process card gateway approves it.
        var pinPadAddress = _svc.Configuration["Hardware:PinPad"] ?? null;
        var request = CardTerminalRequest.ForSale(_sale.Ticket.Total, CardApprovalCode, CardApprovalReference, _sale.Ticket.Number);
        if (!string.IsNullOrWhiteSpace(pinPadAddress))
        {
            var pinPad = new TcpPinPad(pinPadAddress);
            SetStatus($"Waiting for the {pinPad.Terminal.Name} to confirm…");
            var result = await pinPad.SubmitAsync(request);
            // Any outcome other than Approved stops here with _card unchanged and no Resync.
            if (result.Outcome != CardTerminalOutcome.Approved) { SetStatus($"Not approved: {result.Message}"); return; }
            // The terminal's approval code and reference overwrite the typed values, so the screen
            // and the sale hold what the terminal returned.
            _card = result.Terminal; CardApprovalCode = _card.ApprovalCode; CardApprovalReference = _card.Reference;
            _sale.AttachCardTransaction(_card);
            SetStatus($"{_card.CardScheme} {_card.MaskedPan} · approved {_card.ApprovalCode}.");
        }
        else
        {
            _card = PaymentGateways.Card.Approve(request);
            _sale.AttachCardTransaction(_card);
            SetStatus($"{_card.CardScheme} {_card.MaskedPan} · approved {_card.ApprovalCode}.");
        }
        await Resync();
    }
    [RelayCommand] private async Task StartPayAsync()
    {
        // The guest name is copied only when one was typed. Covers are recorded for the business
        // day before the pay prompt opens.
        if (!string.IsNullOrWhiteSpace(ComposerName)) _sale.SetGuestName(ComposerName);
        _counters.SetCovers(BusinessDay(_svc.Open!.Clock.UtcNow), _sale.Guests);
        if (PosPromptCommand.CanExecute(null)) await PosPromptCommand.ExecuteAsync(null);
    }
    /// <summary>
    /// A positive Outstanding caps the amount to settle at the payable amount, e.g. payable 40 with
    /// Outstanding 25 gives 25, and Outstanding 60 gives 40. Blank, unparsable or non-positive
    /// input leaves it null, which means the full payable amount. Parsing uses the current culture.
    /// </summary>
    [RelayCommand] private void ChooseMethod(string method) { OutstandingToSettle = !string.IsNullOrWhiteSpace(Outstanding) && decimal.TryParse(Outstanding, out var amt) && amt > 0 ? Math.Min(PayableAmount, amt) : null; PayMethod = method; }
    [RelayCommand] private void AddPayment()
    {
        var amount = OutstandingToSettle ?? PayableAmount;
        if (string.IsNullOrWhiteSpace(PayMethod) || amount <= 0) { SetStatus("Choose a payment method, enter the amount, then print the bill."); return; }
        // Card payments need a transaction already captured by ConfirmApprovalAsync.
        if (IsCardPayMethod(PayMethod) && _card is null) { SetStatus("A card sale must be captured by the connected terminal before recording payment."); return; }
        // Voucher methods take their reference from the Outstanding field, so it must not be
        // blank.
        if (IsVoucherPayMethod(PayMethod) && string.IsNullOrWhiteSpace(Outstanding)) { SetStatus($"Enter the {PayMethod} voucher or account reference in Outstanding."); return; }
        // Readiness is read before the payment is added, so a debt is recorded only when the sale
        // was already fully allocated.
        var wasComplete = _sale.IsReady;
        _counters.RecordDeposit(BusinessDay(_svc.Open!.Clock.UtcNow), amount, DepositMethodCode(PayMethod));
        _ = ReprintAfterPaymentAsync();
        _sale.TryAddPayment(Method(PayMethod), amount);
        // The pattern both checks that the settled amount is positive and binds it to outstanding.
        if (wasComplete && OutstandingToSettle is > 0 and var outstanding) RecordOutstandingDebt(PayMethod, outstanding);
        // Reset so the next payment defaults to the full payable amount.
        OutstandingToSettle = null;
        // Resync is not awaited; the status line is computed straight away from the sale's current
        // state.
        _ = Resync(); SetStatus(_sale.IsReady ? "Full amount allocated. The bill can now be closed." : $"{Money(PayableAmount)} left to allocate.");
    }
    /// <summary>
    /// A null row removes nothing but still refreshes; the status clears once no payments are left.
    /// </summary>
    [RelayCommand] private void RemovePayment(PaymentRow? row) { if (row is not null) _sale.RemovePayment(row.Number); NotifyAll(); SetStatus(Allocated.Count == 0 ? string.Empty : $"{Money(PayableAmount)} left to allocate."); }
    [RelayCommand(CanExecute = nameof(IsComplete))] private async Task TakePaymentAsync()
    {
        // With no composer name, the table name, or an empty string, becomes the guest name.
        if (string.IsNullOrWhiteSpace(ComposerName)) _sale.SetGuestName(TableName ?? string.Empty);
        // Without table service the sale is always paid as TakeAway. With it, the tuple's first
        // element is DineIn, so the result is ReturnOrderType when set and DineIn otherwise.
        OrderType paidAs = IsTableService ? (OrderType.DineIn, ReturnOrderType) switch { (OrderType.TakeAway, _) => OrderType.TakeAway, (OrderType.Room, _) => OrderType.Room, (_, { } to) => to, _ => OrderType.DineIn } : OrderType.TakeAway;
        // Steps run in order: finalise, back to the floor, open the receipt, reprint any pending
        // folio, then start split checkout as the computed order type.
        await FinaliseSaleAsync();
        OrderView = OrderView.Floor;
        BeginReceipt("Use the Shown bill button in the sales tray to send the selected order bill again.", phaseToConfirm: false);
        if (ReprintFolio is { } folio) await ReprintAfterPaymentAsync(folio);
        await StartSplitCheckoutAsync(paidAs);
    }
    /// <summary>
    /// Runs only when a last sale exists. It opens a pay prompt built from a copy of its folio
    /// marked not printed, its lines and payments, the locale and a pay link made from the folio.
    /// </summary>
    [RelayCommand] private async Task PrintAgainAsync() { if (LastSale is { } s) await PosPromptCommand.ExecuteAsync(new PosPrompt("Pay", "Choose a payment method before printing and recording this cheque.", new(DateTimeOffset.UtcNow, s.Folio with { Printed = false }, s.Lines, s.Payments, Locale, QrLink.ToPayUrl(Dynamic, s.Folio), "POINT" + new string('.', 42) + "TAP TO PAY", LocalPlace, true))); }
    /// <summary>
    /// Clears selection, receipt phase, new-order mode and any replacement order before reloading
    /// the floor.
    /// </summary>
    [RelayCommand] private async Task FinishAsync() { SelectedSale = null; OrderView = OrderView.Floor; ReceiptPhaseToConfirm = false; SetNewOrderMode(false); DiscardReplacementOrder(); await LoadFloorAsync(); }

    [RelayCommand]
    private void AddQuickNote(string? text)
    {
        // Blank notes are ignored; saving runs in the background.
        if (string.IsNullOrWhiteSpace(text)) return;
        _sale.AppendNote(text);
        _ = SaveNoteAsync();
    }

    [RelayCommand]
    private async Task SaveNoteAsync()
    {
        await SyncGuestDetailsAsync();
        SetStatus("Order details saved.");
    }

    private async Task SyncGuestDetailsAsync()
    {
        // Null composer fields are written as empty strings, which clears the stored name and
        // phone.
        _sale.SetGuestName(ComposerName ?? string.Empty);
        _sale.SetGuestPhone(ComposerPhone ?? string.Empty);
        // The sales store is updated only for tickets that already have a transaction id; unsaved
        // drafts change only in memory.
        if (_sale.Ticket.TransactionId is { } id) _svc.Sales.SyncGuestDetails(id, _sale.Ticket);
        await Resync();
    }

    /// <summary>
    /// Clearing the PIN and the unlock flag makes the admin overlay ask again each time; the draft
    /// and receipt panels close first. OpenManage does the same.
    /// </summary>
    [RelayCommand] private void StaffPins()   { AdminPin = null; _adminPinUnlocked = false; IsDraftOpen = false; IsReceiptOpen = false; Overlay = Overlay.Admin; SetStatus("Security and staff controls."); }
    /// <summary>
    /// Each admin tool opens from its view type and a title.
    /// </summary>
    [RelayCommand] private void OpenSettings() { OpenAdminTool(typeof(SettingsView), "Settings"); }
    [RelayCommand] private void OpenSetup() { OpenAdminTool(typeof(SetupView), "Guided setup"); }
    [RelayCommand] private void OpenKitchen() { OpenAdminTool(typeof(KitchenView), "Kitchen boards"); }
    [RelayCommand] private void OpenFrontDesk() { OpenAdminTool(typeof(FrontDeskView), "Front desk"); }
    [RelayCommand] private void OpenHub() { OpenAdminTool(typeof(HubView), "Remote reports"); }
    [RelayCommand] private void OpenRoomSetup() { OpenAdminTool(typeof(RoomSetupView), "Rooms, folios & rates"); }
    [RelayCommand] private void OpenStock()   { OpenAdminTool(typeof(StockView), "Stock & vouchers"); }
    [RelayCommand] private void OpenSales()   { OpenAdminTool(typeof(SalesView), "Sales"); }
    [RelayCommand]
    private void AddTable()
    {
        // The floor reload after adding a table runs without being awaited.
        _tables.Create();
        _ = LoadFloorAsync();
        SetStatus("New table added ⚙");
    }
    [RelayCommand] private void OpenManage()  { AdminPin = null; _adminPinUnlocked = false; IsDraftOpen = false; IsReceiptOpen = false; Overlay = Overlay.Admin; SetStatus("Security and staff controls."); }
    [RelayCommand] private void CloseManage() => Overlay = Overlay.None;

    /// <summary>End the shift: empty the receipt draft and return to the sign-in screen.</summary>
    [RelayCommand]
    private void SignOut()
    {
        // Sign-out replaces the draft with a fresh ticket numbered 1 under the current till
        // prefix, refreshes, increments SaleEpoch, then returns to sign-in and resets the
        // greeting.
        CloseStartup();
        _sale.Start(new OrderTicket(new Jaldevio.Hospitality.Core.Transaction(new Sku(_svc.Tills.Current.Prefix), new Jaldevio.Hospitality.Core.FolioNumber(1))));
        NotifyAll();
        SaleEpoch++;
        StartSignIn();
        GreetingMode.Reset();
    }
    [RelayCommand] private void ToggleMenu()  => IsMenuOpen = !IsMenuOpen;

    // ------------------------------------------------------------------
    // Notes — a line note, the order note, and quick pills.
    // ------------------------------------------------------------------

    [RelayCommand]
    private void OpenNote(OrderLineRow? row)
    {
        if (row is null) return;
        SelectedSale = row;
        // For products that ask for a name, the line note is edited in the name field; other
        // products start with an empty composer.
        ComposerName = row.Product.AskForName ? row.Note : null;
        ComposerPhone = null;
        Overlay = Overlay.Note;
        SetStatus(row.Product.AskForName
            ? $"Edit the {row.Product.Name} name · empty to clear it"
            : $"Edit the {row.Product.Name} note · empty to clear it");
    }

    [RelayCommand]
    private void ClearNote()
    {
        // The note is cleared only when a line is selected; the overlay closes either way.
        if (SelectedSale is { } row) { _sale.SetItemNote(row.Number, string.Empty); ComposerName = null; Resync(); }
        Overlay = Overlay.None;
    }

    // ------------------------------------------------------------------
    // Discounts — a per-line money change, not a voucher.
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task OpenDiscountAsync(OrderLineRow? row)
    {
        if (row is null) return;
        SelectedSale = row;
        // Locked lines are refused and the menu opens instead of the discount panel.
        if (row.IsLocked)
        {
            SetStatus("Only the server who rung the line makes change to it.");
            IsMenuOpen = true;
            return;
        }
        OrderView = OrderView.Panel;
        ActiveDiscountMenu = false;
        IsMenuOpen = false;
        SetStatus(row.Discount > 0
            ? $"{row.Product.Name} is {Percent(row.DiscountPercent)} off · type a new %, or Reset"
            : $"What % off {row.Product.Name}?");
    }

    [RelayCommand]
    private void UseDiscountPreset(decimal percent)
    {
        if (SelectedSale is not { } row) return;
        // The preset is formatted with Percent and then parsed back by ApplyDiscountAsync, so
        // presets pass the same validation as typed input.
        DiscountInput = Percent(percent);
        _ = ApplyDiscountAsync();
    }

    [RelayCommand]
    private async Task RemoveDiscountAsync()
    {
        if (SelectedSale is not { } row) return;
        // Setting the percentage to 0 through RunLockedAsync is how the discount is removed.
        await RunLockedAsync(row, () => _sale.SetDiscount(row.Number, 0));
        DiscountInput = null;
        SetStatus($"{row.Product.Name} discount removed.");
        await Resync();
    }

    [RelayCommand]
    private async Task ApplyDiscountAsync()
    {
        if (SelectedSale is not { } row) return;
        // A trailing % is dropped and parsing uses the invariant culture, so "12.5%" gives 12.5. A
        // comma is read as a thousands separator, so "12,5" gives 125 and is rejected. Both 0 and
        // 100 are accepted.
        var raw = (DiscountInput ?? string.Empty).Trim().TrimEnd('%');
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var percent) || percent is < 0 or > 100)
        {
            SetStatus("Enter a discount from 0% to 100% ✋");
            return;
        }
        await RunLockedAsync(row, () => _sale.SetDiscount(row.Number, percent));
        DiscountInput = null;
        // After applying, the selection clears and the view returns to the floor.
        SelectedSale = null;
        OrderView = OrderView.Floor;
        SetStatus($"{row.Product.Name} now {(percent == 0 ? "full price" : Percent(percent) + " off")}.");
        await Resync();
        // The order history prints to the first order printer role, when one exists.
        if (AppPrinters.OrderRoles.FirstOrDefault() is { } role)
            _ = PrintOrderHistoryAsync(role);
    }

    // ------------------------------------------------------------------
    // Receipt preview → bill → print preview chain.
    // ------------------------------------------------------------------

    [RelayCommand]
    private async Task PrintBillAsync()
    {
        if (BillCommand.CanExecute(null)) await BillCommand.ExecuteAsync(null);
    }

    /// <summary>Re-send the bill already on screen — for when no printer responded last time.</summary>
    [RelayCommand]
    private async Task PrintShownBillAsync()
    {
        // A null _paying means no bill is on screen.
        if (_paying is null) { SetStatus("No bill on screen to re-send."); return; }
        BeginReceipt("Re-sending the shown bill to its table printer.", phaseToConfirm: false);
        await PrintPrebillAsync(Check());
        SetStatus("Shown bill sent again ✓ (if it didn't print, the kitchen printer didn't answer ✋)");
    }

    [RelayCommand]
    private async Task OpenRoomAsync()
    {
        // Room commands stop unless the room-post check passes.
        if (!ConfirmRoomPostForAvailableRoom()) return;
        // The selected sale counts as a room sale only when the draft's order type is Room.
        var roomSale = GuestOrders.Ticket.OrderType == OrderType.Room ? SelectedSale : null;
        if (roomSale is not null)
        {
            // Room visibility is a pure view: carry on on the selected Room tab (resumed or
            // freshly started) with no Resync, so the ticket draft survives and the same bill,
            // QR code and webhook listener stay alive until the guest actually pays or closes.
            SelectedSale = roomSale;
            OrderView = OrderView.Order;
            IsWaiterSalesOpen = false; IsSplitOpen = false;
            BeginReceipt("The bill is ready to re-send.", phaseToConfirm: false);
            if (!IsReplacingOrder)
            {
                Overlay = Overlay.Payment;
                // Stat-only reopen: the order draft (GuestOrders) is not reloaded here, so
                // typed-but-unsent order lines survive.
                RefreshControlStats();
                SetStatus($"Order added to Room {Room} ✋");
            }
        }
        else
        {
            // With no room sale selected, a new table labelled "Room post" starts instead.
            StartTable(null, "Room post");
            OrderView = IsTableService ? OrderView.Order : OrderView.Form;
            await LoadFloorAsync();
        }
    }

    [RelayCommand]
    private async Task ChargeRoomAsync()
    {
        if (!ConfirmRoomPostForAvailableRoom()) return;
        var roomSale = GuestOrders.Ticket.OrderType == OrderType.Room ? SelectedSale : null;
        if (roomSale is not null)
        {
            // Finalise the selected Room tab's bill in place — no Resync, so the ticket draft survives.
            SelectedSale = roomSale;
            OrderView = OrderView.Order;
            await FinaliseSaleAsync();
        }
        else
        {
            // Without a selected room sale, the whole ticket total is booked as a room payment
            // before TakePayment runs.
            _sale.TryAddPayment(PaymentMethod.Room, _sale.Ticket.Total);
            await TakePaymentCommand.ExecuteAsync(null);
            OrderView = OrderView.Floor;
        }
        // The room receipt prints only when the first order printer role exists and is not empty.
        if (AppPrinters.OrderRoles.FirstOrDefault() is { Length: > 0 } role)
            _ = PrintRoomReceiptAsync(role);
        SetStatus($"Charged to Room {Room} ✋");
    }

    [RelayCommand]
    private async Task OpenSplitAsync()
    {
        // With nothing selected, the resume callback, if one is set, runs first to pick up a
        // recent sale.
        if (SelectedSale is null && ResumeRecentAsync is { } resume) await resume();
        // The split opens only when a sale is selected, the draft has lines and no other panel or
        // report is open.
        if (SelectedSale?.Ticket is null || GuestOrders.Ticket.Lines.Count == 0 || IsReceiptOpen || IsBillOpen
            || IsWaiterSalesOpen || IsMenuOpen || IsImportReportOpen || IsDraftReportOpen)
            return;
        // Clear the peeked room and folio so a split on an unrelated tab cannot repost to an earlier Room.
        _peekedLinkedRoom = null;
        _peekedFolio = null;
        IsSplitOpen = true;
        await LoadTransactionsAsync();
        // Transactions load before split checkout starts at the service clock's current time.
        await StartSplitCheckoutAsync(_svc.Open!.Clock.UtcNow);
    }
}
