using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Jaldevio.Hospitality.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Jaldevio.Hospitality.Hub;

/// <summary>What pairing gives back. The secret crosses the wire exactly once.</summary>
internal sealed record HubPaired(Guid StationId, string Secret, string Name);

/// <summary>Serves the hub's shared service over HTTPS.</summary>
/// <remarks>
/// <para><c>GET /hub/ping</c> answers with a fixed text so a station can tell it has reached a hub.</para>
/// <para><c>POST /hub/pair</c> with a pairing code and a name; it answers with the station's secret. That one call is a stranger's whole world, so the codes are short-lived and repeated wrong codes pause pairing on this hub for a minute.</para>
/// <para><c>POST /hub/hello</c> answers a signed station with its own id and name.</para>
/// <para><c>POST /rpc/{service}/{method}</c> calls a named method on the shared service. Stations talk to the <i>service</i>, never to a database. A call needs a valid signature, see <see cref="HubSigning"/>. The method is only ever looked up in <see cref="HubCatalogue"/>.</para>
/// <para>The listener answers only with the hub's own certificate.</para>
/// </remarks>
public sealed class HubServer : IAsyncDisposable
{
    /// <summary>The biggest request the hub will read. A call's arguments are small; anything larger is malformed or hostile.</summary>
    private const int MaxBodyBytes = 4 * 1024 * 1024;

    /// <summary>How long a pairing code lives.</summary>
    private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(10);

    /// <summary>One minute off after repeated wrong pairing codes.</summary>
    private static readonly TimeSpan PairingPause = TimeSpan.FromMinutes(1);

    /// <summary>Wrong codes allowed before pairing pauses.</summary>
    private const int MaxBadCodes = 5;

    /// <summary>The characters a pairing code is made of. Ambiguous letters (<c>O</c>, <c>I</c>) and digits (<c>0</c>, <c>1</c>) left out so codes can be read aloud.</summary>
    private const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly IServiceProvider _services;
    private readonly IStationRegistry _registry;
    private readonly ISecretProtector _protector;
    private readonly X509Certificate2 _certificate;
    private readonly HubServerOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger? _log;
    private readonly IAuditLog? _audit;
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _codes = new();
    private readonly ConcurrentDictionary<Guid, Cached> _cache = new();
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _lastTouch = new();
    private int _badCodes;
    private DateTimeOffset _pausedUntil;
    private WebApplication? _app;

    /// <summary>A station's secret and record, held briefly so a busy station does not unwrap its secret on every call.</summary>
    private sealed record Cached(HubStation Station, string Secret, DateTimeOffset LoadedAt);

    /// <summary>A station's request to pair.</summary>
    private sealed record PairRequest(string? Code, string? Name);

    /// <param name="services">The hub's own services, which supply the implementations a station's calls run against.</param>
    /// <param name="registry">Paired stations, with their secrets protected as the hub's own.</param>
    /// <param name="protector">Protects and unwraps the stored secrets.</param>
    /// <param name="certificate">The hub's certificate and key. The listener answers on no other.</param>
    /// <param name="time">Injected for tests, so timestamps and expiry do not depend on a real clock.</param>
    /// <param name="audit">Records each newly paired station when supplied.</param>
    public HubServer(IServiceProvider services, IStationRegistry registry, ISecretProtector protector,
        X509Certificate2 certificate, HubServerOptions? options = null, TimeProvider? time = null,
        ILogger? log = null, IAuditLog? audit = null)
    {
        _services = services;
        _registry = registry;
        _protector = protector;
        _certificate = certificate;
        // With no options given, the hub listens on port 47821.
        _options = options ?? new HubServerOptions(ModeSettings.DefaultPort);
        _time = time ?? TimeProvider.System;
        _log = log;
        _audit = audit;
    }

    /// <summary>The port actually listened on, which is what stations are told when the configured port is 0.</summary>
    public int Port { get; private set; }

    /// <summary>What stations check against. Not a secret: it goes into the pairing token to be shown in the open.</summary>
    public string Thumbprint => HubSigning.Thumbprint(_certificate);

    /// <summary>Starts listening. Everything slow (registry reads) happens on requests; nothing is loaded up front.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // The host's own logging is switched off; the hub logs only through the injected logger.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.AddServerHeader = false;
            // Kestrel's own limit matches the manual cap in ReadBodyAsync.
            k.Limits.MaxRequestBodySize = MaxBodyBytes;
            // IPAddress.Any listens on every IPv4 interface, and HTTPS is always on, using only
            // this certificate.
            k.Listen(System.Net.IPAddress.Any, _options.Port, lo => lo.UseHttps(_certificate));
        });
        var app = builder.Build();

        app.MapGet("/hub/ping", () => Results.Text("jaldevio-hospitality-hub"));
        app.MapPost("/hub/pair", PairAsync);
        app.MapPost("/hub/hello", ctx => Authenticated(ctx, (c, station, _) =>
            Reply(c, StatusCodes.Status200OK,
                JsonSerializer.SerializeToUtf8Bytes(new { station.StationId, station.Name }))));
        app.MapPost("/rpc/{service}/{method}", ctx => Authenticated(ctx, (c, _, body) =>
            RpcAsync(c, (string)c.Request.RouteValues["service"]!, (string)c.Request.RouteValues["method"]!, body)));

        await app.StartAsync(ct);
        // _app is set only after a successful start, so disposing after a failed start does
        // nothing.
        _app = app;

        var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses;
        Port = addresses.Select(a => new Uri(a.Replace("[::]", "localhost").Replace("0.0.0.0", "localhost")).Port).FirstOrDefault();
        // If no address is reported, the configured port is used instead.
        if (Port == 0) Port = _options.Port;
    }

    /// <summary>Stops listening. Pairing codes that were never used are simply gone with the process.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        // Clearing _app makes a second dispose a no-op.
        _app = null;
    }

    /// <summary>Makes a pairing token to show to a station. Codes are short so a person can read one out; they expire and pairing pauses after <see cref="MaxBadCodes"/> wrong tries.</summary>
    /// <param name="host">An address a station on the same network can reach this hub at.</param>
    public PairingToken NewPairingToken(string host)
    {
        // Eight characters from 32 symbols gives 32^8, about 1.1 × 10^12 possible codes.
        var code = RandomNumberGenerator.GetString(CodeAlphabet, 8);
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // Expired codes are pruned only when a new one is issued. TakeCode checks expiry
            // itself, so leftovers are never accepted.
            foreach (var stale in _codes.Where(c => c.Value < now).Select(c => c.Key).ToList()) _codes.Remove(stale);
            _codes[code] = now + CodeLife;
        }
        return new PairingToken(host, Port, Thumbprint, code);
    }

    /// <summary>One attempt at a code. A right one is used up; wrong ones count toward the pause.</summary>
    private bool TakeCode(string code, out string why)
    {
        var now = _time.GetUtcNow();
        why = "";
        lock (_gate)
        {
            // The pause is checked first. During it even a right code is refused, and the refusal
            // does not add to the count.
            if (now < _pausedUntil) { why = "Too many wrong codes. Wait a minute and ask for a new code."; return false; }
            // Expiry is inclusive: a code is still good at exactly its expiry instant.
            if (_codes.TryGetValue(code, out var expires) && expires >= now)
            {
                _codes.Remove(code);
                _badCodes = 0;
                return true;
            }
            // The count is for the whole hub, not per caller, and a right code resets it. The
            // fifth wrong code in a row starts the pause and discards every outstanding code, so
            // codes already shown must be issued again afterwards.
            if (++_badCodes >= MaxBadCodes)
            {
                _badCodes = 0;
                _pausedUntil = now + PairingPause;
                _codes.Clear();
            }
            why = "That pairing code is wrong or has expired. Ask for a new one on the hub.";
            return false;
        }
    }

    /// <summary>The station's opening door. The secret is made here, recorded here, and sent back once.</summary>
    private async Task PairAsync(HttpContext ctx)
    {
        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            await Reply(ctx, StatusCodes.Status413PayloadTooLarge, Error("invalid", "Request too large."));
            return;
        }
        PairRequest? req;
        try { req = JsonSerializer.Deserialize<PairRequest>(body, HubJson.Options); }
        catch (JsonException) { req = null; }
        var name = req?.Name?.Trim() ?? "";
        // The name is checked before the code is tried, so a malformed request neither uses up a
        // code nor counts as a wrong one.
        if (req is null || name.Length is 0 or > 60)
        {
            await Reply(ctx, StatusCodes.Status422UnprocessableEntity, Error("invalid", "Give this station a name (up to 60 letters)."));
            return;
        }

        // Codes are only ever issued in upper case, so trimming and upper-casing lets a code typed
        // in lower case or with spaces still match.
        if (!TakeCode((req.Code ?? "").Trim().ToUpperInvariant(), out var why))
        {
            await Reply(ctx, StatusCodes.Status401Unauthorized, Error("unauthorized", why));
            return;
        }

        var secret = HubSigning.NewSecret();
        var id = Guid.NewGuid();
        var now = _time.GetUtcNow();
        // The code is already consumed at this point. If the registry write throws, the station
        // gets no secret and needs a fresh code.
        await _registry.AddAsync(new HubStation(id, name, now, null, false), _protector.Protect(secret), ctx.RequestAborted);
        if (_audit is not null)
            await _audit.WriteAsync("hub.station_paired", null, name, now, ctx.RequestAborted);
        await Reply(ctx, StatusCodes.Status200OK, JsonSerializer.SerializeToUtf8Bytes(new HubPaired(id, secret, name), HubJson.Options));
    }

    /// <summary>Checks a station's signature, moves <c>last seen</c> along, and hands on. Anything that cannot be verified is refused before <paramref name="next"/> runs.</summary>
    private async Task Authenticated(HttpContext ctx, Func<HttpContext, HubStation, byte[], Task> next)
    {
        var body = await ReadBodyAsync(ctx);
        if (body is null)
        {
            await Reply(ctx, StatusCodes.Status413PayloadTooLarge, Error("invalid", "Request too large."));
            return;
        }
        var h = ctx.Request.Headers;
        // All three headers must be present and parse before any registry lookup is made.
        if (!Guid.TryParse(h[HubSigning.StationHeader], out var stationId) || !long.TryParse(h[HubSigning.TimeHeader], out var seconds) || string.IsNullOrEmpty(h[HubSigning.SignatureHeader]))
        {
            await Reply(ctx, StatusCodes.Status401Unauthorized, Error("unauthorized", "This request is not signed."));
            return;
        }
        var now = _time.GetUtcNow();
        // The skew check works in both directions. With a five-minute window, a timestamp 299
        // seconds ahead or behind passes and one 301 seconds off fails.
        if (Math.Abs((now - DateTimeOffset.FromUnixTimeSeconds(seconds)).TotalSeconds) > HubSigning.Window.TotalSeconds)
        {
            await Reply(ctx, StatusCodes.Status401Unauthorized,
                Error("unauthorized", "The station's clock and the hub's clock differ by more than five minutes. Correct the time on the station."));
            return;
        }
        // An unknown station, a revoked one and a bad signature all get the same answer, so the
        // reply does not reveal which check failed.
        var known = await FindAsync(stationId, now, ctx.RequestAborted);
        if (known is null || known.Station.Revoked
            || !HubSigning.Verify(known.Secret, stationId, seconds, ctx.Request.Method, ctx.Request.Path.Value ?? "", body, h[HubSigning.SignatureHeader]!))
        {
            await Reply(ctx, StatusCodes.Status401Unauthorized,
                Error("unauthorized", "This station is not paired with the hub, or its pairing was removed. Pair it again."));
            return;
        }

        // Last seen is written at most once a minute per station, which keeps a busy station from
        // writing to the registry on every call. The time is recorded before the write, so a
        // failed write is not retried until the minute passes.
        if (!_lastTouch.TryGetValue(stationId, out var touched) || now - touched > TimeSpan.FromMinutes(1))
        {
            _lastTouch[stationId] = now;
            // A failure here is only logged; the call itself still goes ahead.
            try { await _registry.TouchAsync(stationId, now, ctx.RequestAborted); }
            catch (Exception ex) { _log?.LogWarning(ex, "Could not record last seen for station {Station}", stationId); }
        }
        await next(ctx, known.Station, body);
    }

    /// <summary>Partly cached: <i>revoked</i> and <i>name</i> follow within the cache window, which is short on purpose. The secret is cached because unwrapping it is the expensive part.</summary>
    private async Task<Cached?> FindAsync(Guid stationId, DateTimeOffset now, CancellationToken ct)
    {
        // A cached entry is reused for 15 seconds. A revocation or rename therefore reaches a
        // station's calls within 15 seconds, not at once.
        if (_cache.TryGetValue(stationId, out var c) && now - c.LoadedAt < TimeSpan.FromSeconds(15)) return c;
        var found = await _registry.FindAsync(stationId, ct);
        // A station removed from the registry is dropped from the cache, so a stale entry cannot
        // outlive it.
        if (found is null) { _cache.TryRemove(stationId, out _); return null; }
        var fresh = new Cached(found.Value.Station, _protector.Unprotect(found.Value.SecretProtected), now);
        _cache[stationId] = fresh;
        return fresh;
    }

    /// <summary>Calls one method on the shared service. The method is looked up in <see cref="HubCatalogue"/> by name and nothing else is looked up, so a station cannot name its way anywhere the hub did not intend.</summary>
    private async Task RpcAsync(HttpContext ctx, string service, string method, byte[] body)
    {
        if (!HubCatalogue.TryFind(service, method, out var contract, out var info))
        {
            await Reply(ctx, StatusCodes.Status404NotFound, Error("invalid", $"The hub has no call named {service}/{method}."));
            return;
        }

        object?[] args;
        try
        {
            var parameters = info.GetParameters();
            // CancellationToken is passed in, not sent: it is the hub's to own.
            var sentParameters = parameters.Where(p => p.ParameterType != typeof(CancellationToken)).ToArray();
            using var doc = JsonDocument.Parse(body);
            // The expected count leaves out CancellationToken parameters. A method (int,
            // CancellationToken) takes a one-element array.
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() != sentParameters.Length)
            {
                await Reply(ctx, StatusCodes.Status422UnprocessableEntity, Error("invalid", $"{service}/{method} takes {sentParameters.Length} argument(s)."));
                return;
            }
            args = new object?[parameters.Length];
            var i = 0;
            // p walks the method's parameters while i walks the JSON array. They differ once a
            // CancellationToken has been skipped.
            for (var p = 0; p < parameters.Length; p++)
                args[p] = parameters[p].ParameterType == typeof(CancellationToken)
                    ? ctx.RequestAborted
                    : JsonSerializer.Deserialize(doc.RootElement[i++], parameters[p].ParameterType, HubJson.Options);

            var instance = _services.GetRequiredService(contract);
            var task = (Task?)info.Invoke(instance, args)!;
            await task.ConfigureAwait(false);
            // A plain Task has no result, so the reply body is the JSON literal null.
            if (!info.ReturnType.IsGenericType) { await Reply(ctx, StatusCodes.Status200OK, "null"u8.ToArray()); return; }
            // Result is read through reflection only after the await, so the value is already
            // complete and reading it does not block.
            var resultProperty = info.ReturnType.GetProperty("Result")!;
            var resultType = info.ReturnType.GetGenericArguments()[0];
            var result = resultProperty.GetValue(task);
            await Reply(ctx, StatusCodes.Status200OK, JsonSerializer.SerializeToUtf8Bytes(result, resultType, HubJson.Options));
        }
        catch (JsonException)
        {
            await Reply(ctx, StatusCodes.Status422UnprocessableEntity, Error("invalid", "The call's arguments could not be read."));
        }
        catch (Exception ex)
        {
            // Calls that throw before returning a task arrive wrapped in
            // TargetInvocationException, so the wrapper is peeled off to classify them. Faults
            // from an awaited task arrive unwrapped and pass through unchanged.
            var inner = ex is TargetInvocationException t ? t.InnerException ?? t : ex;
            if (inner is ConcurrencyConflictException conflict)
                await Reply(ctx, StatusCodes.Status409Conflict, Error("conflict", conflict.Message, conflict.What));
            else if (inner is OperationCanceledException)
                ctx.Abort();
            else if (inner is InvalidOperationException or ArgumentException or FormatException)
                await Reply(ctx, StatusCodes.Status422UnprocessableEntity, Error("invalid", inner.Message));
            else
            {
                _log?.LogError(inner, "Hub call {Service}/{Method} failed", service, method);
                await Reply(ctx, StatusCodes.Status500InternalServerError, Error("error", "The hub could not do that. See the hub's log."));
            }
        }
    }

    private static byte[] Error(string kind, string message, string? what = null)
        => JsonSerializer.SerializeToUtf8Bytes(new HubError(kind, message, what));

    private static async Task Reply(HttpContext ctx, int status, byte[] json)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.Body.WriteAsync(json, ctx.RequestAborted);
    }

    /// <summary>Reads the body with a cap. Returns null when the request is too large.</summary>
    private static async Task<byte[]?> ReadBodyAsync(HttpContext ctx)
    {
        // The declared length rejects oversized requests early. Requests without a length are
        // caught by the count inside the loop.
        if (ctx.Request.ContentLength > MaxBodyBytes) return null;
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int n;
        while ((n = await ctx.Request.Body.ReadAsync(buffer, ctx.RequestAborted)) > 0)
        {
            ms.Write(buffer, 0, n);
            // Reading stops as soon as the cap is passed, so at most one buffer beyond the limit
            // is ever held.
            if (ms.Length > MaxBodyBytes) return null;
        }
        return ms.ToArray();
    }
}
