using Jaldevio.Hospitality.Core.Sync;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Sync;

/// <summary>A device token with where to send it.</summary>
public sealed record TokenLease(string Token, string BaseUrl, DeviceInfo Device);

/// <summary>
/// Keeps this till's Jaldevio Books token fresh, and hands it out.
///
/// The device secret is only read when a fresh token is actually needed.
/// </summary>
public sealed class DeviceTokenProvider : IDeviceTokenProvider
{
	private readonly IDeviceStore _devices;
	private readonly IBooksApi _api;
	private readonly TimeProvider _clock;
	private readonly SemaphoreSlim _gate = new(1, 1);

	private string? _token;
	private DateTimeOffset? _expires;
	private string? _rejectionMessage;

	public DeviceTokenProvider(IDeviceStore devices, IBooksApi api, TimeProvider clock)
	{
		_devices = devices;
		_api = api;
		_clock = clock;
	}

	/// <summary>Forget the cached token, so the next <see cref="GetAsync"/> mints a new one.</summary>
	public void Invalidate()
	{
		_token = null;
		_expires = null;
		_rejectionMessage = null;
	}

	public async Task<TokenLease> GetAsync(CancellationToken ct)
	{
		// One caller at a time, so concurrent callers share one refresh instead of each asking for
		// a token.
		await _gate.WaitAsync(ct);
		try
		{
			var device = await _devices.GetAsync(ct)
				?? throw new InvalidOperationException("This till has not been paired with Jaldevio Books yet.");

			// The refusal sticks until Invalidate clears it; the device check runs first so an
			// unpaired till still gets the pairing message.
			if (_rejectionMessage is not null)
			{
				// Jaldevio already refused this secret once. Asking again only hammers the book-keeping
				// with the same bad request until someone pairs the till.
				throw new DeviceRejectedException(_rejectionMessage);
			}

			if (_token is null || TokenRules.NeedsRefresh(_expires, _clock.GetUtcNow()))
			{
				// The secret is read only on the refresh path, never when the cached token is
				// still good.
				var secret = await _devices.GetSecretAsync(ct)
					?? throw new InvalidOperationException("This till's pairing secret is missing. Pair it again.");

				try
				{
					var answer = await _api.GetTokenAsync(device.BooksBaseUrl,
						new Jaldevio.Contracts.Application.DeviceTokenRequest(device.DeviceId, secret), ct);
					_token = answer.AccessToken;
					_expires = answer.ExpiresAtUtc;
				}
				catch (DeviceRejectedException ex)
				{
					// The server's message is kept so later calls repeat the same words without
					// another request.
					_rejectionMessage = ex.Message;
					// Any other failure leaves the old token and expiry in place and lets the
					// exception through.
					_token = null;
					throw;
				}
			}

			return new TokenLease(_token, device.BooksBaseUrl, device);
		}
		finally
		{
			_gate.Release();
		}
	}
}
