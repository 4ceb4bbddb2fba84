using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jaldevio.Hospitality.Core.Hardening;
using Microsoft.Data.Sqlite;

namespace Jaldevio.Hospitality.Data;

/// <summary>
/// What the state probe reports about the file the till will open.
/// </summary>
/// <param name="Ok">True when SQLite called the file a good database.</param>
/// <param name="Message">
/// "ok" on a good file, otherwise what SQLite said is wrong. The text is
/// SQLite's own and is logged verbatim, so the first report names the real
/// failure rather than a generic one.
/// </param>
public sealed record IntegrityResult(bool Ok, string Message);

/// <summary>Where a backup went and how big it is.</summary>
public sealed record BackupResult(string Path, long Bytes);

/// <summary>What came back when the database had to be restored.</summary>
public sealed record RestoreResult(
    bool Restored,
    string Message,
    string? From = null,
    string? DamagedKeptAs = null);

/// <summary>One file in the backups folder.</summary>
public sealed record BackupFile(string Path, string Name, DateTimeOffset At, string Why, long Bytes);

/// <summary>
/// Everything that looks after the database file itself.
/// </summary>
public sealed class DatabaseMaintenance
{
    /// <summary>
    /// Not readonly, but nothing shown reassigns it.
    /// </summary>
    private HospitalityDatabase _database;
    private readonly TimeProvider _clock;

    public DatabaseMaintenance(HospitalityDatabase database, TimeProvider? clock = null)
    {
        this._database = database;
        // An injected clock lets backup names, pruning and the corrupt-file suffix be tested at a
        // fixed time.
        _clock = clock ?? TimeProvider.System;
    }

    // ----- Looking at the file ---------------------------------------------

    /// <summary>Is there a file at all? On a first run there is not.</summary>
    public bool DatabaseFileExists => File.Exists(_database.DatabasePath);

    /// <summary>Ask SQLite whether the file it is about to read is in one piece.</summary>
    public IntegrityResult CheckIntegrity() => CheckFile(_database.DatabasePath);

    /// <summary>Ask SQLite whether a given file is in one piece.</summary>
    public IntegrityResult CheckFile(string path)
    {
        if (!File.Exists(path))
        {
            return new IntegrityResult(Ok: false, Message: "The file is missing.");
        }

        try
        {
            // Opens the given path, not the till's own file, so the same check serves backups and
            // candidates.
            using var connection = _database.OpenConnection(path);
            using var command = connection.CreateCommand();

            // quick_check and not integrity_check, because this runs on the way
            // to the first query and integrity_check on a full SaleLine table
            // takes a while. It still decrypts every page it looks at, which is
            // most of what makes a damaged file unreadable. ADR-0012.
            command.CommandText = "PRAGMA quick_check;";

            using var reader = command.ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
            {
                rows.Add(reader.GetString(0));
            }

            // A good file answers with exactly one row reading "ok"; anything else, including no
            // rows, counts as a failure.
            if (rows.Count == 1 && rows[0] == "ok")
            {
                return new IntegrityResult(Ok: true, Message: "ok");
            }

            // SQLite answers row by row. There are rarely many, but three lines
            // is all anyone can act on and the full list is in the file anyway.
            return new IntegrityResult(Ok: false, Message: string.Join("; ", rows.Take(3)));
        }
        catch (SqliteException ex)
        {
            // A wrong key or a non-database file usually surfaces here on open or first read, and
            // its message becomes the result.
            return new IntegrityResult(Ok: false, Message: ex.Message);
        }
    }

    /// <summary>
    /// Has this build an upgrade waiting for the file?
    ///
    /// True only when the file is readable and its version sits below the
    /// highest script this build ships. The migrator owns the other two cases:
    /// a file that is not there yet is created by migrating, which is not a
    /// backup situation, and a file it cannot read at all is the damaged path.
    /// ADR-0012.
    /// </summary>
    public bool NeedsMigration()
    {
        if (!DatabaseFileExists)
        {
            return false;
        }

        // With no shipped scripts latest is 0, and no version is below 0, so this answers false.
        var latest = SchemaMigrator.LoadScripts().LastOrDefault()?.Version ?? 0;

        try
        {
            using var connection = _database.OpenConnection();
            using var command = connection.CreateCommand();
            // COALESCE makes an empty SchemaVersion table read as version 0.
            command.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaVersion";

            return Convert.ToInt32(command.ExecuteScalar()) < latest;
        }
        catch (SqliteException)
        {
            // Unreadable is not "needs an upgrade", and starting the migrator
            // against an unreadable file is exactly what this class stops us
            // doing. Answering "no" here sends bring-up down the damaged path.
            return false;
        }
    }

    // ----- Backups ----------------------------------------------------------

    /// <summary>
    /// Write a copy of the database into the backups folder.
    ///
    /// The copy goes through SQLite's backup API, so it is taken while the till
    /// is running and is internally consistent even with sales being written
    /// between pages. Copying the file with File.Copy would not be.
    ///
    /// The copy is checked before it is kept. A backup that does not open
    /// because the disk was half full at the time is the sort of file nobody
    /// finds out about until the day it is needed.
    /// </summary>
    public BackupResult Backup(string folder, string why)
    {
        Directory.CreateDirectory(folder);

        var destination = Path.Combine(
            folder,
            BackupPolicy.FileName(_clock.GetUtcNow(), why));

        // The name is built from the time to the second plus why, so a second call within that
        // second returns the existing file without checking or pruning.
        if (File.Exists(destination))
        {
            // Two runs in the same second collapse onto one file rather than
            // producing two identical ones.
            return new BackupResult(destination, new FileInfo(destination).Length);
        }

        // The copy lands in a ".tmp" file first, so a half-written or failed backup never carries
        // a name the policy parses as a backup.
        var temporary = destination + ".tmp";
        try
        {
            using (var source = _database.OpenConnection())
            using (var target = _database.OpenConnection(temporary, create: true))
            {
                // The using block closes both connections before CheckFile reopens the temporary
                // file and before the move, so no handle holds it open.
                source.BackupDatabase(target);
            }

            var check = CheckFile(temporary);
            if (!check.Ok)
            {
                throw new IOException($"The backup copy did not pass its check: {check.Message}");
            }

            File.Move(temporary, destination, overwrite: true);
        }
        catch
        {
            // Removes the partial copy on any failure, then rethrows the original error.
            TryDelete(temporary);
            throw;
        }

        // Pruning runs only after a new backup is in place, so a failed backup never shrinks the
        // set.
        Prune(folder);
        return new BackupResult(destination, new FileInfo(destination).Length);
    }

    /// <summary>Every backup in the folder, newest first.</summary>
    public IReadOnlyList<BackupFile> ListBackups(string folder)
    {
        // A blank or missing folder yields an empty list rather than an exception, so
        // RestoreLatest can be handed folders that do not exist.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            return Array.Empty<BackupFile>();
        }

        var found = new List<BackupFile>();
        foreach (var path in Directory.EnumerateFiles(folder))
        {
            var parsed = BackupPolicy.Parse(path);
            if (parsed is null)
            {
                // Files whose names the policy does not recognise, including ".tmp" leftovers, are
                // not listed.
                continue;
            }

            found.Add(new BackupFile(
                path,
                Path.GetFileName(path),
                parsed.At,
                parsed.Why,
                new FileInfo(path).Length));
        }

        return found.OrderByDescending(b => b.At).ToList();
    }

    /// <summary>Delete what falls outside the retention policy.</summary>
    public void Prune(string folder)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        var names = Directory.EnumerateFiles(folder).Select(Path.GetFileName).OfType<string>();
        // BackupPolicy decides by name and current time alone; files it does not list are kept.
        foreach (var doomed in BackupPolicy.ToDelete(names, _clock.GetUtcNow()))
        {
            TryDelete(Path.Combine(folder, doomed));
        }
    }

    // ----- Putting one back -------------------------------------------------

    /// <summary>
    /// Put the most recent readable backup back in place of the database.
    ///
    /// "The most recent" is honest only if the newest file may be damaged too,
    /// so every candidate is checked and the first one that passes wins. That
    /// search is what keeps the promise on the till's first page: a banner that
    /// says Restore is not a lie about what Restore will give back.
    ///
    /// The damaged file is kept, under a new name beside the old one, until the
    /// day something needs to read what went wrong.
    /// </summary>
    public RestoreResult RestoreLatest(IEnumerable<string> folders)
    {
        // Several folders are merged into one list ordered by time, so the newest good copy wins
        // regardless of which folder holds it.
        var candidates = folders
            .SelectMany(folder => ListBackups(folder))
            .OrderByDescending(b => b.At)
            .ToList();

        if (candidates.Count == 0)
        {
            return new RestoreResult(
                Restored: false,
                Message: "No backup was found.");
        }

        BackupFile? chosen = null;
        foreach (var candidate in candidates)
        {
            // Each check opens a candidate fully, so a long run of damaged backups costs one open
            // per file until one passes.
            if (CheckFile(candidate.Path).Ok)
            {
                chosen = candidate;
                break;
            }
        }

        if (chosen is null)
        {
            return new RestoreResult(
                Restored: false,
                Message: $"{candidates.Count} backup(s) were found but none of them is readable.");
        }

        // Give the file back to the filesystem. Under the pooled provider the
        // connections are per-statement and therefore already closed, but the
        // pool may still be holding a handle open, and on Windows that handle
        // is what keeps the rename below from working.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        string? kept = null;
        if (File.Exists(_database.DatabasePath))
        {
            // The suffix is to the second, e.g. "till.db.corrupt-20240102-030405"; a second
            // restore in the same second overwrites the earlier kept copy.
            kept = _database.DatabasePath
                + ".corrupt-"
                + _clock.GetUtcNow().ToString("yyyyMMdd-HHmmss");

            // The main file and its -wal and -shm companions move together, so the kept copy stays
            // readable as SQLite would have seen it.
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                if (File.Exists(_database.DatabasePath + suffix))
                {
                    File.Move(_database.DatabasePath + suffix, kept + suffix, overwrite: true);
                }
            }
        }
        else
        {
            foreach (var suffix in new[] { "-wal", "-shm" })
            {
                // With no main file, stray -wal or -shm files are removed, since SQLite would
                // otherwise try to apply them to the restored copy.
                TryDelete(_database.DatabasePath + suffix);
            }
        }

        // overwrite false: the database path was just emptied, so an existing file here means
        // something recreated it in between, and the copy fails rather than clobbering it.
        File.Copy(chosen.Path, _database.DatabasePath, overwrite: false);

        return new RestoreResult(
            Restored: true,
            Message: $"Restored the backup from {chosen.At.ToLocalTime():dd MMM yyyy HH:mm}.",
            From: chosen.Path,
            DamagedKeptAs: kept);
    }

    // ----- Housekeeping -----------------------------------------------------

    private static void TryDelete(string path)
    {
        try
        {
            // A missing file is a no-op, so callers may pass paths that were never created.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
            // Best effort. The next run's prune, the next launch's temp check
            // and the operator's own sweep of the folder all get another go.
        }
        catch (UnauthorizedAccessException)
        {
            // A backups folder an antivirus is still scanning. Same as above.
        }
    }
}
