/*
 * Runs the hotel front desk screen. It keeps the latest board from the desk service, refreshes it
 * every eight seconds while no form is open, and turns it into tab captions, guest rows and room
 * tiles. Forms for booking, check in, cancel or no-show, and supervisor approval lie over the
 * board according to Stage. An overbooking or a room that is not clean sends the flow through
 * approval, which then resumes the step named by _pending with the approver's id. Every hub action
 * goes through RunAsync, whose _busy flag allows one action at a time and makes the refresh skip
 * while an action runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// The front desk: today's arrivals, those staying over, departures, upcoming bookings and a
/// room board for a hotel.
/// </summary>
public sealed partial class FrontDeskViewModel : ObservableObject
{
    private readonly FrontDeskDesk _desk;
    private readonly ICashierStore _people;
    private readonly SignInService _signIn;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    private readonly DeskHandoff _handoff;
    private readonly FolioDesk _folios;
    /// <summary>
    /// Its Tick handler is attached in the constructor, and it is started only after the first
    /// refresh returns.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// The latest board snapshot. It stays null until a refresh succeeds, and a failed refresh
    /// keeps the previous one. Arrange, the booking form and check in all read from it.
    /// </summary>
    private DeskBoard? _board;
    /// <summary>
    /// Set and cleared only by RunAsync. RefreshAsync and RunAsync both refuse to start while it is
    /// set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Tells the approval form which step to resume: Overbook leads to ReserveAsync, and anything
    /// else leads to CheckInAsync.
    /// </summary>
    private DeskAction _pending;
    /// <summary>
    /// The booking and the mode (cancel or no-show) that the reason form acts on, set by AskCancel
    /// or AskNoShow.
    /// </summary>
    private Guid _reasonBooking;
    private bool _reasonIsNoShow;
    /// <summary>
    /// The arrival being checked in. StartCheckInAsync takes it from the board's arrivals, and
    /// ConfirmCheckInAsync does nothing while it is null.
    /// </summary>
    private Booking? _checkInBooking;

    // ---- what is on screen: today's list, the room board, or a form laid over it ----

    [ObservableProperty] private bool _hasGuests;
    [ObservableProperty] private bool _hasRooms;

    /// <summary>
    /// The rows for the open tab. They stay empty on the rooms tab.
    /// </summary>
    public ObservableCollection<GuestRow> Guests { get; } = new();
    public ObservableCollection<RoomTileRow> RoomTiles { get; } = new();

    /// <summary>
    /// Takes one of "arrivals", "inhouse", "departures", "upcoming" or "rooms". Arrange shows
    /// arrivals for any other value, and EmptyText is blank for it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsArrivals), nameof(IsInHouse), nameof(IsDepartures), nameof(IsUpcoming), nameof(IsRooms), nameof(ShowGuests), nameof(EmptyText))]
    private string _tab = "arrivals";
    [ObservableProperty] private string _dayText = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _notice = "";

    // tab captions carry the counts, so a tab that has nobody waiting says so before opening
    [ObservableProperty] private string _arrivalsText = "Arrivals";
    [ObservableProperty] private string _inHouseText = "In house";
    [ObservableProperty] private string _departuresText = "Departures";
    [ObservableProperty] private string _upcomingText = "Upcoming";

    [ObservableProperty] private bool _hasNoGuests = true;

    /// <summary>
    /// Board shows the lists. Every other stage is a form laid over them, and the timer skips its
    /// refresh while one is open.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBoard), nameof(IsBook), nameof(IsCheckIn), nameof(IsReason), nameof(IsApprove), nameof(IsOverlay))]
    private DeskStage _stage = DeskStage.Board;

    public bool IsArrivals => Tab == "arrivals";
    public bool IsInHouse => Tab == "inhouse";
    public bool IsDepartures => Tab == "departures";
    public bool IsUpcoming => Tab == "upcoming";
    public bool IsRooms => Tab == "rooms";
    public bool ShowGuests => !IsRooms;

    public string EmptyText => Tab switch
    {
        "arrivals" => "Nobody is waiting to check in. Walk-ins: choose New booking.",
        "inhouse" => "No guests are in the hotel right now.",
        "departures" => "Nobody is due to leave today.",
        "upcoming" => "No bookings are coming up. Choose New booking to take one.",
        _ => "",
    };

    public bool IsBoard => Stage == DeskStage.Board;
    public bool IsBook => Stage == DeskStage.Book;
    public bool IsCheckIn => Stage == DeskStage.CheckIn;
    public bool IsReason => Stage == DeskStage.Reason;
    public bool IsApprove => Stage == DeskStage.Approve;
    public bool IsOverlay => Stage != DeskStage.Board;

    /// <summary>Rooms setup is for managers, so the button appears only for them.</summary>
    public bool IsManager { get; }

    /// <summary>
    /// The constructor starts loading without awaiting, so the screen appears at once and fills in
    /// when the first board arrives.
    /// </summary>
    public FrontDeskViewModel(FrontDeskDesk desk, FolioDesk folios, ICashierStore people, SignInService signIn, TillSession session, DeskHandoff handoff, Navigator nav)
    {
        _desk = desk; _folios = folios; _people = people; _signIn = signIn; _session = session; _handoff = handoff; _nav = nav;
        // Worked out once from the session's role, so it does not follow a later role change.
        IsManager = TillRoles.CanManageStaffPins(session.Role);
        // A refresh while a form is open could rebuild rows under it, so ticks on any stage but
        // Board do nothing.
        _timer.Tick += async (_, _) => { if (Stage == DeskStage.Board) await RefreshAsync(); };
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        await RefreshAsync();
        _timer.Start();
    }

    // ---------------- the board ----------------

    [RelayCommand]
    private void ShowTab(string? which) { Tab = which ?? "arrivals"; Arrange(); }

    /// <summary>
    /// Each way off this screen stops the timer first, so the periodic refresh does not keep
    /// calling the hub for a screen no longer shown.
    /// </summary>
    [RelayCommand]
    private void Back() { _timer.Stop(); _nav.Show<FloorViewModel>(); }

    /// <summary>Manager setup for the hotel: names the rooms that exist and sorts them into
    /// housekeeping floors.</summary>
    [RelayCommand]
    private void OpenRoomSetup() { _timer.Stop(); _nav.Show<RoomSetupViewModel>(); }

    /// <summary>The housekeeping board: mark rooms clean.</summary>
    [RelayCommand]
    private void OpenHousekeeping() { _timer.Stop(); _nav.Show<HousekeepingViewModel>(); }

    [RelayCommand]
    private void OpenNightAudit() { _timer.Stop(); _nav.Show<NightAuditViewModel>(); }

    [RelayCommand]
    private void OpenFolio(GuestRow? row)
    {
        if (row is null) return;
        _timer.Stop();
        // The booking id goes into the shared hand-off before navigating, so it is already set
        // when the folio screen is shown.
        _handoff.BookingId = row.BookingId;
        _nav.Show<FolioViewModel>();
    }

    /// <summary>
    /// Returns false, keeping the old board, when an action is running or the hub cannot be
    /// reached. It returns true after a new board is fetched and arranged. NewBookingAsync uses the
    /// result to decide whether to open its form.
    /// </summary>
    private async Task<bool> RefreshAsync()
    {
        if (_busy) return false;
        try
        {
            _board = await _desk.BoardAsync();
            // A successful fetch clears any notice, so callers that want a message seen must set
            // it after refreshing.
            Notice = "";
        }
        catch (HubUnavailableException)
        {
            Notice = "Cannot reach the main till. What is shown may be out of date.";
            return false;
        }
        Arrange();
        return true;
    }

    /// <summary>
    /// Does nothing until a board exists. The tab captions, the summary and the room tiles are
    /// filled whatever tab is open.
    /// </summary>
    private void Arrange()
    {
        var b = _board;
        if (b is null) return;

        DayText = b.Day.ToString("dddd d MMMM yyyy", CultureInfo.InvariantCulture);
        ArrivalsText = $"Arrivals  {b.Arrivals.Count}";
        InHouseText = $"In house  {b.InHouse.Count}";
        DeparturesText = $"Departures  {b.Departures.Count}";
        UpcomingText = $"Upcoming  {b.Upcoming.Count}";
        // With Free 5, Occupied 3, Dirty 2 and OutOfOrder 0 this reads "5 rooms ready · 3 occupied
        // · 2 to clean". The out of order part appears only when the count is above zero.
        Summary = $"{b.Free} rooms ready  ·  {b.Occupied} occupied  ·  {b.Dirty} to clean"
                + (b.OutOfOrder > 0 ? $"  ·  {b.OutOfOrder} out of order" : "");

        IReadOnlyList<Booking> list = Tab switch
        {
            "inhouse" => b.InHouse,
            "departures" => b.Departures,
            "upcoming" => b.Upcoming,
            _ => b.Arrivals,
        };

        // The rooms tab shows tiles only, so it gets no guest rows, and the list chosen above is
        // not used for it.
        var rows = IsRooms ? new List<GuestRow>() : list.Select(x => GuestRow.From(x, b, Tab)).ToList();

        // The timer refreshes the board every few seconds. Rebuilding the rows only when
        // the data really changed stops the tiles flickering on a quiet desk.
        if (!Guests.SequenceEqual(rows))
        {
            Guests.Clear();
            foreach (var r in rows) Guests.Add(r);
        }

        // Tiles are built on every tab, so the room board is current as soon as it is opened.
        var tiles = b.Rooms.Select(c => RoomTileRow.From(c, b.Day)).ToList();
        if (!RoomTiles.SequenceEqual(tiles))
        {
            RoomTiles.Clear();
            foreach (var t in tiles) RoomTiles.Add(t);
        }

        HasRooms = tiles.Count > 0;
        HasGuests = rows.Count > 0;
        // False on the rooms tab, so the guest-list empty message never shows there.
        HasNoGuests = !IsRooms && rows.Count == 0;
    }

    /// <summary>
    /// Returns null on success, or the action's own problem text. It also returns a message when
    /// another action is running, or when the hub is unreachable. Other exceptions pass through
    /// after _busy is cleared.
    /// </summary>
    private async Task<string?> RunAsync(Func<Task<string?>> action)
    {
        if (_busy) return "Please wait a moment.";
        _busy = true;
        try
        {
            return await action();
        }
        catch (HubUnavailableException)
        {
            return "Cannot reach the main till, so nothing was saved. Try again.";
        }
        finally
        {
            _busy = false;
        }
    }

    // ---------------- booking a guest in ----------------

    [ObservableProperty] private int _bookChildren;
    public ObservableCollection<RoomType> BookTypes { get; } = new();
    public ObservableCollection<PlanOption> BookPlans { get; } = new();
    /// <summary>
    /// The first entry, Walk-in, is the default that NewBookingAsync selects.
    /// </summary>
    public IReadOnlyList<SourceOption> Sources { get; } = new SourceOption[]
    {
        new(BookingSource.WalkIn, "Walk-in"), new(BookingSource.Phone, "Phone call"),
        new(BookingSource.WhatsApp, "WhatsApp"), new(BookingSource.Agent, "Agent or website"),
        new(BookingSource.Other, "Other"),
    };

    [ObservableProperty] private string _bookName = "";
    [ObservableProperty] private string _bookPhone = "";
    [ObservableProperty] private string _bookEmail = "";
    [ObservableProperty] private string _bookNotes = "";
    /// <summary>
    /// NewBookingAsync resets this to the board's day, which can differ from the machine's date.
    /// </summary>
    [ObservableProperty] private DateTime? _bookArrival = DateTime.Today;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BookStayText))] private int _bookNights = 1;
    [ObservableProperty] private int _bookAdults = 2;
    [ObservableProperty] private RoomType? _bookType;
    [ObservableProperty] private PlanOption? _bookPlan;
    [ObservableProperty] private SourceOption? _bookSource;
    [ObservableProperty] private string _bookAvailability = "";
    [ObservableProperty] private bool _bookOverbooks;
    [ObservableProperty] private string _bookError = "";

    /// <summary>Whether the property asks for the guest's details at booking and check in.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameLabel), nameof(PhoneLabel), nameof(ShowRegDetails), nameof(CanAddDetails))]
    private bool _requireDetails;

    [ObservableProperty] private IdOption? _regIdType;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SaveBookingText))] private bool _bookCheckInNow = true;

    // ---------------- checking in ----------------
    public ObservableCollection<RoomChoiceRow> RoomChoices { get; } = new();
    public IReadOnlyList<IdOption> IdTypes { get; } = new IdOption[]
    {
        new(IdType.NationalId, "National ID"), new(IdType.Passport, "Passport"),
        new(IdType.DrivingPermit, "Driving permit"), new(IdType.Other, "Other"),
    };

    [ObservableProperty] private string _checkInTitle = "";
    [ObservableProperty] private string _checkInMeta = "";
    [ObservableProperty] private string _regName = "";
    [ObservableProperty] private string _regNationality = "Ugandan";
    [ObservableProperty] private string _regIdNumber = "";
    [ObservableProperty] private string _regPhone = "";
    [ObservableProperty] private string _regAddress = "";
    [ObservableProperty] private string _regVehicle = "";
    [ObservableProperty] private RoomChoiceRow? _chosenRoom;
    [ObservableProperty] private bool _noRooms;
    [ObservableProperty] private string _checkInError = "";

    // ---------------- cancel and no-show ----------------
    [ObservableProperty] private string _reasonTitle = "";
    [ObservableProperty] private string _reasonHint = "";
    [ObservableProperty] private string _reasonText = "";
    [ObservableProperty] private bool _reasonRequired = true;
    [ObservableProperty] private string _reasonError = "";

    // ---------------- manager approval ----------------
    public ObservableCollection<CashierRecord> Approvers { get; } = new();
    public PinEntry Pin { get; } = new();
    [ObservableProperty] private CashierRecord? _selectedApprover;
    [ObservableProperty] private string _approveTitle = "";
    [ObservableProperty] private string _approveHint = "";
    [ObservableProperty] private string _approveMessage = "";

    /// <summary>
    /// Built from the signed-in person each time it is used, for the folio charge.
    /// </summary>
    private Actor Me => new(_session.Person!.UserId, _session.Person.DisplayName);

    /// <summary>
    /// Posts the stay charge for a booking that has just been checked in.
    ///
    /// When the charge cannot be added, the reason is kept for the notice shown afterwards.
    /// </summary>
    private async Task ChargeOnArrivalAsync(Guid bookingId)
    {
        // Cleared first, so a note left from an earlier check in is not added to this one.
        _arrivalNote = "";
        try
        {
            var problem = await _folios.PostArrivalChargeAsync(bookingId, Me);
            // Only a non-empty problem becomes a note. The leading spaces separate it from the
            // sentence it is appended to.
            if (problem is { Length: > 0 } p) _arrivalNote = "  The stay charge was not added: " + p;
        }
        catch (HubUnavailableException)
        {
            _arrivalNote = "  The stay charge was not added because the main till could not be reached.";
        }
    }

    public string NameLabel => RequireDetails ? "Guest name" : "Guest name (optional)";
    public string PhoneLabel => RequireDetails ? "Phone" : "Phone (optional)";
    public string SaveBookingText => BookCheckInNow && !BookStartsLater ? "Book and check in" : "Save booking";

    // A stay that starts later cannot be checked in until its day comes.
    private bool BookStartsLater => BookArrival is DateTime d && DateOnly.FromDateTime(d) > _board?.Day;
    public bool BookIsShort => BookType?.IsShortStay ?? false;
    public bool BookIsOvernight => !BookIsShort;
    public string BookStayLabel => BookIsShort ? "Length of stay" : "Nights";

    /// <summary>Why the stay charge was not added, if it was not; added to the check-in notice.</summary>
    private string _arrivalNote = "";

    /// <summary>
    /// Mirrors BookStartsLater for the view, and OnBookArrivalChanged raises its change notice.
    /// </summary>
    public bool CanCheckInNow => !BookStartsLater;

    // A short stay is one trip, not a number of nights, so there is nothing to count.
    public string BookStayText => BookType?.IsShortStay == true
        ? $"{BookType.StayText}: the guest leaves the same day"
        : BookArrival is DateTime d ? $"Leaves {d.AddDays(BookNights).ToString("ddd d MMM yyyy", CultureInfo.InvariantCulture)}  ·  {BookNights} {(BookNights == 1 ? "night" : "nights")}" : "";

    /// <summary>
    /// Quotes the range from the arrival up to the departure day. For 3 nights from day D that is D
    /// to D+3, and for a short stay D to D+1. With no type or no arrival it clears the text and the
    /// overbook flag.
    /// </summary>
    private async Task CheckAvailabilityAsync()
    {
        if (BookType is null || BookArrival is not DateTime arr) { BookAvailability = ""; BookOverbooks = false; return; }
        try
        {
            var from = DateOnly.FromDateTime(arr);
            // A short stay is quoted for the day it happens on, so the nights stepper cannot push
            // the check past it and say a room had gone before the guest arrives.
            var quote = await _desk.QuoteAsync(BookType.RoomTypeId, from, from.AddDays(BookType.IsShortStay ? 1 : BookNights));
            // SaveBookingAsync reads this flag right after awaiting a fresh check.
            BookOverbooks = !quote.IsAvailable;
            BookAvailability = quote.IsAvailable
                ? BookType.IsShortStay
                    ? $"{quote.MinFree} {(quote.MinFree == 1 ? "room is" : "rooms are")} free for a short stay on this day."
                    : $"{quote.MinFree} {BookType.Name} {(quote.MinFree == 1 ? "room is" : "rooms are")} free for every night of this stay."
                : $"No {BookType.Name} room is free{(BookType.IsShortStay ? " on this day" : " for every night")}. A supervisor can allow an overbooking.";
        }
        catch (HubUnavailableException)
        {
            BookAvailability = "Cannot check availability right now.";
        }
    }

    /// <summary>
    /// The stay text, the save button caption and whether check in now is allowed all depend on the
    /// arrival. Availability is rechecked without awaiting.
    /// </summary>
    partial void OnBookArrivalChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(BookStayText));
        OnPropertyChanged(nameof(SaveBookingText));
        OnPropertyChanged(nameof(CanCheckInNow));
        _ = CheckAvailabilityAsync();
    }

    partial void OnBookNightsChanged(int value) => _ = CheckAvailabilityAsync();

    /// <summary>
    /// The room type changes short-stay wording, the plans on offer, the party limits and
    /// availability, so all are refreshed here.
    /// </summary>
    partial void OnBookTypeChanged(RoomType? value)
    {
        OnPropertyChanged(nameof(BookIsShort));
        OnPropertyChanged(nameof(BookIsOvernight));
        OnPropertyChanged(nameof(BookStayLabel));
        OnPropertyChanged(nameof(BookStayText));
        // Defaulting a short stay to a night would quote, save and charge a whole day nobody asked for.
        if (value?.IsShortStay == true) BookNights = 1;

        // "Standard price" with a null id always comes first, followed by the board's plans for
        // this type. The selection is reset to it, so a plan of another type is never kept.
        BookPlans.Clear();
        BookPlans.Add(new PlanOption(null, "Standard price"));
        if (value is not null && _board is not null)
            foreach (var plan in _board.Plans.Where(p => p.RoomTypeId == value.RoomTypeId))
                BookPlans.Add(new PlanOption(plan.RatePlanId, $"{plan.Name}  ({MoneyText.Format(plan.RateMinor)} {(value.IsShortStay ? "a stay" : "a night")})"));
        BookPlan = BookPlans.First();

        if (value is not null)
        {
            // a whole party still cannot fit a room that holds fewer
            BookAdults = Math.Clamp(BookAdults, 1, value.MaxAdults);
            // For example, 3 adults chosen and a type holding 2 becomes 2. Children are kept
            // between 0 and the type's maximum.
            BookChildren = Math.Clamp(BookChildren, 0, value.MaxChildren);
        }
        _ = CheckAvailabilityAsync();
    }

    [RelayCommand]
    private async Task NewBookingAsync()
    {
        // Without a board the form cannot be filled, so a failed first refresh leaves the desk as
        // it is.
        if (_board is null && !await RefreshAsync()) return;

        // Start from a clean form, so nothing from the last booking carries over.
        BookName = BookPhone = BookEmail = BookNotes = BookError = "";
        RequireDetails = _board!.RequireDetails;
        BookCheckInNow = true;
        BookNights = 1;
        BookAdults = 1;
        BookChildren = 0;
        BookSource = Sources[0];

        BookTypes.Clear();
        foreach (var t in _board.Types) BookTypes.Add(t);
        // Setting null first makes the change handler run even if the first type is the one
        // already selected. That rebuilds the plans, clamps the party and rechecks availability.
        BookType = null;
        BookType = BookTypes.FirstOrDefault();
        // Set after the type, so the arrival handler quotes with the new type in place.
        BookArrival = _board.Day.ToDateTime(TimeOnly.MinValue);

        // With no room types the form stays closed and a notice says how to set them up.
        if (BookTypes.Count == 0)
        {
            Notice = IsManager
                ? "There is no room type yet. Choose Rooms setup (top right) to add room types and rooms, then take bookings."
                : "There is no room type yet. Ask a manager to set up rooms, then take bookings.";
            return;
        }
        Stage = DeskStage.Book;
    }

    /// <summary>
    /// The stepper is capped at Booking.MaxNights nights and does nothing for a short stay, which stays at one.
    /// </summary>
    [RelayCommand] private void NightsPlus() { if (BookIsOvernight && BookNights < Booking.MaxNights) BookNights++; }
    /// <summary>
    /// The nights stepper stops at one and does nothing for a short stay.
    /// </summary>
    [RelayCommand] private void NightsMinus() { if (BookIsOvernight && BookNights > 1) BookNights--; }

    [RelayCommand]
    private void AdultsPlus() { if (BookType is { } t && BookAdults < t.MaxAdults) BookAdults++; }

    [RelayCommand] private void AdultsMinus() { if (BookAdults > 1) BookAdults--; }

    [RelayCommand]
    private void ChildrenPlus() { if (BookType is { } t && BookChildren < t.MaxChildren) BookChildren++; }

    [RelayCommand] private void ChildrenMinus() { if (BookChildren > 0) BookChildren--; }

    /// <summary>
    /// The PIN is cleared so digits typed for an approval do not remain after the form closes.
    /// </summary>
    [RelayCommand] private void CloseForm() { Stage = DeskStage.Board; Pin.Clear(); }

    [RelayCommand]
    private async Task SaveBookingAsync()
    {
        if (BookType is null) { BookError = "Choose a room type."; return; }
        if (BookArrival is null) { BookError = "Choose the arrival date."; return; }
        if (RequireDetails && BookName.Trim().Length < 2) { BookError = "Type the guest's name."; return; }
        // Counts digits only, so spaces and signs do not matter. A number with six digits is
        // refused.
        if (RequireDetails && BookPhone.Count(char.IsDigit) < 7) { BookError = "Type a phone number the guest can be reached on."; return; }

        // Checks again just before saving, since rooms may have been taken while the form was
        // open.
        await CheckAvailabilityAsync();
        if (BookOverbooks)
        {
            await AskApprovalAsync(DeskAction.Overbook, "Overbook this room type",
                $"No {BookType.Name} room is free for every night of this stay. A supervisor or manager must allow the booking.");
            return;
        }
        // No approver is sent when the rooms are free.
        await ReserveAsync(null);
    }

    /// <summary>
    /// Called directly, or from ConfirmApprovalAsync with the approver's id. The departure is
    /// arrival plus BookNights, which is one for a short stay.
    /// </summary>
    private async Task ReserveAsync(Guid? approver)
    {
        var from = DateOnly.FromDateTime(BookArrival!.Value);
        BookingAnswer? answer = null;

        var problem = await RunAsync(async () =>
        {
            answer = await _desk.ReserveAsync(BookName, BookPhone, BookEmail, from, from.AddDays(BookNights), BookType!.RoomTypeId,
                BookAdults, BookChildren, BookPlan?.Id, BookSource?.Source ?? BookingSource.Other, BookNotes, approver);
            return answer.Problem;
        });

        // Any problem, including one after approval, returns to the booking form with the message
        // shown.
        if (problem is not null) { BookError = problem; Stage = DeskStage.Book; return; }

        var created = answer!.Booking!;
        Stage = DeskStage.Board;
        // The tab is picked before the refresh so the list that now holds the booking is the one
        // shown.
        Tab = from <= _board!.Day ? "arrivals" : "upcoming";
        await RefreshAsync();

        // Only a stay starting on or before the board's day can be checked in at once.
        if (BookCheckInNow && from <= _board!.Day)
        {
            await QuickCheckInAsync(created);
            return;
        }
        // Set after the refresh, because a successful refresh clears the notice.
        Notice = $"Booking #{created.Number} saved for {created.GuestName}.";
    }

    /// <summary>
    /// Checks a new booking for today straight in.
    ///
    /// Where guest details are not required, the first clean room is given at once and the bill
    /// opens. Otherwise, or when no clean room is free, the check-in form opens.
    /// </summary>
    private async Task QuickCheckInAsync(Booking created)
    {
        // Looks in the just-refreshed arrivals. If the booking is not there, it is reported as
        // saved and nothing more is done.
        var arrival = _board?.Arrivals.FirstOrDefault(b => b.BookingId == created.BookingId);
        var row = arrival is null ? null : GuestRow.From(arrival, _board!, "arrivals");
        if (row is null) { Notice = $"Booking #{created.Number} saved for {created.GuestName}."; return; }

        if (!RequireDetails)
        {
            IReadOnlyList<RoomChoice> choices = [];
            // Failing to load the rooms, or finding none clean, falls through to the check-in
            // form.
            if (await RunAsync(async () => { choices = await _desk.RoomsForAsync(created.BookingId); return null; }) is null
                && choices.FirstOrDefault(c => !c.IsDirty) is { } clean)
            {
                // An empty registration carries only the booking's departure day.
                var anon = new GuestRegistration("", "", IdType.NationalId, "", "", null, null, created.Departure);

                if (await RunAsync(() => _desk.CheckInAsync(created.BookingId, clean.Room.RoomId, anon, null)) is null)
                {
                    // Posted only after the check in succeeded, so its note can be added to the
                    // message below.
                    await ChargeOnArrivalAsync(created.BookingId);
                    Tab = "inhouse";
                    await RefreshAsync();
                    Notice = $"{created.GuestName} is checked in to Room {clean.Room.Number}. The bill is open.{_arrivalNote}";
                    return;
                }
            }
        }

        // With details, or with every room needing sign-off, the form opens.
        await StartCheckInAsync(row);
    }

    public bool ShowRegDetails => RequireDetails || DetailsOpened;
    public bool CanAddDetails => !ShowRegDetails;
    /// <summary>
    /// Reset at each check in, so details opened for one guest are hidden again for the next.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowRegDetails), nameof(CanAddDetails))] private bool _detailsOpened;

    [RelayCommand]
    private void AddDetails() => DetailsOpened = true;

    [RelayCommand]
    private async Task StartCheckInAsync(GuestRow? row)
    {
        // Only bookings in today's arrivals can be checked in from here.
        if (row is null || _board is null) return;
        _checkInBooking = _board.Arrivals.FirstOrDefault(b => b.BookingId == row.BookingId);
        if (_checkInBooking is null) return;

        IReadOnlyList<RoomChoice> choices = [];
        var problem = await RunAsync(async () => { choices = await _desk.RoomsForAsync(row.BookingId); return null; });
        // A failure leaves the desk on the board with the message as the notice.
        if (problem is not null) { Notice = problem; return; }

        RoomChoices.Clear();
        foreach (var c in choices) RoomChoices.Add(RoomChoiceRow.From(c));
        // The first room offered is preselected.
        ChosenRoom = RoomChoices.FirstOrDefault();
        // Cleared whenever there are rooms, or the empty state of a later check in keeps showing.
        NoRooms = RoomChoices.Count == 0;
        var booking = _checkInBooking;
        RequireDetails = _board.RequireDetails;
        DetailsOpened = false;

        CheckInTitle = "Check in " + booking.GuestName;
        CheckInMeta = row.Meta + (RequireDetails ? "" : "  ·  Pick a room. Guest details are optional.");

        // The walk-in placeholder name is not copied, so the name field starts empty instead.
        RegName = booking.GuestName == Booking.WalkInName ? "" : booking.GuestName;
        RegPhone = booking.Phone ?? "";
        // Nationality is prefilled only when details are required.
        RegNationality = RequireDetails ? "Ugandan" : "";
        RegIdType = IdTypes[0];
        RegIdNumber = RegAddress = RegVehicle = "";
        CheckInError = "";
        Stage = DeskStage.CheckIn;
    }

    [RelayCommand]
    private async Task ConfirmCheckInAsync()
    {
        if (_checkInBooking is null) return;
        if (ChosenRoom is null) { CheckInError = "Choose the room to give the guest."; return; }

        if (ChosenRoom.IsDirty)
        {
            await AskApprovalAsync(DeskAction.DirtyRoom, "Give a room that is not clean",
                ChosenRoom.Text.Split("  (")[0] + " has not been cleaned. A supervisor or manager must allow it.");
            return;
        }
        await CheckInAsync(null);
    }

    /// <summary>
    /// The approver is null unless this resumes after a supervisor allowed a room that is not
    /// clean.
    /// </summary>
    private async Task CheckInAsync(Guid? approver)
    {
        var b = _checkInBooking!;
        // A blank address or vehicle is sent as null, and the ID type defaults to national ID.
        var reg = new GuestRegistration(RegName, RegNationality, RegIdType?.Type ?? IdType.NationalId, RegIdNumber,
            RegPhone, string.IsNullOrWhiteSpace(RegAddress) ? null : RegAddress.Trim(),
            string.IsNullOrWhiteSpace(RegVehicle) ? null : RegVehicle.Trim(), b.Departure);

        var problem = await RunAsync(() => _desk.CheckInAsync(b.BookingId, ChosenRoom!.RoomId, reg, approver));
        // A failure keeps or returns the clerk to the check-in form with the error.
        if (problem is not null) { CheckInError = problem; Stage = DeskStage.CheckIn; return; }

        // Check-in records person and room; the stay charge is posted after it.
        await ChargeOnArrivalAsync(b.BookingId);

        Stage = DeskStage.Board;
        Tab = "inhouse";
        await RefreshAsync();
        // The notice comes after the refresh, which would otherwise clear it.
        Notice = $"{b.GuestName} is checked in to {ChosenRoom!.Text.Split("  (")[0]}. The folio is open."
                 + _arrivalNote;
    }

    // ---------------- cancel, reason ----------------

    [RelayCommand]
    private void AskCancel(GuestRow? row)
    {
        if (row is null) return;
        // A cancel needs a reason, unlike a no-show.
        _reasonBooking = row.BookingId; _reasonIsNoShow = false;
        ReasonRequired = true;
        ReasonTitle = "Cancel " + row.Title + "'s booking";
        ReasonHint = "Say why it is being cancelled. The booking stays on record.";
        ReasonText = ""; ReasonError = "";
        Stage = DeskStage.Reason;
    }

    [RelayCommand]
    private void AskNoShow(GuestRow? row)
    {
        if (row is null) return;
        // A no-show needs no reason, so ReasonRequired is false and an empty note is accepted.
        _reasonBooking = row.BookingId; _reasonIsNoShow = true;
        ReasonRequired = false;
        ReasonTitle = row.Title + " did not arrive";
        ReasonHint = "Marks the booking as a no-show and frees the room. A note is optional.";
        ReasonText = ""; ReasonError = "";
        Stage = DeskStage.Reason;
    }

    [RelayCommand]
    private async Task ConfirmReasonAsync()
    {
        if (ReasonRequired && string.IsNullOrWhiteSpace(ReasonText))
        { ReasonError = "Say why the booking is cancelled."; return; }

        // No approver is sent for either action. A problem keeps the reason form open with the
        // message.
        var problem = await RunAsync(() => _reasonIsNoShow
            ? _desk.NoShowAsync(_reasonBooking, ReasonText, null)
            : _desk.CancelAsync(_reasonBooking, ReasonText, null));
        if (problem is not null) { ReasonError = problem; return; }

        Stage = DeskStage.Board;
        // The cancelled or no-show booking drops out of the lists on this refresh.
        await RefreshAsync();
    }

    // ---------------- manager approval ----------------

    private async Task AskApprovalAsync(DeskAction what, string title, string hint)
    {
        _pending = what;
        ApproveTitle = title;
        ApproveHint = hint;
        ApproveMessage = "";
        Pin.Clear();

        Approvers.Clear();
        // Lists only people whose role can approve overrides and who have a PIN. The signed-in
        // person is preselected when eligible, otherwise the first in the list.
        foreach (var p in await _people.ListAsync(false))
            if (TillRoles.CanApproveOverrides(TillRoles.Parse(p.Role)) && p.HasPin)
                Approvers.Add(p);
        SelectedApprover = Approvers.FirstOrDefault(a => a.UserId == _session.Person?.UserId) ?? Approvers.FirstOrDefault();
        Stage = DeskStage.Approve;
    }

    [RelayCommand]
    private void BackFromApproval()
    {
        Pin.Clear();
        // Returns to the form that asked for approval: check in for a room that is not clean,
        // otherwise booking.
        Stage = _pending == DeskAction.DirtyRoom ? DeskStage.CheckIn : DeskStage.Book;
    }

    [RelayCommand]
    private async Task ConfirmApprovalAsync()
    {
        if (SelectedApprover is null) { ApproveMessage = "Choose who is approving."; return; }
        if (Pin.Digits.Length == 0) { ApproveMessage = SelectedApprover.DisplayName + " must type their PIN."; return; }

        var result = await _signIn.ApproveAsync(SelectedApprover.UserId, Pin.Digits);
        // The PIN is cleared after every attempt, whether it was accepted or not.
        Pin.Clear();

        if (result.Status != SignInStatus.Ok)
        {
            ApproveMessage = result.Status switch
            {
                SignInStatus.WrongPin => $"Wrong PIN. {result.TriesLeft} tries left.",
                SignInStatus.Locked => $"Locked for {Math.Ceiling(result.LockedFor?.TotalMinutes ?? 1)} minute(s) after too many wrong PINs.",
                SignInStatus.NotAllowed => "Only a supervisor or manager can approve this.",
                _ => "That approval was not accepted.",
            };
            return;
        }

        // The approved step resumes with the approver's id, and its own errors go back to the form
        // it belongs to.
        var approver = SelectedApprover.UserId;
        if (_pending == DeskAction.Overbook) await ReserveAsync(approver);
        else await CheckInAsync(approver);
    }
}
