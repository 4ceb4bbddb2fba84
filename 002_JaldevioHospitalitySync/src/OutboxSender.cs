using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Sync;

/// <summary>What a background round did.</summary>
public sealed record OutboxRound(int Sent, int Held, int Refused, int Waiting, string? Problem);

/// <summary>
/// Sends the till's queued work to Jaldevio Books, one round at a time.
/// </summary>
public sealed partial class OutboxSender : IOutboxSender
{
	private readonly IOutboxStore _outbox;
	private readonly IDeviceTokenProvider _tokens;
	private readonly IBooksApi _api;
	private readonly TimeProvider _clock;
	private readonly Func<double> _jitter;
	private readonly SemaphoreSlim _one = new(1, 1);

	public OutboxSender(IOutboxStore outbox, IDeviceTokenProvider tokens, IBooksApi api, TimeProvider clock, Func<double>? jitter = null)
	{
		_outbox = outbox;
		_tokens = tokens;
		_api = api;
		_clock = clock;
		// Tests can pass a fixed jitter; otherwise a shared random value in [0, 1) is used.
		_jitter = jitter ?? Random.Shared.NextDouble;
	}

	/// <summary>Fires after a round that did any work or ran into a problem.</summary>
	public event Action? Changed;

	public async Task<OutboxRound> SendDueAsync(CancellationToken ct)
	{
		// Rounds never overlap, so a queued item cannot be sent twice by two concurrent rounds.
		await _one.WaitAsync(ct);
		try
		{
			var round = await RunAsync(ct);
			// A round that found nothing and hit no problem raises no event; Waiting alone does
			// not count.
			if (round.Sent + round.Held + round.Refused > 0 || round.Problem is not null)
			{
				// The event is raised while the gate is still held, so a handler that awaits
				// SendDueAsync would wait until this round returns.
				Changed?.Invoke();
			}
			return round;
		}
		finally
		{
			_one.Release();
		}
	}
}
