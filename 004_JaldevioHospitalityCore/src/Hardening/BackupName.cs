namespace Jaldevio.Hospitality.Core.Hardening;

/// <summary>
/// Why a backup was taken — the reasons a backup may carry.
/// </summary>
public static class BackupWhy
{
    /// <summary>
    /// These strings are the only reasons a backup may carry, as listed in All below.
    /// </summary>
    public const string Auto = "auto";
    public const string Manual = "manual";
    public const string ShiftClose = "shift-close";
    public const string BeforeUpdate = "before-update";

    /// <summary>
    /// Lists every allowed reason, for checking or choosing a reason.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Auto, Manual, ShiftClose, BeforeUpdate];
}

/// <summary>
/// When a backup was taken, and why.
/// </summary>
public sealed record BackupName(DateTimeOffset At, string Why);
