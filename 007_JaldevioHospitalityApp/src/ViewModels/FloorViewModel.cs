/*
 * Holds the injected services and the mutable working state of an observable floor view model: the
 * order and draft row in progress, a pending override, a busy flag, a finished sale, the lines
 * targeted by notes or discounts, room-charge and split-cheque state, and fixed page limits for
 * the menu, seat chips and move list.
 */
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
    /// These service fields are readonly, so they can only be assigned in a constructor or
    /// initializer and keep the same instances for the object's lifetime.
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
    /// Both fields are nullable, so any code reading them must handle the case where nothing has
    /// been assigned.
    /// </summary>
    private Order? _order;
    private TileRow? _draft;
    private OverrideKind _override;
    /// <summary>
    /// Until assigned, this and the other Guid fields hold Guid.Empty, and the bool fields hold
    /// false.
    /// </summary>
    private Guid _overrideLine;
    private bool _busy;

    // ---- the menu ----
    private const int MenuPage = 40;

    // ---- done ----
    private SaleRecord? _doneSale;

    // ---- the cheque: notes, discounts and print ----
    private Guid _noteLine;
    private Guid _discountLine;

    // ---- the room a guest pays to ----
    private int _roomStamp;
    private bool _roomSearchSilently;

    // ---- the split cheque ----
    private List<Guid>? _payLines;

    // ---- split by item ----
    [ObservableProperty] private int _currentSeat;
    /// <summary>
    /// Only _currentSeat above carries [ObservableProperty], so only it gets a generated
    /// CurrentSeat property that raises change notification; assigning this or any other field here
    /// notifies no one.
    /// </summary>
    private Guid _seatOrder;
    private const int MaxSeatChips = 20;

    // ---- move a cheque ----
    private const int MoveShown = 60;

    private bool _moveSilently;
}
