using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Hub;
using Jaldevio.Hospitality.Sync;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>The board and the open order: what the rest of the floor reads and calls.</summary>
public sealed partial class FloorViewModel : ObservableObject
{
    /// <summary>An empty pay scope: the payment is for the whole order.</summary>
    private const string WholeOrderScope = "";

    /// <summary>
    /// The board is re-read every 10 seconds while it is showing.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly List<PaymentEntry> _payments = new();
    /// <summary>
    /// A zero service charge applies until StartAsync loads the real policy.
    /// </summary>
    private ServiceChargePolicy _policy = new(0);
    private HashSet<Guid> _nightItems = new();
    private int _draftGuests = 1;
    private string _tillName = "";
    private List<TileRow> _allTables = new();

    public FloorViewModel(DiningDesk desk, ICatalogueStore catalogue, ICashierStore people, ISyncStateStore state,
        IDeviceStore device, SignInService signIn, TicketPrinting tickets, ReceiptPrinting receipts,
        DiningSettings dining, ITillSyncService sync, TillSession session, Navigator nav, DeskHandoff handoff,
        IRoomSetupStore rooms, RoomChargeDesk roomCharge, ShiftViewModel shift, ReturnViewModel returns)
    {
        _desk = desk;
        _catalogue = catalogue;
        _people = people;
        _state = state;
        _device = device;
        _signIn = signIn;
        _tickets = tickets;
        _receipts = receipts;
        _dining = dining;
        _sync = sync;
        _session = session;
        _nav = nav;
        _handoff = handoff;
        _rooms = rooms;
        _roomCharge = roomCharge;
        Shift = shift;
        // The return overlay refunds from the same drawer the shift overlay counts.
        Return = returns;
        Return.Bind(shift);
        Return.ReturnSaved += () => _ = Shift.RefreshDrawerAsync(true);
        WirePane();
        _sync.Changed += OnSyncChanged;
        SyncLine = _sync.Latest.Message;
        // The board is read again on each tick while nothing is being edited over it.
        _timer.Tick += async (_, _) => { if (Stage == FloorStage.Board && !_busy) await RefreshAsync(true); };
        // Not awaited. StartAsync handles an unreachable hub itself and starts the timer
        // afterwards.
        _ = StartAsync();
    }

    public ShiftViewModel Shift { get; }
    public ReturnViewModel Return { get; }
    public PinEntry Pin { get; } = new();

    public ObservableCollection<TileRow> Tables { get; } = new();
    public ObservableCollection<TabRow> Tabs { get; } = new();
    public ObservableCollection<ChipRow> Sections { get; } = new();
    public ObservableCollection<ProductRow> Results { get; } = new();
    public ObservableCollection<OrderLineRow> Lines { get; } = new();
    public ObservableCollection<ChipRow> SeatChips { get; } = new();
    public ObservableCollection<TileRow> FreeTables { get; } = new();
    public ObservableCollection<ChipRow> MoveSections { get; } = new();
    public ObservableCollection<SplitItemRow> SplitItems { get; } = new();
    public ObservableCollection<SeatPickRow> SplitSeats { get; } = new();
    public ObservableCollection<RoomGuestRow> RoomGuests { get; } = new();
    public ObservableCollection<CashierRecord> Approvers { get; } = new();
    public ObservableCollection<string> Reasons { get; } = new();
    public ObservableCollection<ReasonChoice> ReasonChoices { get; } = new();
    public ObservableCollection<PaymentRow> PaymentRows { get; } = new();
    public IReadOnlyList<string> Providers => MobileProviders.All;

    /// <summary>The person signed in at this till; the floor is reached only after sign-in.</summary>
    private Actor Me => new(_session.Person!.UserId, _session.Person.DisplayName);

    private bool IsManager => TillRoles.CanManageStaffPins(_session.Role);

    public bool IsBoard => Stage == FloorStage.Board;
    public bool IsNewTab => Stage == FloorStage.NewTab;
    public bool IsApprove => Stage == FloorStage.Approve;
    public bool IsPay => Stage == FloorStage.Pay;
    public bool IsDone => Stage == FloorStage.Done;

    /// <summary>Any step that is drawn over the board.</summary>
    public bool IsOverlay => Stage != FloorStage.Board;

    public bool HasNoOrder => !HasOrder;
    public bool HasInHouse => InHouseText.Length > 0;
    public string ServiceLabel => ShowTip ? "Service and tip" : "Service charge";

    public bool IsCash => MethodKey == "cash";
    public bool IsMobile => MethodKey == "mobile";
    public bool IsCard => MethodKey == "card";
    public bool NeedsReference => MethodKey != "cash";
    public string MethodLabel => MethodKey switch
    {
        "mobile" => "Transaction ID from the message",
        "card" => "Approval code from the card slip",
        _ => "Cash",
    };

    private async Task StartAsync()
    {
        try
        {
            await Shift.LoadAsync();
            // A till with no device record shows an empty name.
            _tillName = (await _device.GetAsync())?.TillName ?? "";
            _policy = await _dining.GetServiceChargeAsync();
            // Read once as the floor opens: guests arrive and leave through the front desk, and
            // coming back from there makes a new floor.
            var guests = await _roomCharge.GuestsAsync("");
            // No rooms gives empty text, which hides the in-house line through HasInHouse.
            InHouseText = guests.Count == 0 ? "" : guests.Count == 1 ? "1 room in house" : $"{guests.Count} rooms in house";
            await RefreshAsync(false);
        }
        catch (HubUnavailableException)
        {
            Notice = "Cannot reach the main till. What is shown may be out of date.";
        }
        // Started even when the hub was unreachable, so the board keeps trying on each tick.
        _timer.Start();
    }

    /// <summary>
    /// Reads the board again. With <paramref name="keepOrder"/> the open order (or the table
    /// being started) stays on screen, read fresh; otherwise the order pane closes.
    /// </summary>
    private async Task RefreshAsync(bool keepOrder = false)
    {
        try
        {
            var board = await _desk.BoardAsync();
            // One clock reading for every tile and tab, so their ages agree.
            var now = DateTimeOffset.Now;
            _allTables = board.Tables.Select(t => TileRow.From(t, now)).ToList();
            ShowTables();

            Fill(Tabs, board.Tabs.Select(c => TabRow.From(c, now)).ToList());
            HasTabs = Tabs.Count > 0;
            var free = _allTables.Count(t => t.StateKey == nameof(TableState.Free));
            // For example, 3 free tables, 5 in use and 2 tabs give "3 free  ·  5 in use  ·  2
            // tab(s)". An empty board shows nothing.
            BoardSummary = _allTables.Count == 0 && Tabs.Count == 0
                ? ""
                : $"{free} free  ·  {_allTables.Count - free} in use  ·  {Tabs.Count} tab(s)";

            if (!keepOrder) CloseOrder();
            else if (_order is { } open)
            {
                var fresh = await _desk.GetAsync(open.OrderId);
                // An order that is gone or finished closes the pane instead of showing stale
                // lines.
                if (fresh.Ok && fresh.Order is { IsFinished: false } order) ShowOrder(order);
                else CloseOrder();
            }
            else if (_draft is { } draft)
            {
                // Someone else may have opened the table meanwhile: show their order instead.
                var tile = _allTables.FirstOrDefault(t => t.TableId == draft.TableId);
                if (tile?.OrderId is { } taken && await _desk.GetAsync(taken) is { Ok: true, Order: { } theirs }) ShowOrder(theirs);
                else ShowDraft();
            }
        }
        catch (HubUnavailableException)
        {
            Notice = "Cannot reach the main till. What is shown may be out of date.";
        }
    }

    /// <summary>The section chips and the tables of the chosen section.</summary>
    private void ShowTables()
    {
        var sections = _allTables.Select(t => t.Section).Where(s => s.Length > 0)
            .Distinct().OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        // A filter on a section that no longer has tables falls back to all.
        if (SectionFilter.Length > 0 && !sections.Contains(SectionFilter)) SectionFilter = "";
        // Chips appear only with two or more sections. The "All" chip uses the empty key, like the
        // filter.
        Fill(Sections, sections.Count < 2 ? [] :
            [new ChipRow("", "All", SectionFilter.Length == 0), .. sections.Select(s => new ChipRow(s, s, s == SectionFilter))]);
        HasSections = Sections.Count > 0;

        var shown = _allTables.Where(t => SectionFilter.Length == 0 || t.Section == SectionFilter).ToList();
        Fill(Tables, shown);
        HasTables = Tables.Count > 0;
        // Judged on all tables, not the filtered ones, so a section filter never shows the
        // empty-floor state.
        HasNoTables = _allTables.Count == 0;
    }

    [RelayCommand]
    private void PickSection(ChipRow? chip)
    {
        // A null chip resets the filter to all sections.
        SectionFilter = chip?.Key ?? "";
        ShowTables();
    }

    /// <summary>Puts an order on the pane, with every line and what may be done with it.</summary>
    private void ShowOrder(Order order)
    {
        _order = order;
        _draft = null;
        ActiveOrderId = order.OrderId;
        HasOrder = true;
        var open = !order.IsFinished;
        OrderTitle = order.Kind == OrderKind.DineIn
            ? _allTables.FirstOrDefault(t => t.TableId == order.TableId)?.Name ?? order.Label
            : order.Label;
        OrderSubtitle = $"#{order.Number}  ·  {order.WaiterName}" + order.Kind switch
        {
            OrderKind.BarTab => "  ·  Tab",
            OrderKind.Takeaway => "  ·  Takeaway",
            _ => "",
        } + (order.Status == OrderStatus.Billed ? "  ·  Bill asked" : "");
        ShowGuests = order.Kind == OrderKind.DineIn;
        GuestsText = order.Covers == 1 ? "1 guest" : $"{order.Covers} guests";
        TotalText = MoneyText.Format(order.Totals().TotalMinor);
        CanChange = open;
        CanSend = open && order.HasPending;
        // Billing and paying both need at least one owing line on an unfinished order.
        CanBill = open && order.Owing.Any();
        CanPay = open && order.Owing.Any();
        CanCancel = open;

        // A sent line that has been settled to a sale reads "Paid". A voided line stays "Voided"
        // whatever its sale.
        Fill(Lines, order.Lines.Select(l => new OrderLineRow(
            l.LineId, l.Name, MoneyText.Quantity(l.Quantity), MoneyText.Format(l.NetMinor),
            l.Status switch
            {
                LineStatus.Pending => "Not sent",
                LineStatus.Voided => "Voided",
                _ => l.SettledSaleId is null ? "Sent" : "Paid",
            },
            l.Note ?? "", l.Status == LineStatus.Pending, l.Status == LineStatus.Sent, l.Status == LineStatus.Voided,
            l.SettledSaleId is not null, open && l.IsOwing, l.DiscountPercent,
            l.IsComp ? "On the house" : l.DiscountPercent > 0 ? $"{l.DiscountPercent.ToString("0.##", Inv)}% off" : "",
            l.Seat)).ToList());
        RebuildSeatChips(order.OrderId, order.Covers, open);
        RefreshPane();
        // The menu is prepared only when items can still be added.
        if (open) EnsureMenu();
    }

    /// <summary>A free table that was tapped: nothing is opened until the first item is added.</summary>
    private void ShowDraft()
    {
        if (_draft is not { } tile) return;
        _order = null;
        ActiveOrderId = null;
        // HasOrder is true for a draft even though no order exists yet, so the pane stays open.
        HasOrder = true;
        OrderTitle = tile.Name;
        OrderSubtitle = "New order";
        ShowGuests = true;
        GuestsText = _draftGuests == 1 ? "1 guest" : $"{_draftGuests} guests";
        TotalText = MoneyText.Format(0);
        CanChange = true;
        CanSend = CanBill = CanPay = CanCancel = false;
        Lines.Clear();
        RebuildSeatChips(tile.TableId, _draftGuests, open: true);
        RefreshPane();
        EnsureMenu();
    }

    private void CloseOrder()
    {
        _order = null;
        _draft = null;
        ActiveOrderId = null;
        HasOrder = false;
        CanChange = CanSend = CanBill = CanPay = CanCancel = false;
        OrderTitle = OrderSubtitle = TotalText = GuestsText = "";
        Lines.Clear();
        Results.Clear();
        MenuCountText = "";
        HasMoreMenu = false;
        IsMenuBrowse = false;
        // An empty id and zero covers clear the seat chips.
        RebuildSeatChips(Guid.Empty, 0, open: false);
    }

    /// <summary>
    /// Runs one desk call. Its order is shown; a refusal or a warning becomes the notice. Only
    /// one call runs at a time.
    /// </summary>
    private async Task<bool> RunAsync(Func<Task<DeskResult>> action)
    {
        // The same flag also stops the timer refresh, so a desk call and a board reload never
        // overlap.
        if (_busy)
        {
            Notice = "Please wait a moment.";
            return false;
        }
        _busy = true;
        try
        {
            var result = await action();
            if (!result.Ok)
            {
                Notice = result.Problem ?? "That could not be done.";
                return false;
            }
            // An Ok result may still carry a warning, for example a ticket that did not print.
            Notice = result.Problem ?? "";
            if (result.Order is { } order)
            {
                // A finished order, such as one fully paid, closes the pane rather than staying on
                // screen.
                if (order.IsFinished) CloseOrder();
                else ShowOrder(order);
            }
            return true;
        }
        catch (ConcurrencyConflictException)
        {
            Notice = "Someone else changed this order at the same time. Look at it again and retry.";
            // Only an open order is re-read after a conflict. A draft has nothing stored to fetch.
            if (_order is { } open && await _desk.GetAsync(open.OrderId) is { Ok: true, Order: { } fresh }) ShowOrder(fresh);
            return false;
        }
        catch (HubUnavailableException)
        {
            Notice = "Cannot reach the main till, so nothing was saved. Try again.";
            return false;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Clears a short confirmation after a few seconds, unless something replaced it.</summary>
    private async Task ClearNoticeSoonAsync(string text)
    {
        await Task.Delay(TimeSpan.FromSeconds(3));
        // A newer notice set during the wait is left alone.
        if (Notice == text) Notice = "";
    }

    /// <summary>Replaces a list's rows only when they differ, so an unchanged refresh does not redraw.</summary>
    private static void Fill<T>(ObservableCollection<T> target, IReadOnlyList<T> rows)
    {
        // Compared with the row type's own equality. An unchanged refresh leaves the bound list
        // untouched.
        if (target.SequenceEqual(rows)) return;
        target.Clear();
        foreach (var row in rows) target.Add(row);
    }

    private void OnSyncChanged(SyncOutcome outcome) =>
        Application.Current?.Dispatcher.InvokeAsync(() => SyncLine = outcome.Message);
}
