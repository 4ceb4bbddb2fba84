using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Sync;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// The front door. A person taps their name and their PIN, and the till opens
/// for them. The till itself is already enrolled, so there is no account to
/// type here: a till is someone's machine, and the people who use it are not.
/// </summary>
public sealed partial class SignInViewModel : ObservableObject
{
    /// <summary>
    /// Sign-in, the first manager's own PIN, and the link status shown under it; Selected drives
    /// which of these the pad is doing.
    /// </summary>
    private readonly SignInService _signIn;
    private readonly ICashierStore _people;
    private readonly IDeviceStore _device;
    private readonly ITillSyncService _sync;
    private readonly TillSession _session;
    private readonly Navigator _nav;
    private readonly SyncLoop _loop;

    public SignInViewModel(
        SignInService signIn,
        ICashierStore people,
        IDeviceStore device,
        ITillSyncService sync,
        TillSession session,
        Navigator nav,
        SyncLoop loop)
    {
        _signIn = signIn;
        _people = people;
        _device = device;
        _sync = sync;
        _session = session;
        _nav = nav;
        _loop = loop;
        // Subscribed for the life of this view model and never removed, so the sync service holds
        // it alive after navigation away.
        _sync.Changed += OnSyncChanged;
        // Seed from the last known outcome so the status line is filled before the first Changed
        // event arrives.
        SyncLine = _sync.Latest.Message;
        ShowLink(BooksLinkRules.From(_sync.Latest.State));
        // Not awaited, so the constructor returns before the list is filled and any exception from
        // the load is not observed here.
        LoadAsync();
    }

    public ObservableCollection<CashierRecord> People { get; } = [];
    public PinEntry Pin { get; } = new();

    [ObservableProperty] private CashierRecord? _selected;
    [ObservableProperty] private string _title = "Who is signing in?";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private string _tillLine = "";
    [ObservableProperty] private string _syncLine = "";

    // What the till currently believes about its link to GalnoNia, and the
    // words for it. The words are derived once, when the answer arrives, so
    // the sheet shows the same thing the line above it does.
    [ObservableProperty] private BooksLink _booksLink = BooksLink.Unknown;
    [ObservableProperty] private string _booksLinkText = BooksLinkRules.Text(BooksLink.Unknown);
    [ObservableProperty] private string _booksLinkTip = BooksLinkRules.Tip(BooksLink.Unknown);
    [ObservableProperty] private bool _refreshing;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanType))]
    private bool _pinRequired;

    [ObservableProperty] private bool _settingPin;

    /// <summary>
    /// True while the pad means something, so that choosing a person does not
    /// switch the keypad off just because no PIN has been typed yet.
    /// </summary>
    public bool CanType => PinRequired || SettingPin;

    // Set once you have typed the PIN the first time, while a manager is
    // choosing their own. Held in memory and never written down.
    private string? _firstPin;

    /// <summary>
    /// Fire and forget: a second selection can start before the first ChooseAsync finishes, so a
    /// bootstrap check that returns after the person changed is dropped.
    /// </summary>
    partial void OnSelectedChanged(CashierRecord? value) => ChooseAsync(value);

    private void ShowLink(BooksLink link)
    {
        BooksLink = link;
        BooksLinkText = BooksLinkRules.Text(link);
        BooksLinkTip = BooksLinkRules.Tip(link);
    }

    private void OnSyncChanged(SyncOutcome o)
    {
        // Changed may be raised off the UI thread; the marshal is skipped entirely when there is
        // no running Application.
        Application.Current?.Dispatcher.InvokeAsync(async () =>
        {
            SyncLine = o.Message;
            ShowLink(BooksLinkRules.From(o.State));
            // Reload only when nobody is chosen, so a background sync never resets a half-typed
            // PIN.
            if (Selected is null)
            {
                await LoadAsync();
            }
        });
    }

    private async Task LoadAsync()
    {
        var device = await _device.GetAsync();
        TillLine = device is null ? "" : $"{device.TillName} - {device.OutletName}";

        // Refreshing the list should not throw away the person you were about to
        // sign in as: the same tap happens after a sync.
        var all = await _people.ListAsync();
        var keep = Selected?.UserId;
        // Clear fires OnSelectedChanged to null through the bound list, which resets the pad and
        // message before the reload.
        People.Clear();
        foreach (var person in all)
        {
            People.Add(person);
        }

        // Reassigning Selected runs ChooseAsync again and clears Pin and Message, so callers that
        // set Message must do it after this await.
        Selected = People.FirstOrDefault(p => p.UserId == keep);

        if (People.Count == 0)
        {
            Message = "No staff yet. Connect to the internet once so the staff list can load from GalnoNia.";
        }
        else if (Message.StartsWith("No staff yet", StringComparison.Ordinal))
        {
            Message = "";
        }
    }

    private async Task ChooseAsync(CashierRecord? person)
    {
        // Every choice starts from a blank pad and leaves both the confirm step and the PIN check
        // off.
        Pin.Clear();
        _firstPin = null;
        SettingPin = false;
        PinRequired = false;
        Message = "";

        if (person is null)
        {
            Title = "Who is signing in?";
            return;
        }

        if (person.HasPin)
        {
            PinRequired = true;
            Title = $"{person.DisplayName}, enter your PIN";
            return;
        }

        // Nobody here has chosen a PIN yet, so a brand new install cannot be
        // signed into at all. Allowing exactly one manager to do it, on the
        // least reversible person in the room, breaks that deadlock without
        // letting a cashier mint a manager by tapping before a manager exists.
        var canBootstrap = await _signIn.CanBootstrapAsync(person.UserId);
        if (!ReferenceEquals(Selected, person))
        {
            return;
        }

        if (canBootstrap)
        {
            SettingPin = true;
            Title = $"{person.DisplayName}, choose a PIN (4 to 8 digits)";
            Message = "This is the first manager on this till, so you can set your own PIN.";
        }
        else
        {
            Message = $"{person.DisplayName} has no PIN yet. A manager must set it first (Staff PINs).";
        }
    }

    [RelayCommand]
    private async Task EnterAsync()
    {
        if (Selected is null)
        {
            return;
        }

        var typed = Pin.Digits;
        // An empty pad is ignored rather than sent as a wrong PIN, so it uses no tries.
        if (typed.Length == 0)
        {
            return;
        }

        // Choosing your own PIN for the first time has two steps: type it,
        // then type it again so a slip cannot lock you out.
        if (SettingPin)
        {
            await SetFirstPinAsync(typed);
            return;
        }

        if (!PinRequired)
        {
            return;
        }

        // Selected is read after the await inside the service call only via the captured UserId;
        // the switch below may still use the newer Selected.
        var result = await _signIn.SignInAsync(Selected.UserId, typed, default);
        // Cleared before branching so the typed PIN leaves the pad on every outcome, including a
        // failed one.
        Pin.Clear();

        switch (result.Status)
        {
            case SignInStatus.Ok:
                _session.SignIn(result.Person!);
                _nav.Show<FloorViewModel>();
                break;

            case SignInStatus.WrongPin:
                Message = $"Wrong PIN. {result.TriesLeft} tries left before a short lock.";
                break;

            case SignInStatus.Locked:
                // Rounded up so a lock under a minute reads 1 minute, not 0; a missing duration
                // also shows 1.
                Message = $"Too many wrong PINs. Try again in {Math.Ceiling(result.LockedFor?.TotalMinutes ?? 1)} minute(s).";
                break;

            case SignInStatus.NoPin:
                // The person changed since the list was drawn: they now have no
                // PIN. Moving them to the choose-your-own step is the same
                // screen they would see picking them now.
                await ChooseAsync(Selected);
                break;

            case SignInStatus.NotAllowed:
                await LoadAsync();
                Message = "This person is no longer allowed to use this till.";
                break;

            default:
                await LoadAsync();
                Message = "Person not found. Refreshing the list.";
                break;
        }
    }

    private async Task SetFirstPinAsync(string typed)
    {
        if (_firstPin is null)
        {
            _firstPin = typed;
            Pin.Clear();
            Message = "Type the same PIN again to confirm.";
            return;
        }

        if (_firstPin != typed)
        {
            _firstPin = null;
            Pin.Clear();
            Message = "The two PINs did not match. Start again.";
            return;
        }

        var person = Selected!;
        // The person is both the one acting and the one whose PIN is set, which is the bootstrap
        // case.
        var result = await _signIn.SetPinAsync(person.UserId, person.UserId, typed);
        Pin.Clear();
        // Cleared on success and failure alike, so a rejected PIN restarts from the first entry.
        _firstPin = null;

        if (result.Status != SetPinStatus.Ok)
        {
            Message = result.Message ?? "That PIN cannot be used.";
            return;
        }

        // Back to the plain sign-in screen, on the same person, which now has
        // a PIN. They can sign in straight away.
        await LoadAsync();
        // Set after LoadAsync because the reload reselects the person and would blank an earlier
        // message.
        Message = "PIN saved. Now pick your name and sign in with it.";
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (Refreshing)
        {
            // One refresh at a time. A second tap would start two pulls and the
            // later answer could win by arriving later, not by being newer.
            return;
        }

        Refreshing = true;
        Message = "Refreshing from GalnoNia...";

        try
        {
            // Thirty seconds bounds the whole pull; the cancellation lands in the
            // OperationCanceledException branch below.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
            var outcome = await _sync.SyncAsync(cts.Token);
            SyncLine = outcome.Message;
            ShowLink(BooksLinkRules.From(outcome.State));
            await LoadAsync();

            Message = outcome.State switch
            {
                SyncHealth.Ok => People.Count == 0 ? Message : "",
                SyncHealth.Offline =>
                    "GalnoNia could not be reached. The staff list below is the last one the till saved.",
                _ => outcome.Message
            };
        }
        catch (OperationCanceledException)
        {
            // Only the badge is changed; SyncLine keeps the previous outcome's wording.
            ShowLink(BooksLink.Offline);
            Message = "GalnoNia did not answer in time. The staff list below is the last one the till saved.";
        }
        catch (Exception ex)
        {
            // SyncAsync already swallows the expected network and shape faults
            // and turns them into an outcome, so reaching here means something
            // unexpected. Keep the cashier on screen rather than letting it escape.
            Message = $"Refresh did not finish: {ex.Message}";
        }
        finally
        {
            Refreshing = false;
        }
    }
}
