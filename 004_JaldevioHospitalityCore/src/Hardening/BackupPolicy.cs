using System.Globalization;

namespace Jaldevio.Hospitality.Core.Hardening;

/// <summary>
/// Decides which backups are worth keeping. Once a night the service makes a copy of the till for
/// the restaurant's own safety. Left alone, that pile would grow until the disk filled and the
/// service stopped writing the very tills it exists to protect.
/// </summary>
/// <remarks>
/// The decision is made on the file <b>names</b>, not on the files: every rule below is a fact about
/// dates and reasons, so it can be tested exhaustively without touching a disk. The file list is
/// opaque strings in and a list of names out; the caller does the deleting.
/// </remarks>
public static class BackupPolicy
{
    /// <summary>Every file the service owns starts with this. Anything else in the folder is left alone.</summary>
    public const string Prefix = "till-";

    /// <summary>The only extension the policy will ever delete; nothing else in the folder is its to remove.</summary>
    public const string Extension = ".db";

    /// <summary>Never thin below this, however old everything is.</summary>
    public const int KeepNewest = 10;

    /// <summary>Everything from the last fortnight is kept: that is the range a "the food print-through from last Thursday" call is actually about.</summary>
    public const int KeepDays = 14;

    /// <summary>Taken before setup or an update rewrote something; kept past the day window too, because "undo the update from Tuesday" can be asked on a Friday.</summary>
    public const int KeepBeforeUpdate = 3;

    /// <summary>One a day when the service is running on its own.</summary>
    public static readonly TimeSpan AutoInterval = TimeSpan.FromHours(24);

    /// <summary>UTC, in the name itself, so the order is the order in a file listing and across machines.</summary>
    private const string Stamp = "yyyyMMdd-HHmmss";

    /// <summary>The name a backup of the till taken at this moment, for this reason carries.</summary>
    public static string FileName(DateTimeOffset at, string why)
        => $"{Prefix}{at.ToUniversalTime().ToString(Stamp, CultureInfo.InvariantCulture)}-{(BackupWhy.All.Contains(why) ? why : BackupWhy.Manual)}{Extension}";

    /// <summary>The moment and the reason a backup's name says, or null for anything that is not one of ours.</summary>
    public static BackupName? Parse(string fileName)
    {
        // A null or a full path both reduce to the bare name, so a folder listing can be passed
        // straight in.
        string name = Path.GetFileName(fileName ?? "");
        if (!name.StartsWith(Prefix, StringComparison.Ordinal) || !name.EndsWith(Extension, StringComparison.Ordinal)) return null;
        string middle = name[Prefix.Length..^Extension.Length];
        // The stamp is fixed width, so a dash must sit right after it and at least one character
        // of reason must follow; "till-20240101-120000-.db" is refused here.
        if (middle.Length < Stamp.Length + 2 || middle[Stamp.Length] != '-') return null;
        string why = middle[(Stamp.Length + 1)..];
        // Only known reasons count, so a file named by hand with the prefix is never treated as
        // ours and never deleted.
        if (!BackupWhy.All.Contains(why)) return null;
        // AssumeUniversal with AdjustToUniversal reads the stamp as UTC whatever the machine's
        // zone, matching how FileName wrote it.
        return DateTime.TryParseExact(middle[..Stamp.Length], Stamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime at)
            ? new BackupName(new DateTimeOffset(at, TimeSpan.Zero), why)
            : null;
    }

    /// <summary>True when no backup exists yet, or the one that does is a day old (a clock that was set back counts too).</summary>
    public static bool IsDue(DateTimeOffset? lastBackup, DateTimeOffset now)
        => lastBackup is null || now - lastBackup.Value >= AutoInterval || lastBackup.Value > now.AddMinutes(5);

    /// <summary>The names that belong to this till, by the time each was taken, newest first.</summary>
    public static IReadOnlyList<string> NewestFirst(IEnumerable<string> fileNames)
        => fileNames
            .Select(n => (Name: n, Parsed: Parse(n)))
            .Where(x => x.Parsed is not null)
            .OrderByDescending(x => x.Parsed!.At)
            .ThenBy(x => x.Name, StringComparer.Ordinal)
            .Select(x => x.Name)
            .ToList();

    /// <summary>When the newest of our backups was taken, or null when there is none.</summary>
    public static DateTimeOffset? Latest(IEnumerable<string> fileNames)
        => NewestFirst(fileNames).Select(n => (DateTimeOffset?)Parse(n)!.At).FirstOrDefault();

    /// <summary>
    /// The names to remove, given what is there now and what time it is. Keeps: the newest
    /// <see cref="KeepNewest"/>, the newest backup of every day in the last <see cref="KeepDays"/>
    /// days, and the last <see cref="KeepBeforeUpdate"/> taken before an update.
    /// </summary>
    public static IReadOnlyList<string> ToDelete(IEnumerable<string> fileNames, DateTimeOffset now)
    {
        // Only names that parse survive NewestFirst, so the forced Parse here cannot be null and
        // foreign files never reach the delete list.
        List<(string Name, BackupName Parsed)> backups = NewestFirst(fileNames)
            .Select(n => (Name: n, Parsed: Parse(n)!))
            .ToList();

        // The keep rules overlap; a set lets a name kept for several reasons count once, and
        // anything in none of them is returned.
        var keep = new HashSet<string>(backups.Take(KeepNewest).Select(x => x.Name));

        // The newest of each day in the recent window: enough to step back through a fortnight
        foreach (IGrouping<DateOnly, (string Name, BackupName Parsed)> day in backups
            .Where(x => now - x.Parsed.At <= TimeSpan.FromDays(KeepDays))
            .GroupBy(x => DateOnly.FromDateTime(x.Parsed.At.UtcDateTime)))
            keep.Add(day.First().Name);

        // The ones an update needed, whenever they were taken
        foreach ((string Name, BackupName Parsed) beforeUpdate in backups.Where(x => x.Parsed.Why == BackupWhy.BeforeUpdate).Take(KeepBeforeUpdate))
            keep.Add(beforeUpdate.Name);

        // Returned newest first, in the same order NewestFirst gives, so the result is stable for
        // the same input and time.
        return backups.Where(x => !keep.Contains(x.Name)).Select(x => x.Name).ToList();
    }
}
