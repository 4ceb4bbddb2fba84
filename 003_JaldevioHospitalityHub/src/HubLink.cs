using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Hub;

/// <summary>
/// What a till needs to keep in touch with its hub: which PC, the certificate its HTTPS must present, and
/// this till's own station and secret — issued when the till paired and remembered afterwards.
/// </summary>
/// <remarks>
/// The certificate is pinned rather than asked for from a hotel-wide trust store: the hub made its own for
/// an internal host name no certificate authority will ever vouch for. Saved protected and on this PC —
/// whoever reads it can tell the hub "I am station 3", and the hub can no longer tell who is speaking.
/// </remarks>
public sealed record HubLink(
    string Host,
    int Port,
    string Thumbprint,
    Guid StationId,
    string Secret,
    string StationName)
{
    /// <summary>This PC's link, or <c>null</c> when it is not paired with a hub at all.</summary>
    public static HubLink? Load(string path, ISecretProtector protector)
    {
        // No file means not paired.
        if (!File.Exists(path)) return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<HubLink>(
                protector.Unprotect(File.ReadAllText(path)));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException
            or System.Security.Cryptography.CryptographicException)
        {
            // A file that cannot be unprotected or read, as when it was saved under another user
            // or machine, counts as not paired, so the till is paired again rather than failing at
            // start.
            return null;
        }
    }

    public void Save(string path, ISecretProtector protector)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The whole record goes through the protector, the secret included; it is never written in
        // plain text.
        File.WriteAllText(path, protector.Protect(System.Text.Json.JsonSerializer.Serialize(this)));
    }
}
