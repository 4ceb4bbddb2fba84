using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Jaldevio.Hospitality.App.Services;
using Jaldevio.Hospitality.App.ViewModels;
using Jaldevio.Hospitality.App.Views;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Data;
using Jaldevio.Hospitality.Hardware;
using Jaldevio.Hospitality.Hub;
using Jaldevio.Hospitality.Sync;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Jaldevio.Hospitality.App;

/// <summary>
/// Boots the till: resolves which of its three roles it is playing (ADR 0040), opens
/// the local database, checks whether the device is paired, then shows pairing or
/// sign-in. Everything the till does lives in the hosted services and the
/// view models; this class only wires them together and handles failures that cannot
/// wait for a window to appear.
///
/// <para><b>Three roles, one build.</b> A till is normally a till. Placing a
/// <c>till-mode.json</c> beside it makes it the <e>hub</e> the other tills share
/// (<see cref="HubHost"/> serves the stations), or a <e>station</e> that
/// talks to that hub over its LAN instead of opening a database of its own.</para>
///
/// Related architecture decisions: ADR 0020, ADR 0034, ADR 0036, ADR 0037, ADR 0040.
/// </summary>
public partial class App : global::System.Windows.Application
{
    /// <summary>
    /// The role this till plays, read from the mode file when it starts.
    /// </summary>
    private static global::Jaldevio.Hospitality.Hub.ModeSettings _mode = new(global::Jaldevio.Hospitality.Hub.TillMode.Single, ModeSettings.DefaultPort);

    /// <summary>
    /// How this station reaches its hub, read once when the till starts.
    /// </summary>
    private static global::Jaldevio.Hospitality.Hub.HubLink? _link;

    /// <summary>What is wrong with the hub link, if it was set up and does not work.</summary>
    private static string? _linkProblem;

    /// <summary>
    /// The name of the mutex that keeps one till per computer.
    /// </summary>
    public const string InstanceName = "Jaldevio.Hospitality.Till";

    private IHost? _host;
    private global::System.Threading.Mutex? _instance;

    /// <summary>The branded splash, shown while the till boots.</summary>
    private static SplashWindow? _splash;

    /// <summary>
    /// Restarted when the splash goes up; with SplashMinimum it keeps the splash up at least 1.2
    /// seconds in all, not 1.2 seconds after the last step.
    /// </summary>
    private static readonly Stopwatch SplashClock = new();
    private static readonly TimeSpan SplashMinimum = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// Writes a note onto the splash while boot runs on it, and lets the dispatcher
    /// paint before boot carries on. Without the yield, notes changed in quick
    /// succession would never be painted.
    /// </summary>
    private async Task StatusAsync(string text)
    {
        if (_splash == null)
        {
            return;
        }
        // Status notes are ignored once the splash has been closed, so boot steps after a restore
        // dialog carry on without a splash.
        _splash.SetStatus(text);
        await global::System.Windows.Threading.Dispatcher.Yield(global::System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Closes the splash. Safe to call from anywhere and several times — the shutdown
    /// path reaches it from more than one place, and the success path routinely finds
    /// it already gone.
    /// </summary>
    private static void CloseSplash()
    {
        // Setting the field to null after closing is what makes a second call a no-op rather than
        // a second Close on the same window.
        _splash?.Close();
        _splash = null;
    }

    protected override async void OnStartup(global::System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Until the main window exists, no window closing may end the process: the splash, restore
        // window and message boxes all close before it, and only an explicit Shutdown ends
        // startup.
        ShutdownMode = global::System.Windows.ShutdownMode.OnExplicitShutdown;
        // The flag is matched as a whole argument, so only an exact "--restarted" lengthens the
        // wait for the mutex.
        var restarted = global::System.MemoryExtensions.Contains(e.Args, AppRestart.Flag);
        // One till per machine. A restarted till waits up to ten seconds for the old
        // one to let go; any other second start hits this guard rather than the two
        // altering the database together.
        _instance = new global::System.Threading.Mutex(false, InstanceName);
        bool taken;
        try
        {
            // A restarted till may start while the old process still holds the mutex, so it waits
            // up to ten seconds; any other start tries once and gives up at once.
            taken = _instance.WaitOne(restarted ? global::System.TimeSpan.FromSeconds(10) : global::System.TimeSpan.Zero);
        }
        catch (global::System.Threading.AbandonedMutexException)
        {
            // An abandoned mutex still passes ownership to this process, so a till that died
            // without releasing it does not block the next start.
            taken = true;
        }
        if (!taken)
        {
            global::System.Windows.MessageBox.Show(
                "Jaldevio Hospitality is already open on this computer. Look for it on the taskbar.",
                "Jaldevio Hospitality", global::System.Windows.MessageBoxButton.OK, global::System.Windows.MessageBoxImage.Information);
            // The mutex was never taken here, so it is disposed without release and cleared, which
            // leaves OnExit nothing to release.
            _instance.Dispose();
            _instance = null;
            Shutdown(1);
            return;
        }

        // The splash goes up before anything slow. "Loading" used to be its whole message;
        // now it moves through what is actually happening, so a long first start is
        // something to watch rather than something to wonder about.
        _splash = new SplashWindow();
        SplashClock.Restart();
        _splash.Show();
        await StatusAsync("Starting");
        // Anything that throws after this point would otherwise kill the process
        // silently. Log it, tell the operator in plain words, and keep the till up.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unhandled error");
            MessageBox.Show(
                "Something went wrong. The till will carry on; if it happens again, tell the office.\n\n" + args.Exception.Message,
                "Jaldevio Hospitality", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking it handled keeps the dispatcher running, so the till stays open after the
            // message is dismissed.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // This handler cannot stop termination; flushing here is the only chance for the fatal
            // entry to reach the log file.
            Log.Fatal(args.ExceptionObject as Exception, "Fatal error (terminating: {Terminating})", args.IsTerminating);
            Log.CloseAndFlush();
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "A background task failed and nobody was waiting for it");
            // Observing the exception keeps an unwatched background failure from being raised
            // again when the task is finalized.
            args.SetObserved();
        };

        try
        {
            Directory.CreateDirectory(AppPaths.Folder);
            Log.Logger = new LoggerConfiguration()
                .WriteTo.File(
                    Path.Combine(AppPaths.Logs, "till-.log"),
                    rollingInterval: RollingInterval.Day,
                    fileSizeLimitBytes: 1_073_741_824, // 1 GiB per day. Hitting it means the till is logging errors in a loop; this cap keeps it from eating the disk.
                    retainedFileCountLimit: 14,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            Log.Information("Jaldevio Hospitality {Version} starting on {Os}", AppInfo.Version, Environment.OSVersion);
            // Read before the database check, because the role decides whether this till has a
            // data file of its own at all.
            _mode = ModeFile.Load(AppPaths.ModeFile);
            if (_mode.Mode == TillMode.Station)
            {
                // Only a station loads a hub link; on a standalone till or a hub _link stays null
                // and no channel is built.
                _link = HubLink.Load(AppPaths.HubLinkFile, new DpapiProtector());
            }
            Log.Information("Role: {Role}", ModeSettings.Describe(_mode.Mode));

            // A first start on this computer, with neither the data file nor its key,
            // is offered a restore from backups before a fresh database is made. A
            // station has no data file of its own.
            if (_mode.Mode != TillMode.Station && !File.Exists(AppPaths.Database) && !File.Exists(AppPaths.KeyFile))
            {
                // The restore dialog is modal, so the splash is closed first rather than left
                // covering it; later status notes then go nowhere.
                CloseSplash();
                new RestoreWindow().ShowDialog();
            }

            await StatusAsync("Getting ready");

            // Built here rather than inside the DI registration, so the same channel
            // greets the hub below and serves the station's services (ADR 0040).
            HubChannel? channel = _link is { } link ? new HubChannel(link) : null;
            _host = BuildHost(_mode, channel, _link);

            await StatusAsync("Checking the till's data");
            // PrepareDatabase runs before Initialize, so a damaged or missing file is checked and
            // restored before anything opens and migrates it.
            if (!PrepareDatabase(_host.Services))
            {
                Shutdown(4);
                return;
            }

            await StatusAsync("Opening the till's data");
            var database = _host.Services.GetRequiredService<HospitalityDatabase>();
            // Initialize must come after the restore offer, otherwise it would open or create the
            // file that the operator might still replace.
            database.Initialize();
            await StatusAsync("Starting");
            await _host.StartAsync();

            var navigator = _host.Services.GetRequiredService<Navigator>();
            if (_mode.Mode == TillMode.Station)
            {
                await StatusAsync("Reaching the hub");

                // A station greets its hub before anything is shown, so a hub that
                // refuses it or cannot be reached sends the operator to pairing
                // rather than to sign-in.
                string? problem = null;
                // A station with no stored link has no channel, skips the greeting and falls
                // through to pairing with no problem set.
                if (channel != null)
                {
                    try
                    {
                        // A hub that has not answered in five seconds is off or
                        // unreachable; a startup screen should not wait longer.
                        using var timeout = new global::System.Threading.CancellationTokenSource(global::System.TimeSpan.FromSeconds(5));
                        // The five-second token cancels as OperationCanceledException, which is
                        // caught below together with HubUnavailableException as unreachable.
                        await channel.HelloAsync(timeout.Token);
                    }
                    catch (HubRejectedException rejected)
                    {
                        // The hub answered and refused this station - removed there, or a station
                        // from another group. Pairing again is the only way forward, so the
                        // question is asked now rather than with a stale list of paired stations
                        // shown to the person trying to sign in.
                        problem = "The hub no longer accepts this till (it was removed there). Connect it again with a new code.";
                        Log.Warning("The hub rejected this station: {Message}", rejected.Message);
                        // The stored link must go too, or the pairing window finds it
                        // and connects again to a hub that refused it.
                        try { File.Delete(AppPaths.HubLinkFile); } catch (IOException) { }
                        // Cleared so the pairing screen below is handed no link and starts a fresh
                        // pairing.
                        _link = null;
                    }
                    catch (Exception offline) when (offline is HubUnavailableException or OperationCanceledException)
                    {
                        problem = "The hub could not be reached. Check the hub PC is on and its till is open, and that this PC is on the same network.";
                        Log.Warning("The hub could not be reached: {Message}", offline.Message);
                    }
                }
                // The link survives a failure to reach the hub, but with a problem to
                // report the pairing screen is shown rather than sign-in.
                if (_link == null || problem != null)
                {
                    // StationState carries the link and the problem to the pairing view model,
                    // which reads them from the same singleton.
                    var state = _host.Services.GetRequiredService<StationState>();
                    state.Link = _link;
                    state.Problem = problem;
                    navigator.Show<StationPairingViewModel>();
                }
                else
                {
                    navigator.Show<SignInViewModel>();
                }
            }
            else
            {
                var deviceStore = _host.Services.GetRequiredService<IDeviceStore>();
                // A null device means this till was never paired with the office, so pairing comes
                // before sign-in.
                var device = await deviceStore.GetAsync();
                if (device is null)
                {
                    navigator.Show<PairingViewModel>();
                }
                else
                {
                    navigator.Show<SignInViewModel>();
                }
            }

            var main = new MainWindow
            {
                DataContext = _host.Services.GetRequiredService<MainViewModel>()
            };
            // Shutdown with no code exits with zero, unlike the failure paths that pass 1 to 4.
            main.Closed += (_, _) => Shutdown();
            MainWindow = main;
            await StatusAsync("Ready");

            // The branding needs a moment to be seen; a splash that vanishes the
            // instant it appears reads as a flicker, not as a deliberate choice.
            var remaining = SplashMinimum - SplashClock.Elapsed;
            // When the splash was closed for a restore dialog there is nothing to hold on screen,
            // so no delay is added.
            if (_splash is not null && remaining > TimeSpan.Zero)
            {
                await Task.Delay(remaining);
            }

            main.Show();
            // Only now does closing the main window end the till; until it exists,
            // the failure exits below shut down explicitly.
            ShutdownMode = global::System.Windows.ShutdownMode.OnMainWindowClose;
            // Yields until the window has loaded and rendered, so Activate brings forward a
            // painted window before the splash leaves.
            await global::System.Windows.Threading.Dispatcher.Yield(global::System.Windows.Threading.DispatcherPriority.ContextIdle);
            main.Activate();
            CloseSplash();
        }
        catch (DatabaseKeyUnreadableException keyUnreadable)
        {
            CloseSplash();
            Log.Error(keyUnreadable, "The database key cannot be read");
            if (MessageBox.Show(
                    keyUnreadable.Message +
                    "\n\nOpen the till on the Windows account and computer it was set up on." +
                    "\n\nIf this is a replacement computer, choose Yes to restore the till from its backups with the recovery key. The files here are kept aside, not deleted. Otherwise choose No.",
                "Jaldevio Hospitality", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
            {
                // The files go aside with a time stamp, never deleted, so nothing is
                // lost to a wrong click.
                try
                {
                    var stamp = global::System.DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    // Pooled connections can keep the database files open, which would make the
                    // moves below fail.
                    SqliteConnection.ClearAllPools();
                    // The -wal and -shm files belong with the database; leaving them behind could
                    // mix them into a restored file.
                    foreach (var path in new[] { AppPaths.Database, AppPaths.Database + "-wal", AppPaths.Database + "-shm", AppPaths.KeyFile })
                    {
                        if (File.Exists(path))
                        {
                            // With a one-second stamp, a second attempt in the same second
                            // replaces the earlier copies, hence overwrite.
                            File.Move(path, path + ".unreadable-" + stamp, overwrite: true);
                        }
                    }
                    var restore = new RestoreWindow();
                    restore.ShowDialog();
                    if (restore.Restored)
                    {
                        // The restored key is read on the next start.
                        MessageBox.Show("Open Jaldevio Hospitality again to start the restored till.", "Jaldevio Hospitality", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception failure)
                {
                    Log.Error(failure, "Setting the unreadable files aside failed");
                    MessageBox.Show("The files could not be set aside: " + failure.Message, "Jaldevio Hospitality", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // Exit code 2 is used whether or not a restore ran, because the restored key is read
            // only on the next start.
            Shutdown(2);
        }
        catch (SchemaTooNewException tooNew)
        {
            CloseSplash();
            Log.Error(tooNew, "The database is newer than this app");
            MessageBox.Show(tooNew.Message + "\n\nInstall the latest Jaldevio Hospitality and try again.", "Jaldevio Hospitality", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 3 marks a database from a newer version; nothing is changed on disk on
            // this path.
            Shutdown(3);
        }
        catch (Exception bootFailure)
        {
            CloseSplash();
            Log.Error(bootFailure, "The till could not start");
            MessageBox.Show("The till could not start: " + bootFailure.Message, "Jaldevio Hospitality", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
        finally
        {
            // Whatever path boot took, the splash must not be left covering the
            // screen; closing it twice is harmless.
            CloseSplash();
        }
    }

    /// <summary>
    /// Checks the local database once, before anything opens it, and handles a file that
    /// will not open, a corrupt one, and one that just came from a newer version of the app.
    /// </summary>
    /// <returns>
    /// <c>true</c> when startup should carry on: the file checked out, a backup was
    /// restored, or the file is missing and the operator chose to start with a fresh one.
    /// </returns>
    /// <remarks>
    /// Only the file that holds sales is opened; logs, backups and settings are left
    /// alone. A corrupt database is never deleted (ADR 0020) - the damaged file is kept.
    /// </remarks>
    private static bool PrepareDatabase(IServiceProvider services)
    {
        var maintenance = services.GetRequiredService<DatabaseMaintenance>();
        // Both copies are searched: if the local folder is what was lost, the second
        // copy is the only way back (ADR 0034).
        var folders = new[] { AppPaths.Backups, services.GetRequiredService<BackupService>().SecondFolder };

        // A missing file with no backups anywhere passes straight through, so a fresh database is
        // made without asking.
        if (maintenance.DatabaseFileExists)
        {
            // Read-only and side-effect free. A damaged file is reported, not repaired.
            var check = maintenance.CheckIntegrity();
            if (!check.Ok)
            {
                Log.Error("The database failed its check: {Message}", check.Message);
                // A damaged file that is not restored stops startup, so the till never runs on a
                // file that failed its check.
                return OfferRestore(maintenance, folders, "The till's data file is damaged.", mayContinueWithoutRestore: false);
            }
        }
        else if (folders.SelectMany(f => maintenance.ListBackups(f)).Any())
        {
            // A fresh, empty database here would open as a brand-new till with every
            // product and every sale gone, and nothing on screen would say so.
            Log.Warning("The database file is missing but backups exist");
            if (!OfferRestore(maintenance, folders, "The till's data file is missing, but there are backups of it.", mayContinueWithoutRestore: true))
            {
                return false;
            }
        }

        // Checked after any restore, so a backup that came from an older version is also backed up
        // before it is migrated.
        if (maintenance.NeedsMigration())
        {
            // Before the move, so a migration that goes wrong still leaves the old data
            // behind it. A failed backup does not stop the move; it is logged and the
            // update carries on.
            try
            {
                maintenance.Backup(AppPaths.Backups, Jaldevio.Hospitality.Core.Hardening.BackupWhy.BeforeUpdate);
                Log.Information("Backed up before the database is updated");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "The backup before the update could not be made; carrying on with the update");
            }
        }

        return true;
    }

    /// <summary>
    /// Asks before touching the database. Only ever offers a restore; never deletes.
    /// </summary>
    private static bool OfferRestore(DatabaseMaintenance maintenance, IEnumerable<string> folders, string problem, bool mayContinueWithoutRestore = false)
    {
        // A modal dialog would otherwise sit behind the splash and read as a hang.
        CloseSplash();

        var folderList = folders.ToList();
        // Backups from every folder are merged and the newest by time is offered, whichever folder
        // holds it.
        var newest = folderList.SelectMany(f => maintenance.ListBackups(f)).OrderByDescending(b => b.At).FirstOrDefault();
        if (newest is null)
        {
            MessageBox.Show(
                problem + "\n\nNo backup was found to restore from. Ask the office for help; do not delete anything in " + AppPaths.Folder + ".",
                "Jaldevio Hospitality", MessageBoxButton.OK, MessageBoxImage.Error);
            // With nothing to restore, carrying on is allowed only where the caller allows it.
            return mayContinueWithoutRestore;
        }

        var result = MessageBox.Show(
            $"{problem}\n\n" +
            $"Jaldevio Hospitality can restore the newest backup, from {newest.At.ToLocalTime():dd MMM yyyy HH:mm}.\n\n" +
            "Sales made after that time are not in the backup. Their printed receipts and every shift already sent to Jaldevio Books are safe. " +
            (mayContinueWithoutRestore
                ? "Choose No to start the till with a fresh, empty database instead."
                : "The damaged file is kept aside, not deleted. Choose No to close the till without changing anything.") +
            "\n\nRestore the backup?",
            "Jaldevio Hospitality", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes)
        {
            return mayContinueWithoutRestore;
        }

        var restored = maintenance.RestoreLatest(folderList);
        Log.Warning("Restore from backup: {Restored} {Message} (damaged file kept as {Kept})", restored.Restored, restored.Message, restored.DamagedKeptAs);
        MessageBox.Show(
            restored.Restored
                ? restored.Message + (restored.DamagedKeptAs is null ? "" : "\n\nThe damaged file was kept as " + Path.GetFileName(restored.DamagedKeptAs) + ".")
                : restored.Message,
            "Jaldevio Hospitality", MessageBoxButton.OK, restored.Restored ? MessageBoxImage.Information : MessageBoxImage.Error);
        // A failed restore still lets a missing-file start go on with a fresh database, but never
        // a damaged-file start.
        return restored.Restored || mayContinueWithoutRestore;
    }

    private static IHost BuildHost(ModeSettings mode, global::Jaldevio.Hospitality.Hub.HubChannel? channel, global::Jaldevio.Hospitality.Hub.HubLink? link)
    {
        // The content root is the app folder, so configuration is read beside the executable
        // whatever the working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });

        // A missing Till section gives default options rather than null.
        var options = builder.Configuration.GetSection("Till").Get<TillOptions>() ?? new TillOptions();

        builder.Services.AddSerilog(Log.Logger);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(TimeProvider.System);

        builder.Services.AddSingleton<ISecretProtector, DpapiProtector>();
        builder.Services.AddHospitalityData(new HospitalityDatabaseOptions(AppPaths.Database, AppPaths.KeyFile));

        // A station's database is the hub's. Every service that asks for
        // HospitalityDatabase is handed the proxy instead, so reads, writes and
        // stock changes all go to the one place (ADR 0040).
        if (mode.Mode == TillMode.Station && channel is not null)
        {
            // Registered after AddHospitalityData so the station's registration can take the place
            // of the local database.
            builder.Services.AddHubStation(channel);
        }

        builder.Services.AddSingleton(mode);
        builder.Services.AddSingleton<StationState>();
        builder.Services.AddSingleton<HubHost>();
        if (mode.Mode == TillMode.Hub)
        {
            // HubHost is a singleton on every role, but only a hub runs it as a hosted service;
            // the same instance is started and resolved.
            builder.Services.AddHostedService(sp => sp.GetRequiredService<HubHost>());
        }
        builder.Services.AddSingleton<IBooksApi>(_ =>
        {
            // Connections are recycled so a DNS change on the office network is
            // picked up rather than one connection being held for the till's whole life.
            var booksClient = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5)
            })
            {
                // Applies to each request to the office, so a slow call fails after thirty seconds
                // rather than holding the sync.
                Timeout = TimeSpan.FromSeconds(30)
            };
            return new BooksApi(booksClient);
        });
        builder.Services.AddSingleton<IDeviceTokenProvider, DeviceTokenProvider>();
        builder.Services.AddSingleton<PairingService>();
        if (mode.Mode == TillMode.Station && channel is not null)
        {
            // A station does not talk to the office itself; its sync reports against
            // the hub, and its outbox stands in for the one the hub drains (ADR 0040).
            builder.Services.AddSingleton<ITillSyncService>(sp => new StationSync(
                sp.GetRequiredService<TimeProvider>(), link?.Host ?? "hub"));
            builder.Services.AddSingleton<IOutboxSender, StationOutbox>();
        }
        else
        {
            builder.Services.AddSingleton<ITillSyncService, TillSyncService>();
            builder.Services.AddSingleton<IOutboxSender, OutboxSender>();
        }
        builder.Services.AddSingleton<IAppVersion, AppVersionProvider>();
        builder.Services.AddSingleton<UpdateCheckService>();
        builder.Services.AddSingleton(sp => new SyncLoop(
            sp.GetRequiredService<ITillSyncService>(),
            TimeSpan.FromMinutes(Math.Clamp(options.SyncMinutes, 1, 60)),
            // The outbox is drained by the same loop, so queued work goes out with
            // the next sync.
            outbox: sp.GetRequiredService<IOutboxSender>()));
        // A station registers SyncLoop but no hosted service drives it, so its sync does not run
        // in the background.
        if (mode.Mode != TillMode.Station)
        {
            builder.Services.AddHostedService<SyncHostedService>();
        }

        builder.Services.AddSingleton<RecoveryService>();
        builder.Services.AddSingleton<BackupService>();
        if (mode.Mode != TillMode.Station)
        {
            // A station shares the hub's database and files, so it must not make its own
            // copies of them - the hub's backup covers the whole building.
            builder.Services.AddHostedService<BackupHostedService>();
        }
        builder.Services.AddSingleton<TillHealthService>();
        builder.Services.AddSingleton<SignInService>();
        builder.Services.AddSingleton<IPrintTransportFactory, PrintTransportFactory>();
        builder.Services.AddSingleton<IPrinterDiscovery, PrinterDiscovery>();
        builder.Services.AddSingleton<ReceiptPrinting>();
        builder.Services.AddSingleton<TillSession>();
        builder.Services.AddSingleton<Navigator>();
        builder.Services.AddSingleton<AlertCentre>();
        builder.Services.AddSingleton<StayMonitor>();
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddTransient<PairingViewModel>();
        builder.Services.AddTransient<SignInViewModel>();
        builder.Services.AddTransient<StaffPinsViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();
        builder.Services.AddTransient<ShiftViewModel>();
        builder.Services.AddTransient<ReturnViewModel>();

        // The departments (ADR 0036): desks that share the database and printers with the
        // till, started separately so the till runs without them.
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Dining.DiningDesk>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Rooms.FrontDeskDesk>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Rooms.FolioDesk>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Rooms.RoomChargeDesk>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Rooms.HousekeepingDesk>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Rooms.NightAuditDesk>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Rooms.RoomSetupDesk>();
        builder.Services.AddSingleton<DeskHandoff>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Dining.DiningSettings>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Rooms.FrontDeskSettings>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Dining.DiningSetup>();
        builder.Services.AddSingleton<Jaldevio.Hospitality.Core.Printing.TicketPrinting>();
        if (mode.Mode != TillMode.Station)
        {
            // On a station, the hub's own till prints tickets: every station's database
            // is that one, so the one that prints is whoever is connected to the printer.
            builder.Services.AddHostedService<TicketPrintHostedService>();
        }
        builder.Services.AddTransient<FloorViewModel>();
        builder.Services.AddTransient<DiningSetupViewModel>();
        builder.Services.AddTransient<KitchenViewModel>();
        builder.Services.AddTransient<FrontDeskViewModel>();
        builder.Services.AddTransient<FolioViewModel>();
        builder.Services.AddTransient<HousekeepingViewModel>();
        builder.Services.AddTransient<NightAuditViewModel>();
        builder.Services.AddTransient<HubViewModel>();
        builder.Services.AddTransient<RoomSetupViewModel>();
        builder.Services.AddTransient<StockViewModel>();
        builder.Services.AddTransient<SalesViewModel>();
        builder.Services.AddTransient<StationPairingViewModel>();

        return builder.Build();
    }

    protected override void OnExit(global::System.Windows.ExitEventArgs e)
    {
        if (_host is not null)
        {
            // Three seconds bounds how long services may take to stop; any error is dropped so
            // logging and the mutex release below still run.
            try { Task.Run(() => _host.StopAsync(TimeSpan.FromSeconds(3))).GetAwaiter().GetResult(); }
            catch { }
            _host.Dispose();
        }
        Log.Information("Jaldevio Hospitality closed");
        Log.CloseAndFlush();
        try
        {
            // Releasing a mutex this process does not own throws ApplicationException, which is
            // caught below.
            _instance?.ReleaseMutex();
        }
        catch (global::System.ApplicationException)
        {
            // Never taken, for instance when this process did not get past starting up.
        }
        _instance?.Dispose();
        base.OnExit(e);
    }
}
