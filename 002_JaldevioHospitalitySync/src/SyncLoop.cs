using Jaldevio.Hospitality.Core.Sync;

namespace Jaldevio.Hospitality.Sync;

/// <summary>
/// The till's standing heartbeat against Books. Runs for the whole
/// life of the process; every failure it can see (no network, Books down, a 5xx) is handled as part of the <em>next</em> pass — success waits the interval
/// (2 minutes by default) and failures back off (<see cref="Core.Sync.Backoff"/>).
/// </summary>
public sealed class SyncLoop(ITillSyncService sync, TimeSpan? interval = null,
    Func<double>? jitter = null, Func<TimeSpan, CancellationToken, Task>? delay = null,
    IOutboxSender? outbox = null)
{
    private readonly TimeSpan _interval = interval ?? TimeSpan.FromMinutes(2);
    private readonly Func<double> _jitter = jitter ?? Random.Shared.NextDouble;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? Task.Delay;
    /// <summary>
    /// A semaphore of at most one: any number of SyncNow calls between passes collapse into a
    /// single extra pass.
    /// </summary>
    private readonly SemaphoreSlim _poke = new(0, 1);
    private readonly IOutboxSender? _outbox = outbox;

    /// <summary>Asks for a pass now: "sync to Books now" re-checks the till's whole picture at once.</summary>
    public void SyncNow()
    {
        // Release throws once the count is already one, which means a pass is already requested.
        try { _poke.Release(); }
        catch (SemaphoreFullException) { /* already asked */ }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested) {
            SyncOutcome outcome;
            try { outcome = await sync.SyncAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) {
                // Any unexpected failure from the sync service is treated as a Problem, so it
                // backs off like other failures instead of ending the loop.
                outcome = new SyncOutcome(SyncHealth.Problem, ex.Message,
                    DateTimeOffset.UtcNow);
            }

            // Outbox after the catalogue pass: receipts rely on the frozen name and
            // price, and keeping one pass per timer keeps the bounded backoff intact.
            // Failures inside are per receipt and persisted (the item waits with
            // attempts and a reason); only an unexpected exception gets here.
            if (_outbox is not null && outcome.State != SyncHealth.Never) {
                // Skipped while the till has never synced, i.e. before pairing, when there is
                // nothing to send receipts to.
                try { await _outbox.SendDueAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception) { /* the next pass picks the row up */ }
            }

            TimeSpan wait;
            switch (outcome.State) {
                case SyncHealth.Ok:
                    // Only a fully good pass resets the failure count; Rejected and Never leave it
                    // as it was.
                    failures = 0;
                    wait = _interval;
                    break;
                case SyncHealth.Rejected:
                    // A refused device won't heal itself, so pause rather than
                    // hammer Books; the till keeps working and says so (§17.1).
                    wait = _interval * 5;
                    break;
                case SyncHealth.Never:
                    // Not paired yet: wait the normal interval rather than
                    // treat it as a failure.
                    wait = _interval;
                    break;
                default:
                    failures++;
                    wait = Backoff.Delay(failures, _jitter());
                    break;
            }

            // "Sync to Books now" cuts a backoff short, so that a till which was
            // asleep does not make the cashier wait minutes to see the manager's
            // changes.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Both the delay and the poke wait share one linked token, so whichever finishes first
            // cancels the other.
            var sleep = _delay(wait, linked.Token);
            var woken = _poke.WaitAsync(linked.Token);
            try { await Task.WhenAny(sleep, woken); }
            finally { linked.Cancel(); }
            // Awaiting both after cancelling lets the losing task finish, so a poke wait is never
            // left pending to swallow the next SyncNow; its cancellation is expected and ignored.
            try { await Task.WhenAll(sleep, woken); }
            catch (OperationCanceledException) { /* shutting down */ }
        }
    }
}
