using Jaldevio.Contracts.Application;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Sync;

/// <summary>
/// First-time pairing. The cashier types the Books address and the
/// code the manager read off the web (design §8.5, §9.3): no email, no
/// password. The code is short and single-use so writing
/// it down is the same as handing over this one till.
/// </summary>
public sealed class PairingService(
    IBooksApi api,
    IDeviceStore devices,
    IAuditLog audit,
    IDeviceTokenProvider tokens,
    TimeProvider clock
)
{
    /// <summary>
    /// Turns what a cashier types into the address of the Books web app. People type
    /// a bare host name, a full address with a path, or an address with a stray
    /// space, and this fixes it up. Returns null when it can't be made into an https
    /// address the till resolves.
    /// Plain http is allowed only for the machine itself, where the till may talk to the
    /// store's own Books instance without TLS.
    /// </summary>
    public static string? NormalizeBaseUrl(string? text)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) { return null; }

        // Without a scheme Uri.TryCreate would reject a bare host such as "books.example.com", so
        // https is assumed; an address the cashier typed with http stays http and must pass the
        // loopback check below.
        if (!trimmed.Contains("://")) { trimmed = "https://" + trimmed; }

        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) { return null; }

        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp)) { return null; }

        // A pairing address names where the API lives, not a page within it.
        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) { return null; }

        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    /// <summary>
    /// Removes what people scatter while speaking codes: spaces, hyphens and other
    /// punctuation, and the lower case they never asked for.
    /// </summary>
    public static string NormalizeCode(string? code) => new string([.. (code ?? "")
        .Where(char.IsLetterOrDigit)]).ToUpperInvariant();

    /// <param name="address">What the cashier typed for Books's address.</param>
    /// <param name="code">The code shown in Books, spaces and stray letter case and all.</param>
    /// <param name="deviceName">The till's own name; written into the range the
    /// web shows (§8.5) and used to keep the two till prefixes apart.</param>
    /// <param name="hardwareId">Stable on this till, so a reinstall asks Books
    /// to restore the pairing rather than open another till.</param>
    public async Task<PairingResult> PairAsync(
        string? address, string? code, string deviceName, string? hardwareId,
        CancellationToken ct)
    {
        var baseUrl = NormalizeBaseUrl(address);
        if (baseUrl is null) {
            return new PairingResult(PairingStatus.InvalidInput,
                "Type the Jaldevio Books address, for example https://books.example.com.", null);
        }

        // Spaces, dashes and letter case never turn away a matching code;
        // see NormalizeCode.
        var normalized = NormalizeCode(code);
        // A code made only of spaces or dashes normalizes to empty and is refused here, before any
        // call to Books.
        if (normalized.Length == 0) {
            return new PairingResult(PairingStatus.InvalidInput,
                "Type the pairing code shown on the Outlets screen in Jaldevio Books.", null);
        }

        var name = string.IsNullOrWhiteSpace(deviceName)
            ? Environment.MachineName
            : deviceName.Trim();
        // Names longer than 100 characters are cut to the first 100; the same trimmed name is sent
        // to Books and stored locally, so both sides agree.
        if (name.Length > 100) { name = name[..100]; }

        try {
            var paired = await api.PairAsync(baseUrl, new PairDeviceRequest(
                normalized,
                name,
                "windows",
                hardwareId,
                Core.Shifts.CloseBuilder.AppCode), ct);

            // The secret from pairing is exchanged at once for tenant, till and outlet details; if
            // this call fails nothing has been saved and the pairing result is a failure even
            // though Books has issued the device.
            var info = await api.GetTokenAsync(baseUrl, new DeviceTokenRequest(
                paired.DeviceId, paired.DeviceSecret), ct);

            var device = new DeviceInfo(
                info.TenantId,
                paired.DeviceId,
                info.TillId, info.TillName,
                info.OutletId, info.OutletName,
                name,
                DevicePrefix.From(paired.DeviceId),
                baseUrl,
                clock.GetUtcNow());

            // The secret was displayed once (§8.2 step 3); from here it lives
            // only in the OS vault, never on this machine's disk.
            await devices.SaveAsync(device, paired.DeviceSecret, ct);
            // The stored device has just changed, so any token cached for a previous pairing must
            // not be reused.
            tokens.Invalidate();

            await audit.WriteAsync("paired", null,
                $"Till {device.TillName} at {device.OutletName}",
                clock.GetUtcNow(), ct);

            return new PairingResult(PairingStatus.Ok,
                $"Paired as {device.TillName} at {device.OutletName}.", device);
        } catch (BooksUnreachableException ex) {
            // Unreachable is caught before BooksApiException, so an offline Books is reported as
            // such rather than as a refused code.
            return new PairingResult(PairingStatus.Unreachable, ex.Message, null);
        } catch (BooksApiException ex) {
            // 401 here (EXPERIENCE §11.4): the code is wrong, already used, or expired.
            return new PairingResult(PairingStatus.Refused, ex.Message, null);
        }
    }
}
