using Jaldevio.Hospitality.Core.Hardening;
using Jaldevio.Hospitality.Data;
using Serilog;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>The outcome of a backup, for showing to the person who asked for it.</summary>
public sealed record BackupOutcome(bool Ok, string Message);

/// <summary>
/// Makes the till's copies: on this computer, and, when one has been chosen,
/// in a second folder that is usually on a USB drive.
///
/// Only one backup is ever made at a time.
/// </summary>
public sealed class BackupService
{
    private readonly DatabaseMaintenance _maintenance;
    private readonly RecoveryService _recovery;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Lets one backup run at a time: a manual one and the automatic one queue rather than overlap.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    public BackupService(DatabaseMaintenance maintenance, RecoveryService recovery,
        TimeProvider clock)
    {
        _maintenance = maintenance;
        _recovery = recovery;
        _clock = clock;
    }

    /// <summary>Raised after a backup is made, or the second folder changes.</summary>
    public event Action? Changed;

    public string PrimaryFolder => AppPaths.Backups;

    /// <summary>The second folder, or <c>null</c> when none has been chosen.</summary>
    public string? SecondFolder
    {
        get
        {
            try
            {
                // A missing, empty or unreadable file all mean "no second folder".
                if (!File.Exists(AppPaths.BackupFolderFile)) return null;
                var text = File.ReadAllText(AppPaths.BackupFolderFile).Trim();
                return text.Length > 0 ? text : null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Chooses the second folder, or stops using one with an empty string.
    /// Returns a message to show, or <c>null</c> when it worked.
    /// </summary>
    public string? SetSecondFolder(string folder)
    {
        // Null and whitespace are treated as empty, which turns the second folder off.
        folder = (folder ?? "").Trim();

        try
        {
            if (folder.Length == 0)
            {
                if (File.Exists(AppPaths.BackupFolderFile)) File.Delete(AppPaths.BackupFolderFile);
                Changed?.Invoke();
                return null;
            }

            if (!Path.IsPathRooted(folder))
                return "Type the full path of the folder, for example E:\\JaldevioBackups.";

            // Compared case-insensitively after resolving and trimming trailing slashes, so
            // "C:\x\" and "c:\X" count as the same folder.
            if (string.Equals(
                    Path.GetFullPath(folder).TrimEnd('\\', '/'),
                    Path.GetFullPath(PrimaryFolder).TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
                return "That is the folder the till already uses. Choose a different one, " +
                       "ideally on another drive.";

            Directory.CreateDirectory(folder);

            // Make sure the till can really write there: a USB stick that has
            // been taken out, or a folder that needs permission, must not be
            // discovered on the day that matters.
            var probe = Path.Combine(folder, ".jaldevio-write-test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);

            File.WriteAllText(AppPaths.BackupFolderFile, folder);
            Changed?.Invoke();
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or ArgumentException or NotSupportedException)
        {
            return "The till cannot write to that folder: " + ex.Message;
        }
    }

    /// <summary>The date of the most recent backup, or <c>null</c> when there is none.</summary>
    public DateTimeOffset? LastBackupAt =>
        BackupPolicy.Latest(_maintenance.ListBackups(PrimaryFolder)
            .Concat(_maintenance.ListBackups(SecondFolder))
            .Select(b => b.Name));

    /// <summary>
    /// Makes a backup now and refreshes the recovery file.
    /// Never throws: the till keeps running even when a drive is missing.
    /// </summary>
    public async Task<BackupOutcome> BackUpAsync(string why)
    {
        // Released in the finally, and Changed is raised even when the backup fails, so screens
        // refresh either way.
        await _one.WaitAsync();
        try
        {
            return await Task.Run(() =>
            {
                string path;
                try
                {
                    // Without the local copy there is nothing to send on, so a failure here ends
                    // the backup.
                    path = _maintenance.Backup(PrimaryFolder, why).Path;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Backup ({Why}) failed", why);
                    return new BackupOutcome(false,
                        "The backup could not be made: " + ex.Message);
                }

                var second = SecondFolder;

                if (second is not null)
                {
                    try
                    {
                        Directory.CreateDirectory(second);
                        File.Copy(path, Path.Combine(second, Path.GetFileName(path)), overwrite: true);
                        // Prunes old backups in the second folder too, so the drive does not fill
                        // up.
                        _maintenance.Prune(second);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // The first copy is still safe.
                        Log.Warning(ex, "Copy of the backup to {Folder} failed", second);
                        // A failed second copy returns early, so the recovery file is not
                        // refreshed for this backup.
                        return new BackupOutcome(false, $"Backed up on this computer. The copy to {second} failed ({ex.Message}). Is the drive plugged in?");
                    }
                }

                try
                {
                    // Runs synchronously because this is already on a pool thread; a failure here
                    // is logged but does not fail the backup.
                    _recovery.RefreshAsync([PrimaryFolder, second]).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "The recovery file could not be refreshed");
                }

                Log.Information("Backup ({Why}) made: {Path}", why, path);
                return new BackupOutcome(true,
                    second is null
                        ? "Backed up on this computer. Choose a second folder (a USB drive) " +
                          "to keep a copy somewhere else too."
                        : "Backed up on this computer and in " + second + ".");
            });
        }
        finally
        {
            _one.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>Makes one only when today's has not been made yet.</summary>
    public async Task RunDueAsync()
    {
        // Checked on every half-hour tick, so it must stay cheap and not back up twice on the same
        // day.
        if (BackupPolicy.IsDue(LastBackupAt, _clock.GetUtcNow()))
            await BackUpAsync(BackupWhy.Auto);
    }
}
