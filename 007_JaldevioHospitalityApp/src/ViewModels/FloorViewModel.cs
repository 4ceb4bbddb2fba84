using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Sync;
namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class FloorViewModel : ObservableObject
{
    /// <summary>
    /// These services are readonly and are assigned once, in the constructor.
    /// </summary>
    private readonly DiningDesk _desk;
    private readonly ICatalogueStore _catalogue;
    private readonly ICashierStore _people;
    private readonly ISyncStateStore _state;
    private readonly IDeviceStore _device;
    private readonly SignInService _signIn;
    private readonly TicketPrinting _tickets;
    private readonly ReceiptPrinting _receipts;
    private readonly DiningSettings _dining;
    private readonly ITillSyncService _sync;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    private readonly DeskHandoff _handoff;
    private readonly IRoomSetupStore _rooms;
    private readonly RoomChargeDesk _roomCharge;

    /// <summary>
    /// The open order is held privately and not observed; the bound flags below carry its state to
    /// the view.
    /// </summary>
    private Order? _order;
    private TileRow? _draft;
    private OverrideKind _override;
    private Guid _overrideLine;
    private bool _busy;

    [ObservableProperty] private bool _canCancel;
    [ObservableProperty] private Guid? _activeOrderId;
    [ObservableProperty] private bool _hasTables;
    [ObservableProperty] private bool _hasSections;
    [ObservableProperty] private bool _hasTabs;

    /// <summary>
    /// Changing Stage raises change notifications for every Is* stage flag and IsOverlay, so a new
    /// stage flag must be added to this list or bound views will not refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBoard), nameof(IsNewTab), nameof(IsApprove), nameof(IsPay), nameof(IsDone), nameof(IsNote), nameof(IsDiscount), nameof(IsBill), nameof(IsRoom), nameof(IsSplit), nameof(IsMove), nameof(IsOverlay))]
    private FloorStage _stage = FloorStage.Board;
    /// <summary>
    /// HasNoOrder is notified from here, so it only refreshes when HasOrder changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoOrder))] private bool _hasOrder;
    [ObservableProperty] private bool _canSend;
    [ObservableProperty] private bool _canBill;
    [ObservableProperty] private bool _canPay;
    [ObservableProperty] private bool _canChange;
    [ObservableProperty] private bool _newTabIsTakeaway;
    [ObservableProperty] private string? _selectedReason;
    [ObservableProperty] private CashierRecord? _selectedApprover;
    [ObservableProperty] private bool _hasService;
    [ObservableProperty] private bool _hasChange;
    /// <summary>
    /// ShowTip starts true, and each change also notifies ServiceLabel.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServiceLabel))] private bool _showTip = true;
    /// <summary>
    /// Setting IsComplete also re-queries TakePaymentCommand's CanExecute, so the payment button
    /// follows it without a manual refresh.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TakePaymentCommand))] private bool _isComplete;

    // ---- the menu ----
    private const int MenuPage = 40;
    [ObservableProperty] private bool _hasMoreMenu;

    // ---- done ----
    private SaleRecord? _doneSale;

    // ---- the door to management ----
    [ObservableProperty] private bool _isManageOpen;
    [ObservableProperty] private bool _isMenuBrowse;

    // ---- the cheque: notes, discounts and print ----
    private Guid _noteLine;
    [ObservableProperty] private bool _discountHasCurrent;
    private Guid _discountLine;
    [ObservableProperty] private bool _billFailed;

    // ---- the room a guest pays to ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RoomChargeText), nameof(CanChargeRoom))]
    private RoomGuestRow? _selectedGuest;
    [ObservableProperty] private bool _roomNeedsApproval;
    [ObservableProperty] private bool _roomEmpty;
    private int _roomStamp;
    private bool _roomSearchSilently;

    // ---- the split cheque ----
    private List<Guid>? _payLines;
    [ObservableProperty] private bool _canPaySplit;
    [ObservableProperty] private bool _canMove;
    [ObservableProperty] private bool _hasSplitSeats;

    // ---- split by item ----
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSplitWays))] private int _splitWays = 2;
    [ObservableProperty] private int _currentSeat;
    [ObservableProperty] private bool _hasSeatChips;
    private Guid _seatOrder;
    private const int MaxSeatChips = 20;

    // ---- move a cheque ----
    [ObservableProperty] private bool _hasMoveSections;
    private const int MoveShown = 60;

    private bool _moveSilently;
}
