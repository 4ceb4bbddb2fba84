/*
 * Joins host, port, thumbprint and code with '|' and encodes them as prefixed, URL-safe base64
 * without padding. Parsing reverses these steps, checks the field count, the port range and the
 * field lengths, and returns null on any malformed input.
 */
using System.Text;

namespace Jaldevio.Hospitality.Hub;

/// <summary>
/// The host, port, certificate thumbprint and code a station needs to pair,
/// packed into one text token.
/// </summary>
public sealed record PairingToken(string Host, int Port, string Thumbprint, string Code)
{
    private const string Prefix = "KH1-";

    /// <summary>KH1-&lt;base64url of "host|port|thumbprint|code"&gt;</summary>
    public string Encode()
    {
        var raw = $"{Host}|{Port}|{Thumbprint}|{Code}";
        var b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Prefix + b64;
    }

    public static PairingToken? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        // The prefix matches in any letter case.
        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return null;

        try
        {
            var b64 = text[Prefix.Length..].Replace('-', '+').Replace('_', '/');
            // Restores the padding that Encode trimmed: a length of 10 gets (4 - 10 % 4) % 4 = 2
            // '=' characters, and a multiple of 4 gets none.
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            var parts = raw.Split('|');
            // A '|' inside any field produces more than four parts, so the token is rejected.
            if (parts.Length != 4 || !int.TryParse(parts[1], out var port) || port is < 1 or > ModeSettings.MaxPort) return null;
            // 64 characters is the length of the hex SHA-256 thumbprint that HubSigning produces.
            if (parts[0].Length == 0 || parts[2].Length != 64 || parts[3].Length == 0) return null;
            return new PairingToken(parts[0], port, parts[2].ToUpperInvariant(), parts[3].ToUpperInvariant());
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
