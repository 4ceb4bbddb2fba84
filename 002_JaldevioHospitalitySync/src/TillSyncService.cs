using Jaldevio.Contracts.Application;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Catalogue;

namespace Jaldevio.Hospitality.Sync;

/// <summary>
/// What the last sync pass against Books came to: its state, a message for
/// the cashier, when it finished and how many product changes it applied.
/// </summary>
public sealed record SyncOutcome(
    SyncHealth State,
    string Message,
    DateTimeOffset At,
    int CatalogueChanges = 0)
{
    /// <summary>
    /// DateTimeOffset.MinValue marks a pass that never happened; SyncLoop treats State Never as not
    /// paired rather than as a failure.
    /// </summary>
    public static readonly SyncOutcome None = new(SyncHealth.Never, "Not synced yet", DateTimeOffset.MinValue);
}

/// <summary>
/// The till's pull from Jaldevio Books. One pass does three things, in
/// an order that matters (ARCHITECTURE §7.3):
/// <list type="number">
///   <item>the cashier roster, so screening works while Books is out of reach;</item>
///   <item>the product catalogue, incrementally, never skipping a version;</item>
///   <item>stock advice — not sales authority.</item>
/// </list>
/// The catalogue cursor is saved page by page, so the next pass resumes where
/// a failed one stopped instead of losing what arrived before the failure.
/// </summary>
public sealed class TillSyncService(
    IDeviceTokenProvider tokens,
    IBooksApi api,
    ICatalogueStore catalogue,
    ICashierStore cashiers,
    IStockHintStore stock,
    ISyncStateStore state,
    IAuditLog audit,
    TimeProvider clock) : ITillSyncService
{
    /// <summary>
    /// A pass that keeps getting a "more follows" from Books is either a very
    /// large catalogue that one till catches up over two passes (the usual
    /// case) or a Books that never stops being ahead of us (the other). This
    /// bounds the pages one pull reads.
    /// </summary>
    public const int MaxPages = 100;

    /// <summary>Raised after every pass with what it came to.</summary>
    public event Action<SyncOutcome>? Changed;

    /// <summary>What the last pass meant, for the banner and the settings line.</summary>
    public SyncOutcome Latest { get; private set; } = SyncOutcome.None;

    // One pass at a time: the heartbeat and a manual refresh must never race on
    // the version cursor, and must both see the same Latest.
    private readonly SemaphoreSlim _one = new(1, 1);

    public async Task<SyncOutcome> SyncAsync(CancellationToken ct)
    {
        // Takes the cancellation token, so a caller waiting behind a running pass can give up
        // without ever entering.
        await _one.WaitAsync(ct);
        try {
            var outcome = await RunAsync(ct);
            Latest = outcome;
            // Latest is set before the event fires, so handlers reading Latest see the same
            // outcome they were passed.
            Changed?.Invoke(outcome);
            return outcome;
        } finally {
            _one.Release();
        }
    }

    /// <summary>
    /// A pass that turned good catalogue data into a
    /// <c>CatalogueHashMismatch</c> resets the cursor to 0 and pulls everything
    /// once more. This bounds that retry — the only way past it is a Books
    /// whose hash and rows genuinely don't describe the same catalogue:
    /// reloading can't find that out, and an unbounded loop would re-page the
    /// whole catalogue on every tick.
    /// </summary>
    const int MaxResyncs = 3;

    private async Task<SyncOutcome> RunAsync(CancellationToken ct)
    {
        try {
            var lease = await tokens.GetAsync(ct);

            // 1. Roster. It has to land before the first catalogue pull too:
            // a till can be switched on for the very first time while the shop
            // is open, and the first sale already wants somebody's
            // PIN in their hand.
            var roster = await api.GetRosterAsync(lease.BaseUrl, lease.Token, ct);
            await cashiers.ApplyRosterAsync(roster.People, clock.GetUtcNow(), ct);
            // Each timestamp is a separate read-modify-write of sync state, so a later failure in
            // the pass never undoes an earlier step's mark.
            await Mark(s => s with { RosterSyncedAt = clock.GetUtcNow() }, ct);

            // 2. Products.
            var (changes, problem) = await SyncCatalogueAsync(lease, ct);
            // A catalogue problem doesn't stop the pass; stock advice is still fetched and the
            // problem reported at the end.

            // 3. Stock advice: a coffee running out wants saying before the
            // lunch rush, not after it.
            try {
                var hints = await api.GetStockHintsAsync(lease.BaseUrl, lease.Token, lease.Device.OutletId, ct);
                await stock.ReplaceAsync(hints, clock.GetUtcNow(), ct);
                await Mark(s => s with { StockSyncedAt = clock.GetUtcNow() }, ct);
            } catch (BooksApiException ex) when (ex is not DeviceRejectedException) {
                problem ??= "Stock advice could not be refreshed: " + ex.Message;
            }

            // A problem from the catalogue or the stock advice is recorded and
            // reported; otherwise the pass is up to date.
            if (problem is not null) {
                await audit.WriteAsync("sync-problem", null, problem, clock.GetUtcNow(), ct);
                return new SyncOutcome(SyncHealth.Problem, problem, clock.GetUtcNow(), changes);
            }

            var message = changes == 0 ? "Up to date" : $"Up to date ({changes} product changes)";
            return new SyncOutcome(SyncHealth.Ok, message, clock.GetUtcNow(), changes);
        } catch (DeviceRejectedException ex) {
            // A refused device won't heal itself; SyncLoop backs off and this
            // says which side needs to look (§17.1).
            await audit.WriteAsync("device-rejected", null, ex.Message, clock.GetUtcNow(), ct);
            return new SyncOutcome(SyncHealth.Rejected, ex.Message, clock.GetUtcNow());
        } catch (BooksUnreachableException ex) {
            return new SyncOutcome(SyncHealth.Offline, ex.Message, clock.GetUtcNow());
        } catch (InvalidOperationException ex) {
            return new SyncOutcome(SyncHealth.Problem, ex.Message, clock.GetUtcNow());
        } catch (BooksApiException ex) {
            return new SyncOutcome(SyncHealth.Problem, ex.Message, clock.GetUtcNow());
        }
    }

    /// <summary>Loops below bound the hash-mismatch recovery; see MaxResyncs.</summary>
    private async Task<(int Applied, string? Problem)> SyncCatalogueAsync(TokenLease lease, CancellationToken ct)
    {
        var total = 0;
        var resynced = false;

        for (var recovery = 0; recovery < MaxResyncs; recovery++) {
            var (applied, verified, observedHash) = await PullAsync(lease, ct);
            total += applied;
            // Null counts as success: a pull that never got a verifiable hash isn't treated as a
            // mismatch.
            if (verified != false) { return (total, null); }
            // One full reload from version 0 is allowed; a mismatch after that is reported rather
            // than reloaded again.
            if (resynced) {
                return (total, "The product list on this till still differs from Jaldevio Books after a full reload. Tell the office.");
            }
            // Good catalogue data under a hash Books contradicts would leave
            // the cursor ahead of phantom state that every later differential
            // pass builds on — until some manager happens to edit a product.
            await audit.WriteAsync("catalogue-resync", null,
                $"Hash mismatch (Books {observedHash}); reloading everything",
                clock.GetUtcNow(), ct);
            // Resetting the version to 0 makes the next pull start from the beginning, and
            // clearing the hash drops the stored one that was never confirmed.
            await Mark(s => s with { CatalogueVersion = 0, CatalogueHash = null }, ct);
            resynced = true;
        }

        // Reached only if MaxResyncs runs out with every pull mismatched, which with one resync
        // allowed cannot happen while MaxResyncs is 3.
        return (total, "The product list could not be brought up to date.");
    }

    private async Task<(int Applied, bool? CatalogueVerified, string? ObservedHash)> PullAsync(
        TokenLease lease, CancellationToken ct)
    {
        var applied = 0;

        for (var page = 0; page < MaxPages; page++) {
            // State is reread each page because the previous page saved its cursor; this is what
            // lets a failed pass resume mid-catalogue.
            var s = await state.GetAsync(ct);
            var response = await api.GetChangesAsync(lease.BaseUrl, lease.Token, s.CatalogueVersion, ct);

            // A snapshot is applied even with no changes, since it can mean the catalogue is now
            // empty.
            if (response.Snapshot || response.Changes.Count > 0) {
                var result = await catalogue.ApplyAsync(response, ct);
                applied += result.Upserted + result.Deactivated + result.Removed;
            }

            // The page's highest version, not Books's global head: one HTTP
            // page does not cover a whole catalogue (ChangeFeedService.Limit).
            var next = CatalogueMerge.NextSince(s.CatalogueVersion, response);

            // Where the response allows it, the stored catalogue's hash is
            // compared with the one Books sent; only a verified match stamps
            // the hash and CatalogueSyncedAt.
            bool? verified = null;
            if (CatalogueMerge.CanVerifyHash(response)) {
                var stored = await catalogue.ComputeHashAsync(ct);
                verified = string.Equals(stored, response.CatalogueHash, StringComparison.Ordinal);
            }
            // The cursor moves even when the hash mismatches, so the caller's reset to 0 is what
            // undoes it.
            await state.SaveAsync(s with
            {
                CatalogueVersion = next,
                CatalogueHash = verified == true ? response.CatalogueHash : s.CatalogueHash,
                CatalogueSyncedAt = verified == true
                    ? clock.GetUtcNow()
                    : s.CatalogueSyncedAt,
            }, ct);

            if (verified.HasValue) {
                return (applied, verified, response.CatalogueHash);
            }

            // A page that did not move the cursor means Books has nothing
            // more to give on this pull.
            if (next == s.CatalogueVersion) {
                return (applied, null, null);
            }
        }

        // Hitting MaxPages returns unverified, so a catalogue larger than 100 pages continues on
        // the next pass from the saved cursor.
        return (applied, null, null);
    }

    private async Task Mark(Func<SyncState, SyncState> change, CancellationToken ct)
    {
        await state.SaveAsync(change(await state.GetAsync(ct)), ct);
    }
}
