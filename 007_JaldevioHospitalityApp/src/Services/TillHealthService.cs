using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Hardening;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Reads the till's vital signs for the sign-in screen. Every reading is local: the passed time
/// is the newest stamp this till has on the books, and free space is asked of the disk the till's
/// files live on, so a shop with the internet down still sees it.
/// </summary>
public sealed class TillHealthService(ISaleStore sales, IReturnStore returns, IShiftStore shifts, ISyncStateStore state,
    BackupService backups, RecoveryService recovery, TimeProvider clock)
{
    public async Task<IReadOnlyList<HealthNotice>> CheckAsync(CancellationToken ct = default)
    {
        var nowUtc = clock.GetUtcNow();
        DateTimeOffset? newest = null;
        // Keeps the latest of all stamps seen; nulls are ignored.
        void Note(DateTimeOffset? t) { if (t is { } v && (newest is null || v > newest)) { newest = v; } }

        Note((await sales.RecentAsync(1, ct)).FirstOrDefault()?.At);          // newest sale
        Note((await returns.RecentAsync(1, ct)).FirstOrDefault()?.At);        // and any return after it
        var shift = (await shifts.RecentAsync(1, ct)).FirstOrDefault();
        // Both shift ends count, so closing a shift moves the newest stamp too.
        Note(shift?.OpenedAt);   // a cashier's session counts as activity
        Note(shift?.ClosedAt);

        long? free = null;
        try
        {
            var root = Path.GetPathRoot(AppPaths.Folder);
            // An empty root, as from a relative folder, leaves free space unknown.
            if (root is { Length: > 0 }) { free = new DriveInfo(root).AvailableFreeSpace; }
        }
        catch (Exception access) when (access is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The drive did not answer; the reading is left out rather than wrong.
        }

        var stored = await state.GetAsync(ct);
        // The later of the two sync times; when only one is set, that one is used, and neither
        // gives null.
        var synced = stored.CatalogueSyncedAt is { } a && stored.RosterSyncedAt is { } b ? (DateTimeOffset?)(a > b ? a : b)
            : stored.CatalogueSyncedAt ?? stored.RosterSyncedAt;

        return TillHealth.Check(new HealthInputs(nowUtc, newest, await shifts.GetOpenAsync(ct), free,
            backups.LastBackupAt, synced, recovery.IsSet));
    }
}
