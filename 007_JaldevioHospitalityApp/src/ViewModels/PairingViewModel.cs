/*
 * Runs the pairing screen: the pair command sends the URL, code and device name to the pairing
 * service, and on an Ok status starts a sync and opens sign-in. Busy gates the command while a
 * call is running. The hub option saves hub mode and restarts the app instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Hub;
using Jaldevio.Hospitality.Sync;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class PairingViewModel : ObservableObject
{
    private readonly PairingService _pairing;
    private readonly SyncLoop _loop;
    private readonly Navigator _nav;

    [ObservableProperty] private string _booksUrl;
    [ObservableProperty] private string _code;
    [ObservableProperty] private string _deviceName;
    [ObservableProperty] private string _message;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PairCommand))]
    private bool _busy;

    public PairingViewModel(PairingService pairing, SyncLoop loop, Navigator nav, TillOptions options)
    {
        _pairing = pairing;
        _loop = loop;
        _nav = nav;
        // A missing default URL becomes an empty box rather than null.
        _booksUrl = options.DefaultBooksUrl ?? "";
        _code = "";
        _deviceName = Environment.MachineName;
        _message = "";
    }

    [RelayCommand(CanExecute = nameof(CanPair))]
    private async Task PairAsync()
    {
        Busy = true;
        Message = "Connecting to Jaldevio Books...";
        try
        {
            PairingResult result = await _pairing.PairAsync(BooksUrl, Code, DeviceName, null, CancellationToken.None);
            Message = result.Message;
            // Any other status keeps the user on this screen with the service's message shown.
            if (result.Status == PairingStatus.Ok)
            {
                _loop.SyncNow();
                _nav.Show<SignInViewModel>();
            }
        }
        finally
        {
            // This is cleared in finally, so an exception from the service still re-enables the
            // pair button.
            Busy = false;
        }
    }

    private bool CanPair() => !Busy;

    [RelayCommand]
    private void UseHub()
    {
        ModeFile.Save(AppPaths.ModeFile, new ModeSettings(TillMode.Hub, ModeSettings.DefaultPort));
        AppRestart.Now();
    }
}
