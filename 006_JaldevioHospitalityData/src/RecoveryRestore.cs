using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Hardening;
using Microsoft.Data.Sqlite;

namespace Jaldevio.Hospitality.Data;

/// <summary>
/// Turn the till back on after its computer is gone, using the two things kept
/// off the device: the USB backups and the recovery key on paper. The manager
/// picks the USB folder, types the key; what comes back is the newest backup
/// that opens with that key.
/// </summary>
/// <remarks>
/// Run before the till opens, so nothing holds the database that gets
/// replaced: every pooled connection is closed first, the files present are
/// moved aside as they were, and a backup is only used once it has been
/// proven to open with the key.
/// </remarks>
public static class RecoveryRestore
{
    /// <summary>
    /// The native SQLite bundle must be initialised before any connection in this class is opened.
    /// </summary>
    static RecoveryRestore() => SQLitePCL.Batteries_V2.Init();

    /// <param name="backupFolder">
    /// The folder that holds the backups: normally the root of the USB drive.
    /// </param>
    /// <param name="recoveryKey">The key off the paper.</param>
    /// <param name="databasePath">Where the database file belongs on this device.</param>
    /// <param name="keyFilePath">Where the protected database key belongs.</param>
    /// <param name="recoveryFileDestination">Where the recovery file is put back.</param>
    public static RecoveryRestoreResult Restore(
        string backupFolder,
        string recoveryKey,
        string databasePath,
        string keyFilePath,
        string recoveryFileDestination,
        ISecretProtector protector,
        TimeProvider? clock = null)
    {
        clock ??= TimeProvider.System;
        if (string.IsNullOrWhiteSpace(backupFolder) || !Directory.Exists(backupFolder))
            return new(false, "That folder was not found. Plug in the USB drive or choose the folder that holds the backups.", null);
        if (!RecoveryCode.IsValid(recoveryKey))
            return new(false, "The recovery key is not typed correctly. It has 25 letters and digits: check each group against the paper.", null);

        // The recovery file is looked for only at the top of the chosen folder, beside the
        // backups, under this fixed name.
        var filePath = Path.Combine(backupFolder, RecoveryVault.FileName);
        if (!File.Exists(filePath))
            return new(false, $"The recovery file ({RecoveryVault.FileName}) is not in that folder. It sits next to the backups; choose the folder that has both.", null);

        RecoveryContents contents;
        // The recovery file yields the database key; every backup below is tried with it, so a
        // wrong key stops here before any file is touched.
        try { contents = RecoveryVault.Open(File.ReadAllText(filePath), recoveryKey); }
        catch (WrongRecoveryKeyException) { return new(false, "That recovery key does not open this recovery file. If a newer key was made later, use the newest one.", null); }
        catch (RecoveryFileException ex) { return new(false, ex.Message + " Try the copy on another drive.", null); }
        catch (IOException ex) { return new(false, $"The recovery file could not be read: {ex.Message}", null); }

        // the newest backup that opens with this key
        string? chosen = null;
        DateTimeOffset? chosenAt = null;
        // Only the top level of the folder is listed; the first name in newest-first order that
        // opens and passes the check wins, so a damaged newer backup is skipped for an older good
        // one.
        foreach (var name in BackupPolicy.NewestFirst(Directory.EnumerateFiles(backupFolder).Select(Path.GetFileName).OfType<string>()))
        {
            var candidate = Path.Combine(backupFolder, name);
            if (Opens(candidate, contents.DatabaseKey))
            {
                chosen = candidate;
                // The time comes from the file name through BackupPolicy, not from the file's own
                // timestamps.
                chosenAt = BackupPolicy.Parse(name).At;
                break;
            }
        }
        // Returning here leaves every file on the device as it was; nothing has been moved yet.
        if (chosen is null)
            return new(false, "No backup in that folder opens with this recovery key. The backups may be from another till, or damaged.", null);

        // the files go now: close every pooled connection, set the current
        // files aside, and put the recovered database in place
        SqliteConnection.ClearAllPools();

        // set the current files aside rather than deleting them: if this is
        // not what the manager meant, nothing is lost
        var stamp = clock.GetUtcNow().ToString("yyyyMMdd-HHmmss");
        // The database folder may not exist yet on a replacement computer.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // The main file and its write-ahead log and shared-memory files are moved together;
        // leaving an old -wal beside the restored file could get it replayed into the wrong
        // database.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var path = databasePath + suffix;
            // All three share one stamp, so the set aside can be put back as a unit; a second
            // restore in the same second overwrites the earlier set aside copies.
            if (File.Exists(path)) File.Move(path, databasePath + ".replaced-" + stamp + suffix, overwrite: true);
        }
        if (File.Exists(keyFilePath))
            File.Move(keyFilePath, keyFilePath + ".replaced-" + stamp, overwrite: true);

        // copy to the till's drive, then move into place
        var staged = databasePath + ".restoring";
        // Copying to a name beside the target first keeps the slow copy off the USB drive separate
        // from the final move, which is a rename on the same drive.
        File.Copy(chosen, staged, overwrite: true);
        File.Move(staged, databasePath, overwrite: true);

        // the database key and the device secret are protected for this
        // computer (and its user account), so both are protected afresh here
        DatabaseKey.Install(keyFilePath, protector, contents.DatabaseKey);
        // A recovery file without a device secret leaves whatever secret the backup already holds.
        if (contents.DeviceSecret is not null)
            ReprotectDeviceSecret(databasePath, contents.DatabaseKey, protector.Protect(contents.DeviceSecret));
        // Putting the recovery file back last means it only lands once the database and key are in
        // place.
        File.Copy(filePath, recoveryFileDestination, overwrite: true);

        // chosenAt is non-null here because it is set together with chosen.
        return new(true, $"Restored the backup from {chosenAt!.Value.ToLocalTime():dd MMM yyyy HH:mm}. Sales made after that time are not in it; their printed receipts and every shift already sent to Jaldevio Books are safe.", chosenAt);
    }

    /// <summary>True when the file opens with the key and passes SQLite's quick integrity check.</summary>
    private static bool Opens(string path, string key)
    {
        try
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Password = key,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA quick_check;";
            using var reader = cmd.ExecuteReader();
            // quick_check returns a single "ok" row when healthy; any other row, or extra rows
            // listing problems, counts as failure.
            return reader.Read() && reader.GetString(0) == "ok" && !reader.Read();
        }
        catch (SqliteException)
        {
            return false;
        }
    }

    /// <summary>Put this device's protected secret from the recovery file back into the restored database.</summary>
    private static void ReprotectDeviceSecret(string databasePath, string key, string protectedSecret)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Password = key,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        };
        using (var connection = new SqliteConnection(builder.ToString()))
        {
            connection.Open();
            using var cmd = connection.CreateCommand();
            // Targets the single device row; if it is absent, nothing is updated and no error is
            // raised.
            cmd.CommandText = "UPDATE Device SET SecretProtected = $p WHERE Id = 1;";
            cmd.Parameters.AddWithValue("$p", protectedSecret);
            cmd.ExecuteNonQuery();
        }
        // Clears pools so no connection with the old state lingers before the till starts.
        SqliteConnection.ClearAllPools();
    }
}
