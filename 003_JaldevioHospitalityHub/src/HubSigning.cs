using System.Security.Cryptography;
using System.Text;

namespace Jaldevio.Hospitality.Hub;

/// <summary>
/// How a station proves which workstation it is: an HMAC with the station
/// secret over the station, a timestamp, the method, the path and the body's
/// hash; and the SHA-256 thumbprint used to pin a certificate.
/// </summary>
public static class HubSigning
{
    /// <summary>
    /// The signed timestamp is meant to be checked against this span.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    public const string StationHeader = "X-Jaldevio-Station";
    public const string TimeHeader    = "X-Jaldevio-Time";
    public const string SignatureHeader = "X-Jaldevio-Sig";

    /// <summary>
    /// 32 random bytes, base64-encoded; Sign decodes the secret the same way.
    /// </summary>
    public static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    // The body enters the signed text only as its hash.
    public static string Sign(string secret, Guid stationId, long unixSeconds, string method, string path, byte[] body)
    {
        var bodyHash = Convert.ToHexString(SHA256.HashData(body));
        // Station as 32 hex digits without dashes and method upper-cased, so "post" and "POST"
        // sign alike.
        var canonical = $"{stationId:N}\n{unixSeconds}\n{method.ToUpperInvariant()}\n{path}\n{bodyHash}";
        return Convert.ToBase64String(HMACSHA256.HashData(Convert.FromBase64String(secret), Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Recomputes and compares in fixed time; a null signature becomes empty and fails.
    /// </summary>
    public static bool Verify(string secret, Guid stationId, long unixSeconds,
        string method, string path, byte[] body, string signature) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Sign(secret, stationId, unixSeconds, method, path, body)),
            Encoding.UTF8.GetBytes(signature ?? ""));

    /// <summary>
    /// Hashes the certificate's DER bytes, giving 64 upper-case hex characters.
    /// </summary>
    public static string Thumbprint(System.Security.Cryptography.X509Certificates.X509Certificate certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));
}
