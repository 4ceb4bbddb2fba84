using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Staff;

namespace Jaldevio.Hospitality.App.ViewModels;

/// <summary>
/// A manager sets the PIN a person signs in with. The PIN is entered twice so
/// a slip does not silently lock someone out, and the PIN itself is never
/// shown back to anyone afterwards.
/// </summary>
public sealed partial class StaffPinsViewModel : ObservableObject
{
    /// <summary>
    /// Unlike sign-in, the acting user is the signed-in session person, not the one being changed.
    /// </summary>
    private readonly SignInService _signIn;
    private readonly ICashierStore _people;
    private readonly TillSession _session;
    private readonly Navigator _nav;

    public StaffPinsViewModel(
        SignInService signIn,
        ICashierStore people,
        TillSession session,
        Navigator nav)
    {
        _signIn = signIn;
        _people = people;
        _session = session;
        _nav = nav;
        // Not awaited; the list fills after construction and a load failure is not observed here.
        LoadAsync();
    }

    public ObservableCollection<CashierRecord> People { get; } = [];
    public PinEntry Pin { get; } = new();

    [ObservableProperty] private CashierRecord? _selected;
    [ObservableProperty] private string _prompt = "Pick a person.";
    [ObservableProperty] private string _message = "";

    // The first of the two PIN entries, held only until the second arrives to
    // be compared against it.
    private string? _firstPin;

    partial void OnSelectedChanged(CashierRecord? value)
    {
        // Changing person drops any first entry so one person's PIN can never be confirmed against
        // another's.
        Pin.Clear();
        _firstPin = null;
        Message = "";
        Prompt = value is null
            ? "Pick a person."
            : $"New PIN for {value.DisplayName} (4 to 8 digits)";
    }

    private async Task LoadAsync()
    {
        // Clearing the bound list sets Selected to null through the view, which also resets the
        // pad.
        People.Clear();
        foreach (var person in await _people.ListAsync())
        {
            People.Add(person);
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // An empty pad does nothing, so tapping save twice does not store an empty first entry.
        if (Selected is null || Pin.Digits.Length == 0)
        {
            return;
        }

        var typed = Pin.Digits;

        if (_firstPin is null)
        {
            _firstPin = typed;
            Pin.Clear();
            Prompt = "Type it again to confirm.";
            return;
        }

        if (_firstPin != typed)
        {
            _firstPin = null;
            Pin.Clear();
            Prompt = $"New PIN for {Selected.DisplayName}";
            Message = "The two did not match. Start again.";
            return;
        }

        var who = Selected;
        // Passes a null acting user when no one is signed in; the service decides whether that is
        // allowed.
        var result = await _signIn.SetPinAsync(_session.Person?.UserId, who.UserId, typed);
        Pin.Clear();
        _firstPin = null;

        if (result.Status == SetPinStatus.Ok)
        {
            // Reload first so HasPin is fresh, then clear the choice, then set the message, since
            // clearing Selected blanks Message.
            await LoadAsync();
            Selected = null;
            Message = $"PIN saved for {who.DisplayName}.";
        }
        else
        {
            // On failure the person stays selected and both entries must be typed again.
            Message = result.Message ?? "That PIN cannot be used.";
        }
    }

    [RelayCommand]
    private void Back() => _nav.Show<FloorViewModel>();
}
