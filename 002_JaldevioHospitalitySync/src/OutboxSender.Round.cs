using System.Net;
using System.Text.Json;
using Jaldevio.Contracts.Application;
using Jaldevio.Hospitality.Core.Outbox;

namespace Jaldevio.Hospitality.Sync;

public sealed partial class OutboxSender
{
	/// <summary>The most rows one round takes; the rest wait for the next round.</summary>
	private const int Batch = 20;

	/// <summary>
	/// Posts each due close and writes back what Jaldevio Books made of it. A rejected device or an
	/// office out of reach ends the round; rows it did not reach stay due as they were.
	/// </summary>
	private async Task<OutboxRound> RunAsync(CancellationToken ct)
	{
		int sent = 0, held = 0, refused = 0;
		string? problem = null;

		var due = await _outbox.DueAsync(_clock.GetUtcNow(), Batch, ct);
		if (due.Count > 0)
		{
			try
			{
				// One lease serves the whole round; fetching it is what tells an unpaired or rejected
				// till before any row is touched.
				var lease = await _tokens.GetAsync(ct);
				foreach (var entry in due)
				{
					var attempts = entry.Attempts + 1;
					try
					{
						var request = JsonSerializer.Deserialize<PosCloseRequest>(entry.PayloadJson, BooksApi.Json)!;
						var result = await _api.PostCloseAsync(lease.BaseUrl, lease.Token, request, ct);
						var now = _clock.GetUtcNow();
						// The result is kept in the form the Closes page reads it back in.
						var resultJson = JsonSerializer.Serialize(result, BooksApi.Json);
						if (result.Status == PosCloseStatus.Held)
						{
							// Held is not a failure: the accountant releases it, so it is asked again on
							// the held clock rather than the backoff.
							await _outbox.UpdateAsync(entry.Id, OutboxStatus.Held, attempts, now + OutboxRetry.HeldRecheck,
								result.HoldDetail ?? result.HoldReason, resultJson, now, ct);
							held++;
						}
						else
						{
							await _outbox.UpdateAsync(entry.Id, OutboxStatus.Sent, attempts, now, null, resultJson, now, ct);
							sent++;
						}
					}
					catch (BooksApiException ex) when (ex is not DeviceRejectedException && IsRefusal(ex.Status))
					{
						// Jaldevio Books read the close and said no; sending it again unchanged will not
						// help, so it waits for a person.
						var now = _clock.GetUtcNow();
						await _outbox.UpdateAsync(entry.Id, OutboxStatus.Refused, attempts, now, ex.Message, null, now, ct);
						refused++;
					}
					catch (Exception ex) when (ex is BooksUnreachableException
						or BooksApiException and not DeviceRejectedException)
					{
						// A stale token is dropped so the next round mints a fresh one.
						if (ex is BooksApiException { Status: HttpStatusCode.Unauthorized }) _tokens.Invalidate();
						// Kept for a later try on the backoff, in the status it had; the rows after it
						// would meet the same answer, so the round ends here.
						var now = _clock.GetUtcNow();
						await _outbox.UpdateAsync(entry.Id, entry.Status, attempts,
							OutboxRetry.NextAttempt(attempts, now, _jitter()), ex.Message, entry.ResultJson, now, ct);
						problem = ex.Message;
						break;
					}
				}
			}
			catch (Exception ex) when (ex is DeviceRejectedException or BooksUnreachableException
				or BooksApiException or InvalidOperationException)
			{
				// A rejected device, a token that could not be had, or a till not paired: nothing more
				// can be sent this round.
				problem = ex.Message;
			}
		}

		return new OutboxRound(sent, held, refused, await _outbox.CountPendingAsync(ct), problem);
	}

	/// <summary>
	/// A 4xx answer refuses the close itself, except a stale token (401) and too many tries (429),
	/// which only wait; a 5xx is the office's own fault and waits too.
	/// </summary>
	private static bool IsRefusal(HttpStatusCode status) =>
		(int)status is >= 400 and < 500 && status is not (HttpStatusCode.Unauthorized or HttpStatusCode.TooManyRequests);
}
