using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Jaldevio.Contracts.Application;

namespace Jaldevio.Hospitality.Sync;

/// <summary>The Jaldevio Books API is not there or did not answer.</summary>
/// <remarks>
/// Carries the reason the server wrote (<c>message</c> on the error answer), so the user reads
/// the server's own words. Callers tell the cases apart by <see cref="Status"/>.
/// </remarks>
public class BooksApiException : Exception
{
	public BooksApiException(HttpStatusCode status, string? code, string message) : base(message)
	{
		Status = status;
		Code = code;
	}

	/// <summary>What the server answered with, if it answered at all.</summary>
	public HttpStatusCode Status { get; }

	/// <summary>Jaldevio's own error code ("validation_failed", "device_rejected", …), when set.</summary>
	public string? Code { get; }
}

/// <summary>This till is no longer part of the book-keeping. Only pairing again helps.</summary>
public sealed class DeviceRejectedException : BooksApiException
{
	public DeviceRejectedException(string message)
		: base(HttpStatusCode.Unauthorized, "device_rejected", message) { }
}

/// <summary>Jaldevio Books could not be reached at all. A problem that waits, not one that loses the sale.</summary>
public sealed class BooksUnreachableException : Exception
{
	public BooksUnreachableException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// The till talks to Jaldevio Books over HTTP, as a device with its own token.
/// </summary>
public sealed class BooksApi : IBooksApi
{
	// Web defaults: camelCase, names matched case-insensitively. Enums travel as their names,
	// never as numbers.
	public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		Converters = { new JsonStringEnumConverter() },
	};

	private readonly HttpClient _http;

	public BooksApi(HttpClient http)
	{
		_http = http;
	}

	public Task<PairDeviceResponse> PairAsync(string baseUrl, PairDeviceRequest request, CancellationToken ct) =>
		SendAsync<PairDeviceResponse>(HttpMethod.Post, baseUrl, "devices/pair", token: null, request, ct);

	public Task<DeviceTokenResponse> GetTokenAsync(string baseUrl, DeviceTokenRequest request, CancellationToken ct) =>
		SendAsync<DeviceTokenResponse>(HttpMethod.Post, baseUrl, "devices/token", token: null, request, ct);

	public Task<CatalogueChangesResponse> GetChangesAsync(string baseUrl, string token, long since, CancellationToken ct) =>
		SendAsync<CatalogueChangesResponse>(HttpMethod.Get, baseUrl, $"catalogue/changes?since={since}", token, body: null, ct);

	public Task<DeviceRosterDto> GetRosterAsync(string baseUrl, string token, CancellationToken ct) =>
		SendAsync<DeviceRosterDto>(HttpMethod.Get, baseUrl, "devices/roster", token, body: null, ct);

	public Task<List<StockHintDto>> GetStockHintsAsync(string baseUrl, string token, Guid outletId, CancellationToken ct) =>
		SendAsync<List<StockHintDto>>(HttpMethod.Get, baseUrl, $"stock/hints?outletId={outletId}", token, body: null, ct);

	public Task<ReleaseInfo> GetReleaseAsync(string baseUrl, string token, CancellationToken ct) =>
		SendAsync<ReleaseInfo>(HttpMethod.Get, baseUrl, "hospitality/release", token, body: null, ct);

	public Task<PosCloseResultDto> PostCloseAsync(string baseUrl, string token, PosCloseRequest request, CancellationToken ct) =>
		SendAsync<PosCloseResultDto>(HttpMethod.Post, baseUrl, "posting/pos-closes", token, request, ct);

	/// <summary>Joins the till's saved base address with a route — works with or without a trailing slash.</summary>
	public static Uri Combine(string baseUrl, string relative) =>
		new(new Uri(baseUrl.TrimEnd('/') + "/"), relative);

	private async Task<T> SendAsync<T>(HttpMethod method, string baseUrl, string path,
		string? token, object? body, CancellationToken ct)
	{
		using var request = new HttpRequestMessage(method, Combine(baseUrl, path));
		if (token is not null)
		{
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		}
		if (body is not null)
		{
			// The runtime type is used so the whole request is serialized, not just what the
			// object parameter declares.
			request.Content = JsonContent.Create(body, body.GetType(), options: Json);
		}

		HttpResponseMessage response;
		try
		{
			response = await _http.SendAsync(request, ct);
		}
		catch (HttpRequestException ex)
		{
			throw new BooksUnreachableException("Jaldevio Books could not be reached. Check the internet connection and the address.", ex);
		}
		catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
		{
			// The timeout fired, not the caller. From the till's point of view this is just "no connection".
			throw new BooksUnreachableException("Jaldevio Books took too long to answer.", ex);
		}

		// Disposing here covers both the success return and every throw below.
		using (response)
		{
			if (response.IsSuccessStatusCode)
			{
				// A body that deserializes to null (for example the JSON literal null) is treated
				// as an error rather than handed back, so callers never see a null T.
				return await response.Content.ReadFromJsonAsync<T>(Json, ct)
					?? throw new BooksApiException(response.StatusCode, null, "Jaldevio Books sent an empty answer.");
			}

			var (code, detail) = await ReadProblemAsync(response, ct);
			// A 401 from devices/token always means the secret itself was refused, whatever the
			// code says; on other routes only an explicit device_rejected does, so a stale bearer
			// token stays an ordinary BooksApiException.
			if (response.StatusCode == HttpStatusCode.Unauthorized && (code == "device_rejected" || path == "devices/token"))
			{
				// The device secret was refused; this one needs a human at the till.
				throw new DeviceRejectedException(detail);
			}
			throw new BooksApiException(response.StatusCode, code, detail);
		}
	}

	/// <summary>
	/// The <c>code</c> and the human message out of a Jaldevio error answer. A malformed body does
	/// not hide that the server answered at all: the status gets a generic message instead.
	/// </summary>
	private static async Task<(string? Code, string Detail)> ReadProblemAsync(HttpResponseMessage response, CancellationToken ct)
	{
		var generic = response.StatusCode switch
		{
			HttpStatusCode.Unauthorized => "Jaldevio Books did not accept this till's sign-in.",
			HttpStatusCode.Forbidden => "This till is not allowed to do that.",
			HttpStatusCode.TooManyRequests => "Too many tries. Wait a minute and try again.",
			_ => $"Jaldevio Books returned an error ({(int)response.StatusCode}).",
		};

		try
		{
			var raw = await response.Content.ReadAsStringAsync(ct);
			using var doc = JsonDocument.Parse(raw);
			string? code = null, detail = null;
			// Names are matched ignoring case, so "Code" and "code" both count; if both appear,
			// the last one wins.
			foreach (var property in doc.RootElement.EnumerateObject())
			{
				if (property.Name.Equals("code", StringComparison.OrdinalIgnoreCase)) code = property.Value.GetString();
				else if (property.Name.Equals("message", StringComparison.OrdinalIgnoreCase)) detail = property.Value.GetString();
			}
			// A blank or missing message falls back to the status text, so the user never sees an
			// empty reason; code may still be null.
			return (code, string.IsNullOrWhiteSpace(detail) ? generic : detail);
		}
		catch (Exception ex) when (ex is JsonException or InvalidOperationException)
		{
			// JsonException covers a non-JSON body; InvalidOperationException covers a root that
			// is not an object or a code/message that is not a string. Either way the status still
			// reaches the caller.
			return (null, generic);
		}
	}
}
