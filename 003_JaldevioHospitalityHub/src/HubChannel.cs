using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Hub;

/// <summary>The hub cannot be reached, or failed to answer.</summary>
public sealed class HubUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The hub is up but refused: this till is no longer paired.</summary>
public sealed class HubRejectedException(string message) : Exception(message);

/// <summary>
/// This till's side of the hub: one reused HTTPS channel, pinned to the paired certificate, that speaks
/// every store interface as an ordinary call. The hub is just another store behind the interface.
/// </summary>
public sealed class HubChannel : IDisposable
{
    readonly HubLink _link;
    readonly HttpClient _http;
    readonly TimeProvider _time;

    public HubChannel(HubLink link, TimeProvider? time = null, TimeSpan? timeout = null)
    {
        _link = link;
        _time = time ?? TimeProvider.System;
        _http = Create(link.Host, link.Port, link.Thumbprint, timeout);
    }

    /// <summary>The pairing this channel was opened with.</summary>
    public HubLink Link => _link;

    /// <summary>
    /// An HTTPS client that trusts the paired hub and no other. The certificate has no certificate authority
    /// to check against — the hub made its own — so the one presented is matched against the paired
    /// fingerprint.
    /// </summary>
    internal static HttpClient Create(string host, int port, string thumbprint, TimeSpan? timeout)
    {
        // Trust comes from the thumbprint alone; chain and name errors are ignored, so the
        // certificate stays valid for any host name or address the till uses.
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null
                    && string.Equals(HubSigning.Thumbprint(cert), thumbprint, StringComparison.OrdinalIgnoreCase),
            },
        };
        // Disposing the client disposes the handler as well.
        return new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri($"https://{host}:{port}"),
            Timeout = timeout ?? TimeSpan.FromSeconds(30),
        };
    }

    /// <summary>
    /// Ask the paired hub its name, over a signed call, which also shows that the pairing still holds.
    /// </summary>
    public async Task<string> HelloAsync(CancellationToken ct)
    {
        // A signed empty JSON array is sent, so the hub checks the signature exactly as it does
        // for a store call.
        var bytes = await SendAsync("/hub/hello", "[]"u8.ToArray(), signed: true, ct);
        using var doc = JsonDocument.Parse(bytes);
        return doc.RootElement.GetProperty(nameof(HubPaired.Name)).GetString() ?? "";
    }

    /// <summary>Call a store method.</summary>
    public async Task<T?> CallAsync<T>(string service, string method, object?[] args, CancellationToken ct)
    {
        // The arguments go as a JSON array in parameter order; the result is deserialised with the
        // same options the hub uses.
        var bytes = await SendAsync("/rpc/" + service + "/" + method, JsonSerializer.SerializeToUtf8Bytes(args, HubJson.Options), signed: true, ct);
        return JsonSerializer.Deserialize<T>(bytes, HubJson.Options);
    }

    public async Task CallAsync(string service, string method, object?[] args, CancellationToken ct)
        => await SendAsync("/rpc/" + service + "/" + method, JsonSerializer.SerializeToUtf8Bytes(args, HubJson.Options), signed: true, ct);

    internal async Task<byte[]> SendAsync(string path, byte[] body, bool signed, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        if (signed)
        {
            // Unix seconds; the hub can only accept this if the till's and the hub's clocks
            // roughly agree.
            var timestamp = _time.GetUtcNow().ToUnixTimeSeconds();
            request.Headers.Add(HubSigning.StationHeader, _link.StationId.ToString());
            request.Headers.Add(HubSigning.TimeHeader, timestamp.ToString());
            // The signature covers the station, time, verb, path and the exact body bytes, so none
            // of them can change after signing without the check failing.
            request.Headers.Add(HubSigning.SignatureHeader,
                HubSigning.Sign(_link.Secret, _link.StationId, timestamp, "POST", path, body));
        }
        return await ExchangeAsync(_http, request, ct);
    }

    /// <summary>Read an answer, and turn a missing one and a refusal into the two names they have.</summary>
    internal static async Task<byte[]> ExchangeAsync(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        // The timeout of the client surfaces as a TaskCanceledException while ct is not cancelled,
        // and so falls to the unreachable case.
        try { response = await http.SendAsync(request, ct); }
        // The cancel is our own and gets through. Everything Send can throw of its own — a closed socket,
        // a changed certificate, no route — is the hub being out of reach.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new HubUnavailableException(
                "The hub cannot be reached. Check that the hub PC is on and that this PC is on the same network.", ex);
        }
        // The body is read before the status check because an error answer may hold a HubError.
        using (response)
        {
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            if (response.IsSuccessStatusCode) return bytes;

            HubError? error = null;
            // A failed answer need not carry an error body.
            try { error = JsonSerializer.Deserialize<HubError>(bytes); } catch (JsonException) { }
            // With no readable error body, the message falls back to the bare status code, for
            // example "The hub answered 503."
            var message = error?.Message ?? $"The hub answered {(int)response.StatusCode}.";
            // 404, 413 and 422 describe the request itself, so they are not retried as
            // unreachable; other failures, such as a 500, count as the hub being out of reach.
            throw response.StatusCode switch
            {
                HttpStatusCode.Conflict => new ConcurrencyConflictException(error?.What ?? "record"),
                // The hub is up and refused, which no amount of waiting will change.
                HttpStatusCode.Unauthorized => new HubRejectedException(message),
                HttpStatusCode.NotFound or HttpStatusCode.RequestEntityTooLarge or HttpStatusCode.UnprocessableEntity
                    => new InvalidOperationException(message),
                _ => new HubUnavailableException(message),
            };
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Pair with a hub from its token: contact it over the token's own certificate and identifier, ask for a
    /// station, and keep the secret the hub hands back. The one call a channel cannot make, because the link
    /// is the thing it is about to build.
    /// </summary>
    public static async Task<HubLink> PairAsync(PairingToken token, string stationName, TimeSpan? timeout, CancellationToken ct)
    {
        // The client is built from the token rather than a link, since no station or secret exists
        // yet; the request is unsigned for the same reason.
        using var http = Create(token.Host, token.Port, token.Thumbprint, timeout);
        var body = JsonSerializer.SerializeToUtf8Bytes(new { token.Code, Name = stationName });
        using var request = new HttpRequestMessage(HttpMethod.Post, "/hub/pair") { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        using var doc = JsonDocument.Parse(await ExchangeAsync(http, request, ct));
        // The name is stored trimmed although it was sent to the hub as typed.
        return new HubLink(token.Host, token.Port, token.Thumbprint,
            doc.RootElement.GetProperty(nameof(HubPaired.StationId)).GetGuid(),
            doc.RootElement.GetProperty(nameof(HubPaired.Secret)).GetString()!,
            stationName.Trim());
    }
}
