/*
 * Drives the screen that links this PC to a hub till or returns it to single-till mode. The
 * constructor reads the saved StationState once. With a saved link, the form starts hidden and the
 * heading shows the hub; without one, the form shows at once. Any stored problem becomes the first
 * message. ConnectAsync checks the code and name, pairs, saves the link, then calls
 * AppRestart.Now.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Hub;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class StationPairingViewModel : ObservableObject
{
    private readonly StationState _state;
    private readonly ISecretProtector _protector;

    public StationPairingViewModel(StationState state, ISecretProtector protector)
    {
        _state = state;
        _protector = protector;
        // HasLink is fixed for the life of this view model, so ShowRetry only changes through
        // ShowForm.
        HasLink = state.Link is not null;
        ShowForm = !HasLink;
        Message = state.Problem ?? "";
        if (state.Link is { } link)
        {
            StationName = link.StationName;
        }
    }

    public bool HasLink { get; }

    /// <summary>The saved hub, for the heading, such as 192.168.1.149:47821.</summary>
    public string HubText => _state.Link is { } link ? $"{link.Host}:{link.Port}" : "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRetry))]
    private bool _showForm;

    /// <summary>Showing the connect form is only an option once there is a link to try again or replace.</summary>
    public bool ShowRetry => HasLink && !ShowForm;

    [ObservableProperty] private string _token = "";
    [ObservableProperty] private string _stationName = Environment.MachineName;
    [ObservableProperty] private string _message = "";
    /// <summary>
    /// Busy feeds CanConnect, so Connect is disabled while a pairing attempt runs and a second
    /// click cannot start another.
    /// </summary>
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(ConnectCommand))] private bool _busy;

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        var pair = PairingToken.TryParse(Token);
        if (pair is null)
        {
            Message = "That is not a pairing code. Copy the whole code from the Hub screen on the hub PC; it starts with KH1-.";
            return;
        }
        // These checks run before Busy is set, so a bad code or empty name only changes the
        // message.
        if (string.IsNullOrWhiteSpace(StationName))
        {
            Message = "Give this PC a name, such as Bar or Reception.";
            return;
        }

        Busy = true;
        Message = "Connecting to the hub...";
        try
        {
            var link = await HubChannel.PairAsync(pair, StationName.Trim(), TimeSpan.FromSeconds(15), CancellationToken.None);
            // The link is saved only after pairing succeeds, and the restart comes only after the
            // save, so a failed save leaves the form up with the reason.
            link.Save(AppPaths.HubLinkFile, _protector);
            Message = "Connected. Restarting...";
            AppRestart.Now();
        }
        catch (HubRejectedException ex)
        {
            Message = ex.Message;
        }
        catch (HubUnavailableException ex)
        {
            Message = ex.Message + " Check this PC is on the same network as the hub and the hub till is open.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Message = "The connection could not be saved: " + ex.Message;
        }
        finally
        {
            // Exceptions of other types are not caught here, but Busy is still reset so the button
            // works again.
            Busy = false;
        }
    }

    private bool CanConnect() => !Busy;

    [RelayCommand]
    private void Retry() => AppRestart.Now();

    /// <summary>Show the connect form to replace the saved hub with another one.</summary>
    [RelayCommand]
    private void PairAgain()
    {
        ShowForm = true;
        Message = "";
    }

    /// <summary>Take this PC back to single till and restart as one.</summary>
    [RelayCommand]
    private void BecomeSingle()
    {
        ModeFile.Save(AppPaths.ModeFile, new ModeSettings(TillMode.Single));
        AppRestart.Now();
    }
}
