/*
 * Backs a setup page with three tabs for room types, rooms and rate plans, plus three front-desk
 * settings that are saved as soon as they change. The constructor starts ReloadAsync without
 * waiting for it. ReloadAsync fetches the whole board from the desk, rebuilds the type, plan and
 * room lists, and reads the settings while _loadingSettings is set, so loading them does not write
 * them back. Every editing card opens through OpenOnly, which closes all cards and then fills the
 * form fields. Saving or toggling sends those fields to the desk and shows any returned error on
 * the card; on success it closes the card, reloads everything and writes a message under the
 * title.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// Where the hotel arranges its rooms: the room types, the countable rooms and the rate
/// plans, together with the front desk's own settings.
/// </summary>
public sealed partial class RoomSetupViewModel : ObservableObject
{
    private readonly RoomSetupDesk _desk;
    private readonly FrontDeskSettings _frontDesk;
    private readonly Navigator _nav;
    public RoomSetupViewModel(RoomSetupDesk desk, FrontDeskSettings frontDesk, Navigator nav)
    {
        _desk = desk;
        _frontDesk = frontDesk;
        _nav = nav;
        // Not awaited: until the board arrives, _board is null, the lists are empty, HasNoRooms is
        // false and FilterRooms does nothing.
        _ = ReloadAsync();
    }

    /// <summary>
    /// Decimals and digits go in and out of the form the same way on every device, whatever
    /// the operating system's number format says.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    // ---- settings ------------------------------------------------------

    private bool _loadingSettings;

    /// <summary>
    /// Whether booking and checking in ask for the guest's details. Saved the moment
    /// it changes.
    /// </summary>
    [ObservableProperty]
    private bool _requireDetails;

    /// <summary>
    /// Runs on every change, including the ones ReloadAsync makes while reading the stored value;
    /// the _loadingSettings check keeps those from being saved straight back.
    /// </summary>
    partial void OnRequireDetailsChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }
        // The save is not awaited, so the switch moves at once and the message appears once the
        // store has finished.
        _ = SaveRequireDetailsAsync(value);
    }

    private async Task SaveRequireDetailsAsync(bool value)
    {
        await _frontDesk.SaveRequireGuestDetailsAsync(value);
        Say(value ? "Guest details are now required when booking and checking in."
                  : "Quick mode: bookings and check-ins no longer ask for guest details.");
    }

    /// <summary>
    /// Whether a forgotten night audit runs by itself after check-out time. Saved the
    /// moment it changes.
    /// </summary>
    [ObservableProperty]
    private bool _autoAudit = true;

    /// <summary>
    /// Same guard as OnRequireDetailsChanged: values read during a reload are not saved again.
    /// </summary>
    partial void OnAutoAuditChanged(bool value)
    {
        if (_loadingSettings)
        {
            return;
        }
        _ = SaveAutoAuditAsync(value);
    }

    private async Task SaveAutoAuditAsync(bool value)
    {
        await _frontDesk.SaveAutoAuditAsync(value);
        Say(value ? "A forgotten night audit now runs by itself after check-out time."
                  : "Automatic night audit is off: the audit runs only when someone runs it.");
    }

    /// <summary>
    /// The hotel's check-out time, as text being typed. A guest still in a room past it
    /// raises an alert at the front desk. Saved the moment it changes; text that is not a
    /// time waits until it is one.
    /// </summary>
    [ObservableProperty]
    private string _checkOutText = "12:00";

    /// <summary>
    /// Fires on every keystroke, so each partly typed text is sent to SaveCheckOutAsync, which
    /// saves only what StayWatch.ParseTime turns into a time.
    /// </summary>
    partial void OnCheckOutTextChanged(string value)
    {
        if (_loadingSettings)
        {
            return;
        }
        _ = SaveCheckOutAsync(value);
    }

    private async Task SaveCheckOutAsync(string value)
    {
        // Text with no parsed time saves nothing and says nothing, so the previously saved time
        // stays in force.
        if (StayWatch.ParseTime(value) is not { } time)
        {
            return;
        }
        await _frontDesk.SaveCheckOutTimeAsync(time);
        // The message shows the parsed time rewritten as HH:mm in the invariant culture, not the
        // raw text that was typed.
        Say($"Guests are due out at {time.ToString("HH:mm", Inv)}. A guest still in the room " +
            "after that raises an alert at the front desk.");
    }

    /// <summary>Which of the three tabs is showing, in words: "types", "rooms" or "plans".</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTypes))]
    [NotifyPropertyChangedFor(nameof(IsRooms))]
    [NotifyPropertyChangedFor(nameof(IsPlans))]
    private string _tab = "types";

    /// <summary>
    /// Exact string comparisons: a tab name other than the three leaves all three flags false, so
    /// no section shows.
    /// </summary>
    public bool IsTypes => Tab == "types";
    public bool IsRooms => Tab == "rooms";
    public bool IsPlans => Tab == "plans";

    /// <summary>Shows one of the three sections of the page.</summary>
    [RelayCommand]
    private void ShowTab(string? tab)
    {
        // A null command parameter falls back to the types tab, and switching tabs also clears the
        // last message.
        Tab = tab ?? "types";
        Message = "";
    }

    /// <summary>Back to the floor.</summary>
    [RelayCommand]
    private void Back() => _nav.Show<FloorViewModel>();

    /// <summary>Whether the line under the page's title reports a problem.</summary>
    [ObservableProperty]
    private bool _messageIsError;

    /// <summary>The line under the page's title: what was done last, or what went wrong.</summary>
    [ObservableProperty]
    private string _message = "";

    /// <summary>
    /// Messages are reports by default; only callers that pass error: true mark the line as a
    /// problem.
    /// </summary>
    private void Say(string text, bool error = false)
    {
        Message = text;
        MessageIsError = error;
    }

    /// <summary>The letting types, shown in full.</summary>
    public ObservableCollection<RoomTypeRow> Types { get; } = new();
    /// <summary>The letting types a new room can be given: those switched on.</summary>
    public ObservableCollection<RoomTypeRow> ActiveTypes { get; } = new();
    /// <summary>
    /// The overnight letting types a short stay can be placed inside of: those are the
    /// rooms a short stay uses.
    /// </summary>
    public ObservableCollection<RoomTypeRow> OvernightTypes { get; } = new();
    /// <summary>The rooms, narrowed by what is being typed in the search box.</summary>
    public ObservableCollection<SetupRoomRow> Rooms { get; } = new();
    /// <summary>
    /// The rate plans in the board's order, each row labelled with its room type's name, or an
    /// empty name if the type is unknown.
    /// </summary>
    public ObservableCollection<RatePlanRow> Plans { get; } = new();

    /// <summary>What is being typed in the search box on the rooms tab.</summary>
    [ObservableProperty]
    private string _roomSearch = "";

    /// <summary>
    /// Filtering runs over the already loaded board only; it makes no call to the desk.
    /// </summary>
    partial void OnRoomSearchChanged(string value) => FilterRooms();

    /// <summary>
    /// Filled by FilterRooms: empty with no rooms at all, "n rooms" when the search hides nothing,
    /// otherwise "found of total rooms".
    /// </summary>
    [ObservableProperty]
    private string _roomCountText = "";

    public bool HasNoTypes => Types.Count == 0;
    /// <summary>
    /// Stays false until a board has loaded, so the empty-rooms state shows only after a load. It
    /// counts every room on the board, switched off or not, and ignores the search.
    /// </summary>
    public bool HasNoRooms => _board is not null && _board.Rooms.Count == 0;
    public bool HasNoPlans => Plans.Count == 0;

    /// <summary>
    /// Counts only switched-on types: with 5 types of which 2 are off, it reads "3 in use".
    /// </summary>
    public string TypesHint => Types.Count == 0
        ? "Start here: add a room type, then add its rooms."
        : $"{Types.Count(t => t.IsActive)} in use";

    // ---- the saved arrangement -----------------------------------------

    private RoomSetupBoard? _board;

    /// <summary>
    /// Replaces the contents of every list from a fresh board. Each successful save or toggle
    /// awaits it, so the page shows what the desk has stored.
    /// </summary>
    private async Task ReloadAsync()
    {
        _board = await _desk.BoardAsync();
        // Maps type ids to names for the room and plan labels; ToDictionary throws if the board
        // holds the same RoomTypeId twice.
        var typeName = _board.Types.ToDictionary(t => t.RoomTypeId, t => t.Name);
        Types.Clear();
        ActiveTypes.Clear();
        Plans.Clear();
        foreach (var t in _board.Types)
        {
            // Each row carries the count of switched-on rooms of its type. Switched-off types go
            // only into Types, while active ones go into both lists as the same row object.
            var row = RoomTypeRow.From(t, _board.Rooms.Count(r => r.IsActive && r.RoomTypeId == t.RoomTypeId),
                                       _board.Items, typeName);
            Types.Add(row);
            if (t.IsActive)
            {
                ActiveTypes.Add(row);
            }
        }
        OvernightTypes.Clear();
        // Built from ActiveTypes, so a switched-off overnight type cannot be chosen as the rooms
        // of a short stay.
        foreach (var type in ActiveTypes.Where(a => !a.IsShortStay))
        {
            OvernightTypes.Add(type);
        }
        // The generated setters call the OnXChanged methods synchronously, so while this flag is
        // set those handlers return before saving.
        _loadingSettings = true;
        RequireDetails = await _frontDesk.RequireGuestDetailsAsync();
        AutoAudit = await _frontDesk.AutoAuditAsync();
        // The stored time is written back as HH:mm text, the same form the check-out save message
        // uses.
        CheckOutText = (await _frontDesk.CheckOutTimeAsync()).ToString("HH:mm", Inv);
        _loadingSettings = false;
        foreach (var plan in _board.Plans)
        {
            Plans.Add(RatePlanRow.Of(plan, typeName.GetValueOrDefault(plan.RoomTypeId, "")));
        }
        // Rebuilds Rooms and the count line with the current search kept. The four computed
        // properties have no backing fields to notify them, so they are raised here by hand.
        FilterRooms();
        OnPropertyChanged(nameof(HasNoTypes));
        OnPropertyChanged(nameof(HasNoRooms));
        OnPropertyChanged(nameof(HasNoPlans));
        OnPropertyChanged(nameof(TypesHint));
    }

    /// <summary>
    /// Narrows the rooms by number, floor or letting type, and says how many.
    /// </summary>
    private void FilterRooms()
    {
        // Before the first load there is nothing to filter; ReloadAsync calls this again once the
        // board is in.
        if (_board is null)
        {
            return;
        }
        var typeName = _board.Types.ToDictionary(t => t.RoomTypeId, t => t.Name);
        // A blank search keeps every room. Otherwise a room stays if its number, floor or type
        // name contains the text, ignoring case: "2" finds room 201, any room on floor "2", and
        // every room of a type with a 2 in its name.
        var search = RoomSearch.Trim();
        var found = _board.Rooms.Where(r =>
            search.Length == 0 || r.Number.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            (r.Floor ?? "").Contains(search, StringComparison.OrdinalIgnoreCase) ||
            typeName.GetValueOrDefault(r.RoomTypeId, "").Contains(search, StringComparison.OrdinalIgnoreCase))
            .ToList();
        Rooms.Clear();
        foreach (var r in found)
        {
            Rooms.Add(SetupRoomRow.From(r, typeName.GetValueOrDefault(r.RoomTypeId, "")));
        }
        // With 40 rooms and 3 found this reads "3 of 40 rooms"; with all 40 found it reads "40
        // rooms"; with one room and no search it reads "1 room".
        var total = _board.Rooms.Count;
        RoomCountText = total == 0 ? "" : found.Count == total ? total == 1 ? "1 room" : $"{total} rooms"
            : $"{found.Count} of {total} rooms";
    }
    // ---- the open form: a card, or none --------------------------------

    /// <summary>
    /// Only one card is ever open at a time.
    /// </summary>
    [ObservableProperty] private bool _isTypeForm;
    [ObservableProperty] private bool _isAddRoomsForm;
    [ObservableProperty] private bool _isRoomForm;
    [ObservableProperty] private bool _isPlanForm;
    /// <summary>
    /// Clears every card flag, the card's error and HasEditing, but leaves the typed fields alone;
    /// each opening command fills the fields again itself.
    /// </summary>
    [RelayCommand]
    private void CloseForm()
    {
        IsTypeForm = IsAddRoomsForm = IsRoomForm = IsPlanForm = false;
        FormError = "";
        HasEditing = false;
    }
    /// <summary>
    /// Closing first resets HasEditing to false, so only the edit commands, which set it inside
    /// open, give a card its edit title and edit state.
    /// </summary>
    private void OpenOnly(Action open)
    {
        CloseForm();
        open();
    }

    /// <summary>Whether the open card changes something that already exists.</summary>
    [ObservableProperty] private bool _hasEditing;

    /// <summary>
    /// Set when a local check or the desk rejects the open card; cleared when the card closes.
    /// </summary>
    [ObservableProperty] private string _formError = "";

    // ---- room types -----------------------------------------------------

    private Guid? _typeId;

    /// <summary>
    /// The type card's fields. _typeId is null for a new type and holds the edited type's id
    /// otherwise; SaveTypeAsync sends it to the desk and uses its null to choose the first-time
    /// message.
    /// </summary>
    [ObservableProperty] private string _typeName = "";
    [ObservableProperty] private string _adultsText = "2";
    [ObservableProperty] private string _childrenText = "0";

    /// <summary>
    /// A short stay is a room for a few hours, not the night.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOvernight))]
    [NotifyPropertyChangedFor(nameof(ItemChosenText))]
    private bool _isShortStay;
    public bool IsOvernight => !IsShortStay;

    [RelayCommand]
    private void ChooseStay(string? which)
    {
        // Any parameter other than "short" means overnight. Going back to overnight leaves
        // SharesWith as it was, but SaveTypeAsync only sends it for a short stay.
        IsShortStay = which == "short";
        // Starts with the first other overnight room type, so a hotel with only one has
        // nothing to choose.
        if (IsShortStay && SharesWith is null)
        {
            // Skipping the type being edited keeps a short stay from sharing its own rooms. If
            // there is no other overnight type, SharesWith stays null and saving asks for one.
            SharesWith = OvernightTypes.FirstOrDefault(t => t.Id != _typeId);
        }
    }

    /// <summary>How many hours a short stay lasts.</summary>
    [ObservableProperty] private string _stayHoursText = "3";

    /// <summary>
    /// The overnight room type whose rooms a short stay uses: a short stay is no rooms of
    /// its own. Empty when this row is the overnight thing itself.
    /// </summary>
    [ObservableProperty] private RoomTypeRow? _sharesWith;

    /// <summary>
    /// What is being typed to find the catalogue service item the room type sells.
    /// </summary>
    [ObservableProperty] private string _itemSearch = "";
    [ObservableProperty] private string _itemHint = "";
    /// <summary>
    /// Filled only by SearchItemsAsync, from the desk's answer to the latest search.
    /// </summary>
    public ObservableCollection<ItemChoice> ItemResults { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItemChosenText))]
    [NotifyPropertyChangedFor(nameof(HasItem))]
    [NotifyPropertyChangedFor(nameof(ItemWarning))]
    [NotifyPropertyChangedFor(nameof(HasItemWarning))]
    private ItemChoice? _selectedItem;

    public bool HasItem => SelectedItem is not null;

    /// <summary>
    /// Reads "a stay" or "a night" depending on IsShortStay, which is why IsShortStay also raises
    /// this property.
    /// </summary>
    public string ItemChosenText => SelectedItem is { } item
        ? $"{item.Name}  ·  {item.PriceText} {(IsShortStay ? "a stay" : "a night")}"
        : "No item chosen yet";

    /// <summary>A stocked item chosen for a room type gets a warning of its own.</summary>
    public string ItemWarning => SelectedItem is { Stocked: true } item
        ? $"{item.Name} is a stocked item. A room night is a service, not stock: in Jaldevio Books " +
          "create the item as a Service (stock not tracked), sync, and choose that one."
        : "";
    /// <summary>
    /// True only when a stocked item is chosen, since ItemWarning is empty in every other case.
    /// </summary>
    public bool HasItemWarning => ItemWarning.Length > 0;

    /// <summary>
    /// Every change of the text starts a new search on the desk, and none of them is awaited.
    /// </summary>
    partial void OnItemSearchChanged(string value) => _ = SearchItemsAsync(value);

    /// <summary>
    /// Counts the searches started; only the newest one may write the results.
    /// </summary>
    private int _itemSearchStamp;

    /// <summary>
    /// Lists the service items matching the text; a search overtaken by a newer one is dropped.
    /// </summary>
    private async Task SearchItemsAsync(string? text)
    {
        // Typing "d" and then "do" starts searches 1 and 2. If search 1 answers last, its stamp 1
        // no longer equals 2, so its results are dropped.
        var stamp = ++_itemSearchStamp;
        var found = await _desk.SearchItemsAsync(text);
        if (stamp != _itemSearchStamp)
        {
            return;
        }
        ItemResults.Clear();
        foreach (var entry in found)
        {
            ItemResults.Add(ItemChoice.From(entry));
        }
        // The hint has three cases: some results, no match for typed text, or no service items at
        // all for a blank search.
        var query = (text ?? "").Trim();
        ItemHint = found.Count > 0
            ? "Only service items are listed: a room night is not kept in stock."
            : query.Length > 0 ? "No service item matches \"" + query + "\". Drinks and food are stocked items, so they are not listed here."
            : "No service items yet. In Jaldevio Books add one item for each room type: type Service (stock not tracked), the price of one night, and the VAT class. Then sync this till and come back.";
    }

    /// <summary>
    /// A null parameter from the view leaves the current choice as it is.
    /// </summary>
    [RelayCommand]
    private void PickItem(ItemChoice? item)
    {
        if (item is not null)
        {
            SelectedItem = item;
        }
    }

    /// <summary>
    /// The chosen room type on the add-rooms, room and rate-plan cards. NewRooms keeps it between
    /// openings while it is still switched on.
    /// </summary>
    [ObservableProperty] private RoomTypeRow? _formType;

    public string TypeFormTitle => HasEditing ? "Edit room type" : "New room type";

    [RelayCommand]
    private void NewType()
    {
        OpenOnly(() =>
        {
            _typeId = null;
            TypeName = "";
            AdultsText = "2";
            ChildrenText = "0";
            SelectedItem = null;
            ItemSearch = "";
            IsShortStay = false;
            StayHoursText = "3";
            SharesWith = null;
            IsTypeForm = true;
        });
        // The title and toggle text are computed from HasEditing and _typeId, so they are raised
        // by hand once the card is filled.
        OnPropertyChanged(nameof(TypeFormTitle));
        OnPropertyChanged(nameof(TypeToggleText));
        // Lists every service item at once. Setting ItemSearch to "" only starts a search when the
        // text actually changed, so this call covers the case where it was already blank.
        _ = SearchItemsAsync("");
    }

    [RelayCommand]
    private void EditType(RoomTypeRow? row)
    {
        if (row is null)
        {
            return;
        }
        OpenOnly(() =>
        {
            _typeId = row.Id;
            TypeName = row.Name;
            AdultsText = row.Adults.ToString(Inv);
            ChildrenText = row.Children.ToString(Inv);
            ItemSearch = "";
            HasEditing = true;
            // Rows come from a loaded board, so _board is set here. An item id that is no longer
            // on the board leaves no item chosen.
            SelectedItem = _board!.Items.TryGetValue(row.ItemId, out var item) ? ItemChoice.From(item) : null;
            IsShortStay = row.IsShortStay;
            // An overnight row shows the default of 3 hours, which is used only if the form is
            // switched to a short stay.
            StayHoursText = row.IsShortStay ? row.StayHours.ToString(Inv) : "3";
            // The shared type is looked up among OvernightTypes. If it has since been switched off
            // it is not found, SharesWith becomes null, and saving asks for a new choice.
            SharesWith = row.SharesWithId is { } sid
                ? OvernightTypes.FirstOrDefault(t => t.Id == sid)
                : null;
            IsTypeForm = true;
        });
        OnPropertyChanged(nameof(TypeFormTitle));
        OnPropertyChanged(nameof(TypeToggleText));
        _ = SearchItemsAsync("");
    }

    [RelayCommand]
    private async Task SaveTypeAsync()
    {
        // NumberStyles.None accepts only digits, so after trimming, "-1", "+2" and "1,000" are all
        // refused.
        if (!int.TryParse(AdultsText.Trim(), System.Globalization.NumberStyles.None, Inv, out var adults))
        {
            FormError = "Type the number of adults as a whole number.";
            return;
        }
        if (!int.TryParse(ChildrenText.Trim(), System.Globalization.NumberStyles.None, Inv, out var children))
        {
            FormError = "Type the number of children as a whole number (0 if none).";
            return;
        }
        var stayHours = 0;
        if (IsShortStay)
        {
            // Only the lower bound is checked here, so "0" is refused. The message names
            // SetupRules.MaxStayHours as the upper limit.
            if (!int.TryParse(StayHoursText.Trim(), System.Globalization.NumberStyles.None, Inv, out stayHours) || stayHours < 1)
            {
                FormError = $"Type how many hours a short stay lasts (1 to {SetupRules.MaxStayHours}).";
                return;
            }
            if (SharesWith is null)
            {
                FormError = "Choose the overnight room type whose rooms this short stay uses.";
                return;
            }
        }
        // No chosen item is sent as Guid.Empty. An overnight type sends no shared type even if
        // SharesWith was set earlier. Any error the desk returns is shown on the card as it is.
        var error = await _desk.SaveTypeAsync(_typeId, TypeName, adults, children, SelectedItem?.Id ?? Guid.Empty,
                                              stayHours, IsShortStay ? SharesWith?.Id : null);
        if (error is not null)
        {
            FormError = error;
            return;
        }
        // Both values are read before CloseForm and the reload. A new type's message points to the
        // Rooms tab, and the page switches there.
        var firstTime = _typeId is null;
        var name = TypeName.Trim();
        CloseForm();
        await ReloadAsync();
        Say(firstTime ? $"{name} added. Now add its rooms on the Rooms tab." : $"{name} saved.");
        if (firstTime)
        {
            Tab = "rooms";
        }
    }

    /// <summary>
    /// An id not found among Types, as for a new type, reads "Switch off"; only a known
    /// switched-off type reads "Switch on".
    /// </summary>
    public string TypeToggleText => Types.FirstOrDefault(t => t.Id == _typeId)?.IsActive == false
        ? "Switch on" : "Switch off";

    [RelayCommand]
    private async Task ToggleTypeAsync()
    {
        if (_typeId is not { } id)
        {
            return;
        }
        // on is true only when the type is found and is switched off; in every other case the desk
        // is asked to switch it off.
        var on = Types.FirstOrDefault(t => t.Id == id)?.IsActive is false;
        var error = await _desk.SetTypeActiveAsync(id, on);
        if (error is not null)
        {
            FormError = error;
            return;
        }
        CloseForm();
        await ReloadAsync();
        Say(on ? $"Switched on." : $"Switched off. It no longer shows when booking.");
    }

    // ---- rooms ----------------------------------------------------------

    private Guid? _roomId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NumbersPreview))]
    private string _numbersText = "";
    [ObservableProperty] private string _floorText = "";

    public string NumbersPreview
    {
        get
        {
            // Expand runs on every read. For blank text the guidance message is returned, whatever
            // Expand reported.
            var (numbers, problem) = RoomNumbers.Expand(NumbersText);
            if (NumbersText.Trim().Length == 0)
            {
                return "Type one number (101), a list (101, 102, 105) or a range (101-110). Mix them: 101-110, 201-210.";
            }
            // If Expand returns 101, 102 and 105 with no problem, this reads "Will add 3 rooms:
            // 101 to 105." It uses the first and last entries, which need not form an unbroken
            // range.
            return problem is null
                ? numbers.Count == 1 ? $"Will add room {numbers[0]}." : $"Will add {numbers.Count} rooms: {numbers[0]} to {numbers[^1]}."
                : problem;
        }
    }

    [RelayCommand]
    private void NewRooms()
    {
        // With no switched-on type, no card opens: the page moves to the types tab with an error
        // line.
        if (ActiveTypes.Count == 0)
        {
            Say("Add a room type first (the Room types tab).", error: true);
            Tab = "types";
            return;
        }
        OpenOnly(() =>
        {
            // Keeps the type chosen for the last batch if it is still switched on, so the next
            // batch starts on the same type; otherwise the first active type is chosen.
            FormType = FormType is not null && ActiveTypes.Any(a => a.Id == FormType.Id)
                ? ActiveTypes.First(a => a.Id == FormType!.Id)
                : ActiveTypes[0];
            NumbersText = "";
            FloorText = "";
            IsAddRoomsForm = true;
        });
        // NumbersText may already have been blank, in which case setting it raised nothing, so the
        // preview is refreshed by hand.
        OnPropertyChanged(nameof(NumbersPreview));
    }

    [RelayCommand]
    private async Task SaveRoomsAsync()
    {
        if (FormType is null)
        {
            FormError = "Choose a room type.";
            return;
        }
        // The raw text goes to the desk, which returns the number of rooms added; the preview is
        // only shown and plays no part here.
        var (added, error) = await _desk.AddRoomsAsync(FormType.Id, NumbersText, FloorText);
        if (error is not null)
        {
            FormError = error;
            return;
        }
        CloseForm();
        await ReloadAsync();
        Say(added == 1 ? "1 room added. It shows as ready on the front desk." : $"{added} rooms added. They show as ready on the front desk.");
    }

    [RelayCommand]
    private void EditRoom(SetupRoomRow? row)
    {
        if (row is null)
        {
            return;
        }
        OpenOnly(() =>
        {
            _roomId = row.Id;
            RoomNumber = row.Number;
            FloorText = row.Floor;
            HasEditing = true;
            // A switched-off type is not in the active list: the room's own type stays chosen.
            FormType = ActiveTypes.FirstOrDefault(t => t.Id == row.TypeId)
                       ?? Types.FirstOrDefault(t => t.Id == row.TypeId);
            IsRoomForm = true;
        });
        // Only the toggle text needs refreshing; the room card has no computed title.
        OnPropertyChanged(nameof(RoomToggleText));
    }

    /// <summary>
    /// The one room's number on the edit card, apart from NumbersText, which holds the batch typed
    /// on the add-rooms card.
    /// </summary>
    [ObservableProperty] private string _roomNumber = "";

    [RelayCommand]
    private async Task SaveRoomAsync()
    {
        // Single rooms are only edited, never created here: without _roomId nothing is saved.
        if (_roomId is not { } id)
        {
            return;
        }
        // A missing type is sent as Guid.Empty.
        var error = await _desk.SaveRoomAsync(id, RoomNumber, FormType?.Id ?? Guid.Empty, FloorText);
        if (error is not null)
        {
            FormError = error;
            return;
        }
        CloseForm();
        await ReloadAsync();
        Say("Room saved.");
    }

    /// <summary>
    /// Looks the room up in the filtered Rooms list, not in the whole board.
    /// </summary>
    public string RoomToggleText => Rooms.FirstOrDefault(r => r.Id == _roomId)?.IsActive == false
        ? "Switch on" : "Switch off";

    [RelayCommand]
    private async Task ToggleRoomAsync()
    {
        if (_roomId is not { } id)
        {
            return;
        }
        // on is true only when the row is found and is switched off; otherwise the desk is asked
        // to switch the room off.
        var on = Rooms.FirstOrDefault(r => r.Id == id)?.IsActive is false;
        var error = await _desk.SetRoomActiveAsync(id, on);
        if (error is not null)
        {
            FormError = error;
            return;
        }
        CloseForm();
        await ReloadAsync();
        Say(on ? $"Room switched on." : $"Room switched off. It no longer shows on the front desk.");
    }

    // ---- rate plans -----------------------------------------------------

    private Guid? _planId;

    [ObservableProperty] private string _planName = "";
    [ObservableProperty] private string _rateText = "";

    /// <summary>
    /// Every weekday starts ticked, the same as SetDays(RateRules.AllDays) in NewPlan.
    /// </summary>
    [ObservableProperty] private bool _dayMon = true, _dayTue = true, _dayWed = true, _dayThu = true,
                                      _dayFri = true, _daySat = true, _daySun = true;

    /// <summary>
    /// Depends on HasEditing, so NewPlan and EditPlan raise it by hand after filling the card.
    /// </summary>
    public string PlanFormTitle => HasEditing ? "Edit rate plan" : "New rate plan";

    public string PlanToggleText => Plans.FirstOrDefault(p => p.Id == _planId)?.IsActive == false
        ? "Switch on" : "Switch off";

    /// <summary>
    /// Each ticked weekday sets its own bit from RateRules.Bit, so all seven ticked gives the same
    /// mask as RateRules.AllDays passed to SetDays in NewPlan.
    /// </summary>
    private int DaysMask() =>
        (DayMon ? RateRules.Bit(DayOfWeek.Monday) : 0) | (DayTue ? RateRules.Bit(DayOfWeek.Tuesday) : 0)
      | (DayWed ? RateRules.Bit(DayOfWeek.Wednesday) : 0) | (DayThu ? RateRules.Bit(DayOfWeek.Thursday) : 0)
      | (DayFri ? RateRules.Bit(DayOfWeek.Friday) : 0) | (DaySat ? RateRules.Bit(DayOfWeek.Saturday) : 0)
      | (DaySun ? RateRules.Bit(DayOfWeek.Sunday) : 0);

    /// <summary>
    /// The reverse of DaysMask: each box is ticked when its weekday's bit is set in the mask.
    /// </summary>
    private void SetDays(int mask)
    {
        DayMon = (mask & RateRules.Bit(DayOfWeek.Monday)) != 0;
        DayTue = (mask & RateRules.Bit(DayOfWeek.Tuesday)) != 0;
        DayWed = (mask & RateRules.Bit(DayOfWeek.Wednesday)) != 0;
        DayThu = (mask & RateRules.Bit(DayOfWeek.Thursday)) != 0;
        DayFri = (mask & RateRules.Bit(DayOfWeek.Friday)) != 0;
        DaySat = (mask & RateRules.Bit(DayOfWeek.Saturday)) != 0;
        DaySun = (mask & RateRules.Bit(DayOfWeek.Sunday)) != 0;
    }

    [RelayCommand]
    private void NewPlan()
    {
        if (ActiveTypes.Count == 0)
        {
            Say("Add a room type first (the Room types tab).", error: true);
            Tab = "types";
            return;
        }
        OpenOnly(() =>
        {
            _planId = null;
            // A new plan always starts on the first active type, unlike NewRooms, which keeps the
            // last choice.
            FormType = ActiveTypes[0];
            PlanName = "";
            RateText = "";
            // No dates are chosen, so SavePlanAsync sends null for both.
            FromDate = null;
            ToDate = null;
            SetDays(RateRules.AllDays);
            IsPlanForm = true;
        });
        OnPropertyChanged(nameof(PlanFormTitle));
        OnPropertyChanged(nameof(PlanToggleText));
    }

    [RelayCommand]
    private void EditPlan(RatePlanRow? row)
    {
        if (row is null)
        {
            return;
        }
        OpenOnly(() =>
        {
            _planId = row.Id;
            // Same fallback as EditRoom: a plan whose type is switched off still shows its own
            // type.
            FormType = ActiveTypes.FirstOrDefault(t => t.Id == row.TypeId)
                       ?? Types.FirstOrDefault(t => t.Id == row.TypeId);
            PlanName = row.Name;
            // MoneyText.Plain turns RateMinor into editable text, which SavePlanAsync reads back
            // with MoneyText.ParseMinor.
            RateText = MoneyText.Plain(row.RateMinor);
            // Each DateOnly becomes a midnight DateTime for the date pickers; SavePlanAsync keeps
            // only the date part when sending it back.
            FromDate = row.From?.ToDateTime(TimeOnly.MinValue);
            ToDate = row.To?.ToDateTime(TimeOnly.MinValue);
            SetDays(row.DaysMask);
            HasEditing = true;
            IsPlanForm = true;
        });
        OnPropertyChanged(nameof(PlanFormTitle));
        OnPropertyChanged(nameof(PlanToggleText));
    }

    [ObservableProperty] private DateTime? _fromDate;
    [ObservableProperty] private DateTime? _toDate;

    [RelayCommand]
    private async Task SavePlanAsync()
    {
        if (FormType is null)
        {
            FormError = "Choose a room type.";
            return;
        }
        // A rate that MoneyText.ParseMinor cannot read stops the save before the desk is called.
        if (MoneyText.ParseMinor(RateText) is not { } rate)
        {
            FormError = "Type the nightly rate as a number, for example 150000.";
            return;
        }
        // Missing dates are sent as null, and the weekday boxes go as the single mask that
        // DaysMask builds.
        var error = await _desk.SavePlanAsync(_planId, FormType.Id, PlanName, rate,
            FromDate is { } f ? DateOnly.FromDateTime(f) : null,
            ToDate is { } t ? DateOnly.FromDateTime(t) : null, DaysMask());
        if (error is not null)
        {
            FormError = error;
            return;
        }
        CloseForm();
        await ReloadAsync();
        Say("Rate plan saved. It applies to new bookings.");
    }

    [RelayCommand]
    private async Task TogglePlanAsync()
    {
        if (_planId is not { } id)
        {
            return;
        }
        // on is true only when the plan is found and is switched off; otherwise the desk is asked
        // to switch it off.
        var on = Plans.FirstOrDefault(p => p.Id == id)?.IsActive is false;
        var error = await _desk.SetPlanActiveAsync(id, on);
        if (error is not null)
        {
            FormError = error;
            return;
        }
        CloseForm();
        await ReloadAsync();
        // Switching a plan off leaves bookings already made on their rate.
        Say(on ? $"Rate plan switched on." : $"Rate plan switched off. Bookings already made keep their rate.");
    }
}
