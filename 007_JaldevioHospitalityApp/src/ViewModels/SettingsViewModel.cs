/*
 * Backs the till's settings screen: printer setup, receipt header text, backups, a recovery key
 * and update checks. The constructor fills the update, backup and recovery lines at once, then
 * starts loading the saved printer profile and the health notices without waiting for them. The
 * printer fields are combined into a PrinterProfile by Profile(), which the save, test-print and
 * drawer commands each validate before use; of these, only save and drawer store it. The
 * BackupBusy and RecoveryBusy flags feed command CanExecute checks, so a backup or a key creation
 * cannot be started again while one is running.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Hardening;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Sync;
using Serilog;

namespace Jaldevio.Hospitality.App.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly ReceiptPrinting _printing;
    private readonly IPrinterDiscovery _discovery;
    private readonly IDeviceStore _device;
    private readonly Navigator _nav;
    private readonly BackupService _backups;
    private readonly TillHealthService _health;
    private readonly RecoveryService _recovery;
    private readonly UpdateCheckService _updates;

    [ObservableProperty] private string _updateLine = "";
    [ObservableProperty] private bool _canDownloadUpdate;
    [ObservableProperty] private bool _checkingUpdate;
    /// <summary>
    /// Download link from the last status passed to ShowUpdate; OpenUpdate reads it and does
    /// nothing unless UpdateRules.IsSafeLink accepts it.
    /// </summary>
    private string _updateUrl;

    public ObservableCollection<string> Notices { get; } = new();
    [ObservableProperty] private string _lastBackupText = "";
    [ObservableProperty] private string _secondFolder = "";
    [ObservableProperty] private string _backupMessage = "";
    [ObservableProperty] private bool _backupMessageIsError;
    /// <summary>
    /// The attribute makes BackUpNowCommand re-query CanBackUp each time this flag changes, so the
    /// button greys out for the length of a backup.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(BackUpNowCommand))] private bool _backupBusy;

    [ObservableProperty] private string _recoveryStatus = "";
    [ObservableProperty] private bool _recoveryIsSet;
    [ObservableProperty] private string _recoveryButtonText = "Make a recovery key";
    [ObservableProperty] private string _recoveryMessage = "";
    [ObservableProperty] private bool _showingRecoveryKey;
    [ObservableProperty] private string _recoveryCodeText = "";
    /// <summary>
    /// The close command stays disabled until this is true; MakeRecoveryKeyAsync sets it back to
    /// false for every new key, so each new code must be confirmed.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CloseRecoveryKeyCommand))] private bool _recoveryWrittenDown;
    /// <summary>
    /// Re-queries CanMakeRecoveryKey when the flag changes, blocking a second key creation while
    /// one is running.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(MakeRecoveryKeyCommand))] private bool _recoveryBusy;

    /// <summary>
    /// The order here is the order shown. LoadAsync picks the entry matching the saved profile with
    /// First, so a saved kind with no entry here makes First throw inside LoadAsync.
    /// </summary>
    public IReadOnlyList<KindOption> Kinds { get; } = new[]
    {
        new KindOption(PrinterKind.None, "No printer yet", "Sales still work. Receipts can be seen on screen."),
        new KindOption(PrinterKind.WindowsPrinter, "USB or Bluetooth printer (installed in Windows)",
            "Install the printer in Windows first (Settings > Bluetooth & devices > Printers), then choose it here. Most receipt printers work this way."),
        new KindOption(PrinterKind.Network, "Network printer (cable or Wi-Fi)",
            "Type the printer's IP address, for example 192.168.1.50. The usual port 9100 is assumed."),
        new KindOption(PrinterKind.Serial, "Serial / COM port",
            "For USB-serial and Bluetooth printers that show up as a COM port, for example COM5 or COM5@19200."),
        new KindOption(PrinterKind.WindowsPage, "Normal page printer (laser, office, PDF)",
            "Prints the receipt as an ordinary page. Use this for printers that are not receipt printers."),
    };

    public IReadOnlyList<PaperWidth> Papers { get; } = new[] { PaperWidth.Mm80, PaperWidth.Mm58 };
    public IReadOnlyList<int> CopyChoices { get; } = new[] { 1, 2, 3 };

    /// <summary>
    /// Changing the kind raises change notices for every property derived from it, so the view
    /// updates the help text, the label and the choice between list and text box; OnKindChanged
    /// also reloads Targets.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Help), nameof(TargetLabel), nameof(NeedsTarget), nameof(TargetIsList), nameof(IsEscPos))]
    private KindOption? _kind;

    public ObservableCollection<string> Targets { get; } = new();
    [ObservableProperty] private string _target = "";

    [ObservableProperty] private PaperWidth _paper = PaperWidth.Mm80;
    [ObservableProperty] private bool _cutPaper = true;
    [ObservableProperty] private bool _openDrawer;
    [ObservableProperty] private int _copies = 1;

    [ObservableProperty] private string _businessName = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _taxNumber = "";
    [ObservableProperty] private string _footer = "";
    [ObservableProperty] private bool _showVat = true;

    [ObservableProperty] private string _message = "";
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// Filled by LoadAsync from the device record, empty when there is none, and passed to
    /// PrintTestAsync.
    /// </summary>
    private string _tillName = "";

    public SettingsViewModel(ReceiptPrinting printing, IPrinterDiscovery discovery, IDeviceStore device, Navigator nav, BackupService backups, TillHealthService health, RecoveryService recovery, UpdateCheckService updates)
    {
        _printing = printing;
        _discovery = discovery;
        _device = device;
        _nav = nav;
        _backups = backups;
        _health = health;
        _recovery = recovery;
        _updates = updates;
        // Shows whatever status the update service already holds, so opening the screen never
        // waits on a network check.
        ShowUpdate(updates.Latest);
        VersionText = "Jaldevio Hospitality " + AppInfo.Version;
        DataFolderText = AppPaths.Folder;
        SecondFolder = backups.SecondFolder ?? "";
        RefreshBackupLine();
        RefreshRecoveryLine();
        // Neither task is awaited. Printer and receipt fields keep their defaults until LoadAsync
        // finishes, and an exception from it is not observed here; RefreshNoticesAsync catches and
        // logs its own.
        _ = LoadAsync();
        _ = RefreshNoticesAsync();
    }

    public string VersionText { get; }

    private void ShowUpdate(UpdateStatus s)
    {
        // Unknown and any other state fall to the "not checked yet" text; only Available and
        // Required use the rule text.
        UpdateLine = s.State switch
        {
            UpdateState.UpToDate => "This is the newest version.",
            UpdateState.Available or UpdateState.Required => UpdateRules.Text(s),
            _ => "Not checked yet. The till asks Jaldevio Books after each sync.",
        };
        _updateUrl = s.DownloadUrl;
        CanDownloadUpdate = s.CanDownload;
    }

    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        CheckingUpdate = true;
        UpdateLine = "Asking Jaldevio Books...";
        try
        {
            // The token cancels after 20 seconds; a cancellation that surfaces as
            // OperationCanceledException is reported as no answer.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Captured before the call so an Unknown result can be judged: the "could not check"
            // line replaces ShowUpdate's text only when the status was Unknown both before and
            // after.
            var before = _updates.Latest;
            var status = await _updates.CheckAsync(cts.Token, force: true);
            ShowUpdate(status);
            if (status.State == UpdateState.Unknown && before.State == UpdateState.Unknown)
                UpdateLine = "Could not check just now. Jaldevio Books may be offline, or no installer has been published yet.";
        }
        catch (OperationCanceledException)
        {
            UpdateLine = "Jaldevio Books did not answer in time.";
        }
        finally
        {
            CheckingUpdate = false;
        }
    }

    [RelayCommand]
    private void OpenUpdate()
    {
        if (!UpdateRules.IsSafeLink(_updateUrl)) return;
        try
        {
            // UseShellExecute hands the link to the operating system's default handler instead of
            // starting it as a program.
            Process.Start(new ProcessStartInfo(_updateUrl!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Appended, so the update text stays visible with the reason after it.
            UpdateLine += $" (The link could not be opened: {ex.Message})";
        }
    }

    public string DataFolderText { get; }

    private bool CanBackUp => !BackupBusy;

    private void RefreshBackupLine()
    {
        // A null LastBackupAt means no backup yet; otherwise the time is shown in local time as
        // day, short month, year and 24-hour time.
        LastBackupText = _backups.LastBackupAt is { } at
            ? $"Last backup: {at.ToLocalTime():dd MMM yyyy HH:mm}"
            : "No backup has been made yet.";
    }

    private async Task RefreshNoticesAsync()
    {
        try
        {
            // Cleared first so each refresh replaces the list. If the health check throws, the
            // list stays empty and only a warning is logged.
            Notices.Clear();
            // Problem-level notices get "Problem: "; every other level gets "Note: ".
            foreach (var n in await _health.CheckAsync())
                Notices.Add((n.Level == NoticeLevel.Problem ? "Problem: " : "Note: ") + n.Text);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "The health check failed");
        }
    }

    [RelayCommand(CanExecute = nameof(CanBackUp))]
    private async Task BackUpNowAsync()
    {
        BackupBusy = true;
        BackupMessage = "Backing up...";
        BackupMessageIsError = false;

        var outcome = await _backups.BackUpAsync(BackupWhy.Manual);

        BackupBusy = false;
        // Outcome.Ok decides the error styling; the backup line and notices are refreshed
        // afterwards because a new backup changes both.
        BackupMessage = outcome.Message;
        BackupMessageIsError = !outcome.Ok;
        RefreshBackupLine();
        await RefreshNoticesAsync();
    }

    private void RefreshRecoveryLine()
    {
        RecoveryIsSet = _recovery.IsSet;
        // Three cases: a known creation time, a key with no time recorded, or no key at all.
        RecoveryStatus = _recovery.MadeAt is { } at
            ? $"A recovery key was made on {at.ToLocalTime():dd MMM yyyy}. Its recovery file is copied next to every backup."
            : _recovery.IsSet ? "A recovery key has been made." : "No recovery key yet. Without one, a backup cannot be opened on another computer if this one breaks.";
        RecoveryButtonText = _recovery.IsSet ? "Make a new recovery key" : "Make a recovery key";
    }

    [RelayCommand(CanExecute = nameof(CanMakeRecoveryKey))]
    private async Task MakeRecoveryKeyAsync()
    {
        RecoveryBusy = true;
        RecoveryMessage = "";
        try
        {
            // Both backup folders are passed, the second possibly null as the constructor allows;
            // the returned code is shown until the user confirms they have written it down.
            RecoveryCodeText = await _recovery.CreateAsync([_backups.PrimaryFolder, _backups.SecondFolder]);
            RecoveryWrittenDown = false;
            ShowingRecoveryKey = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The recovery key could not be made");
            RecoveryMessage = "The recovery key could not be made: " + ex.Message;
        }
        finally
        {
            RecoveryBusy = false;
        }
    }

    private bool CanMakeRecoveryKey => !RecoveryBusy;

    [RelayCommand]
    private async Task PrintRecoveryKeyAsync()
    {
        // The device and receipt settings are read outside the try, so an error while reading them
        // does not end up in RecoveryMessage.
        var device = await _device.GetAsync();
        var receipt = await _printing.GetReceiptSettingsAsync();
        try
        {
            // A false return from Print leaves the message empty instead of reporting an error.
            RecoveryMessage = RecoveryPrinter.Print(RecoveryCodeText, receipt.BusinessName, device?.TillName ?? "")
                ? "Sent to the printer." : "";
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Printing the recovery key failed");
            RecoveryMessage = "The page could not be printed: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(RecoveryWrittenDown))]
    private void CloseRecoveryKey()
    {
        ShowingRecoveryKey = false;
        // The code is cleared so it is no longer bound to the screen; the status and notices are
        // refreshed because a key now exists.
        RecoveryCodeText = "";
        RefreshRecoveryLine();
        _ = RefreshNoticesAsync();
    }

    [RelayCommand]
    private void SaveSecondFolder()
    {
        // SetSecondFolder returns null on success or an error text; a blank folder is accepted and
        // means backups stay on this computer.
        var error = _backups.SetSecondFolder(SecondFolder);
        BackupMessageIsError = error is not null;
        BackupMessage = error ?? (string.IsNullOrWhiteSpace(SecondFolder)
            ? "Backups will stay on this computer only."
            : "Saved. From now on every backup is also copied there.");
    }

    public string Help => Kind?.Help ?? "";
    /// <summary>
    /// False both with no selection and for None, which hides the target field.
    /// </summary>
    public bool NeedsTarget => Kind is not null && Kind.Kind is not PrinterKind.None;
    /// <summary>
    /// Network is left out, so its address is typed as free text rather than picked from a list.
    /// </summary>
    public bool TargetIsList => Kind?.Kind is PrinterKind.WindowsPrinter or PrinterKind.Serial or PrinterKind.WindowsPage;
    /// <summary>
    /// WindowsPage and None are the kinds excluded, so the settings shown for this flag apply only
    /// to the three listed kinds.
    /// </summary>
    public bool IsEscPos => Kind?.Kind is PrinterKind.Network or PrinterKind.Serial or PrinterKind.WindowsPrinter;

    /// <summary>
    /// With no kind selected, the switch sees null and falls to the plain "Printer" label.
    /// </summary>
    public string TargetLabel => Kind?.Kind switch
    {
        PrinterKind.Network => "Printer address",
        PrinterKind.Serial => "COM port",
        PrinterKind.WindowsPage => "Printer (empty = the Windows default)",
        _ => "Printer",
    };

    partial void OnKindChanged(KindOption? value) => RefreshTargets();

    private void RefreshTargets()
    {
        var keep = Target;
        Targets.Clear();
        // Network, None and no selection all give an empty list.
        var items = Kind?.Kind switch
        {
            PrinterKind.WindowsPrinter or PrinterKind.WindowsPage => _discovery.WindowsPrinters(),
            PrinterKind.Serial => _discovery.SerialPorts(),
            _ => Array.Empty<string>()
        };
        foreach (var item in items)
            Targets.Add(item);
        // Keep what was typed or chosen, so switching the type around does not wipe the choice.
        Target = keep;
    }

    private async Task LoadAsync()
    {
        var profile = await _printing.GetProfileAsync();
        var receipt = await _printing.GetReceiptSettingsAsync();
        var device = await _device.GetAsync();

        _tillName = device?.TillName ?? "";

        // Setting Kind here fires OnKindChanged, which rebuilds Targets before Target is set from
        // the profile on the next line.
        Kind = Kinds.First(k => k.Kind == profile.Kind);
        Target = profile.Target;
        Paper = profile.Paper;
        CutPaper = profile.CutPaper;
        OpenDrawer = profile.OpenDrawerOnCash;
        Copies = profile.Copies;

        BusinessName = receipt.BusinessName;
        Address = receipt.Address;
        Phone = receipt.Phone;
        TaxNumber = receipt.TaxNumber;
        Footer = receipt.Footer;
        ShowVat = receipt.ShowVat;
    }

    /// <summary>
    /// A missing kind becomes None and a null target becomes an empty string, trimmed, so Validate
    /// always receives a complete profile.
    /// </summary>
    private PrinterProfile Profile() => new(
        Kind?.Kind ?? PrinterKind.None,
        (Target ?? "").Trim(),
        Paper,
        CutPaper,
        OpenDrawer,
        Copies);

    private void Say(string text, bool error = false)
    {
        Message = text;
        MessageIsError = error;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var profile = Profile();
        // Validate returns null when the profile is acceptable, or the message to show.
        var error = profile.Validate();
        if (error is not null)
        {
            Say(error, true);
            return;
        }

        // The profile is saved before the receipt settings; if that save throws, the receipt text
        // is not saved either. Receipt fields are trimmed before storing.
        await _printing.SaveProfileAsync(profile);
        await _printing.SaveReceiptSettingsAsync(new ReceiptSettings(
            BusinessName.Trim(), Address.Trim(), Phone.Trim(), TaxNumber.Trim(), Footer.Trim(), ShowVat));
        Say("Saved.");
    }

    [RelayCommand]
    private async Task TestPrintAsync()
    {
        var profile = Profile();
        var error = profile.Validate();
        if (error is not null)
        {
            Say(error, true);
            return;
        }
        // Checked after Validate because a test print needs a real printer type, while Save has no
        // such check.
        if (profile.Kind == PrinterKind.None)
        {
            Say("Choose a printer type first.", true);
            return;
        }

        // Busy brackets only the print call; the result message then replaces the "Printing" text.
        Busy = true;
        Say("Printing a test receipt...");
        var result = await _printing.PrintTestAsync(profile, _tillName);
        Busy = false;

        Say(result.Ok ? "Test receipt sent to the printer. If it came out, press Save." : result.Message, !result.Ok);
    }

    [RelayCommand]
    private async Task OpenDrawerAsync()
    {
        var profile = Profile();
        var error = profile.Validate();
        if (error is not null)
        {
            Say(error, true);
            return;
        }
        // OpenDrawerAsync takes no profile, so the settings on screen are stored first for it to
        // use; pressing this button therefore also commits printer edits.
        await _printing.SaveProfileAsync(profile);
        var result = await _printing.OpenDrawerAsync();
        Say(result.Ok ? "Drawer command sent." : result.Message, !result.Ok);
    }

    [RelayCommand]
    private void Refresh()
    {
        // Queries discovery again while RefreshTargets keeps the current Target.
        RefreshTargets();
        Say("Printer list refreshed.");
    }

    [RelayCommand]
    private void Back() => _nav.Show<FloorViewModel>();
}
