using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaldevio.Hospitality.Core.Hardening;

// TillHealth decides what the till tells its staff about its own condition.
// It is the same idea as printer health: facts in, findings out,
// the shell draws the panel. The numbers below are ours until pilots say
// otherwise.
//
// A notice's level decides who acts: Warning notices are for anyone working
// the till that day; Problem notices are where money is at risk —
// the manager is told, and a till that cannot record a sale must say so
// (JaldevioHospitality/CLAUDE.md invariant 9).

// Everything TillHealth needs one phone could not see for itself. Free disk
// and the clocks matter most on the mini, temporarily acting as the
// establishment server (invariant 36) — which is exactly what one machine
// serving a whole room looks like.
public sealed record HealthInputs(
    DateTimeOffset Now,
    DateTimeOffset? NewestRecordAt,
    Shifts.ShiftRecord? OpenShift,
    long? FreeDiskBytes,
    DateTimeOffset? LastBackupAt,
    DateTimeOffset? LastSyncAt,
    // null when the till could not ask Windows (not a till, not running as
    // the right user): the shell already says what it could read.
    bool? RecoveryKeySet = null);

public static class TillHealth
{
    // Clocks drift a little and Ethiopia keeps no daylight saving; five
    // minutes is a generous allowance.
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Shifts past sixteen hours only warn. From thirty hours the shift is a Problem, since a day's
    /// sales would then reach the books on the wrong date.
    /// </summary>
    public static readonly TimeSpan ShiftWarn = TimeSpan.FromHours(16);
    public static readonly TimeSpan ShiftProblem = TimeSpan.FromHours(30);
    public static readonly TimeSpan BackupWarn = TimeSpan.FromDays(3);
    public static readonly TimeSpan SyncWarn = TimeSpan.FromDays(3);

    /// <summary>
    /// These are decimal units, not binary ones, so 1 GB here is 10^9 bytes. Keep DiskProblemBytes
    /// below DiskWarnBytes, or the else-if chains below never reach the warning.
    /// </summary>
    public const long DiskWarnBytes = 1_000_000_000; // 1 GB
    public const long DiskProblemBytes = 200_000_000; // 200 MB

    public static IReadOnlyList<HealthNotice> Check(HealthInputs inputs)
    {
        var notices = new List<HealthNotice>();

        // Most specific first so the one sentence that explains a quiet till
        // is not buried.
        if (inputs.NewestRecordAt is { } newest && newest - inputs.Now > ClockTolerance)
            notices.Add(new HealthNotice(NoticeLevel.Problem, "clock",
                $"This computer's clock looks wrong: the last record on this till is " +
                $"from {Local(newest)}, but the clock says {Local(inputs.Now)}. Set the date " +
                $"and time in Windows before you carry on selling."));

        if (inputs.OpenShift is { } shift)
        {
            // This can be negative when the shift's OpenedAt is later than Now. Both comparisons
            // then fail and no shift notice is added.
            var open = inputs.Now - shift.OpenedAt;
            if (open >= ShiftProblem)
                notices.Add(new HealthNotice(NoticeLevel.Problem, "shift_old",
                    $"This shift has been open since {Local(shift.OpenedAt)}. Close it and " +
                    $"open a new one, so each day's sales reach Jaldevio Books on the right date."));
            else if (open >= ShiftWarn)
                notices.Add(new HealthNotice(NoticeLevel.Warning, "shift_long",
                    $"This shift has been open since {Local(shift.OpenedAt)}. Remember to " +
                    $"close it at the end of the day."));
        }

        // When free space is unknown (null), nothing is reported; an unknown value is never
        // treated as low.
        if (inputs.FreeDiskBytes is { } free)
        {
            if (free < DiskProblemBytes)
                notices.Add(new HealthNotice(NoticeLevel.Problem, "disk_full",
                    $"This computer is almost out of disk space ({Megabytes(free)} free). The " +
                    $"till may not be able to save sales. Free some space now."));
            else if (free < DiskWarnBytes)
                notices.Add(new HealthNotice(NoticeLevel.Warning, "disk_low",
                    $"This computer is running low on disk space ({Megabytes(free)} free)."));
        }

        // A missing backup always gets a notice, unlike a missing sync time, which stays silent.
        if (inputs.LastBackupAt is null)
            notices.Add(new HealthNotice(NoticeLevel.Warning, "backup_none",
                "The till's data has not been backed up yet. A backup is made automatically " +
                "once a day while the till is open."));
        else if (inputs.Now - inputs.LastBackupAt.Value >= BackupWarn)
            notices.Add(new HealthNotice(NoticeLevel.Warning, "backup_old",
                $"The last backup of the till's data was on {Local(inputs.LastBackupAt.Value)}. " +
                $"Open Settings and press Back up now."));

        // Most owners have no recovery key, and the till says so where
        // everyone on it can see, so it never arrives as a surprise on the
        // day the computer dies. Calm, not alarming: the remedy is on the
        // same line.
        if (inputs.RecoveryKeySet == false)
            notices.Add(new HealthNotice(NoticeLevel.Warning, "recovery_none",
                "No recovery key has been made. If this computer breaks, shifts that have not " +
                "reached Jaldevio Books cannot be recovered on another computer. A manager can " +
                "make one in Settings."));

        // A null LastSyncAt adds no notice, so a till that has never synced says nothing here.
        if (inputs.LastSyncAt is { } synced && inputs.Now - synced >= SyncWarn)
            notices.Add(new HealthNotice(NoticeLevel.Warning, "sync_old",
                $"The till last refreshed from Jaldevio Books on {Local(synced)}. Check the " +
                $"internet connection: prices and staff may be out of date."));

        // Problem sorts before Warning only if Problem has the larger enum value. The ordinal sort
        // on code makes the order the same on every run.
        return notices
            .OrderByDescending(n => n.Level)
            .ThenBy(n => n.Code, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Times are shown in the machine's local zone, so a clock notice will show Now in the same
    /// zone as the record.
    /// </summary>
    private static string Local(DateTimeOffset t) => t.ToLocalTime().ToString("dd MMM HH:mm");

    /// <summary>
    /// Amounts under the warning threshold are whole megabytes, truncated, so 199,999,999 bytes
    /// reads as "199 MB". Larger amounts show one decimal of gigabytes.
    /// </summary>
    private static string Megabytes(long bytes) =>
        bytes < DiskWarnBytes ? $"{bytes / 1_000_000} MB" : $"{bytes / 1_000_000_000.0:0.0} GB";
}
