/*
 * Turns a PIN into a self-describing string of four '$'-separated fields (format tag, iteration
 * count, Base64 salt, Base64 PBKDF2-SHA256 output) and checks PINs against such strings. Verify
 * and NeedsRehash both read stored values through TryParse, so a string that fails to parse counts
 * as a failed check or as due for rehash.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jaldevio.Hospitality.Core.Security;

/// <summary>
/// PIN hashing with PBKDF2 (SHA-256). The salt and the cost travel with the hash, so raising the
/// cost later does not invalidate existing PINs.
/// </summary>
public static class PinHasher
{
    public const int DefaultIterations = 200_000;

    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const string Version = "v1";

    public static string Hash(string pin, int iterations = DefaultIterations)
    {
        ArgumentException.ThrowIfNullOrEmpty(pin);
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var derived = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, HashBytes);
        // A fresh random salt per call means hashing the same PIN twice gives different strings,
        // so stored values can only be compared through Verify.
        return $"{Version}${iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(derived)}";
    }

    public static bool Verify(string pin, string stored)
    {
        if (string.IsNullOrEmpty(pin) || !TryParse(stored, out var iterations, out var salt, out var hash))
        {
            return false;
        }
        // The iteration count and output length come from the stored string, so hashes made at an
        // older, lower cost still verify.
        var candidate = Rfc2898DeriveBytes.Pbkdf2(pin, salt, iterations, HashAlgorithmName.SHA256, hash.Length);
        // FixedTimeEquals takes the same time wherever the bytes first differ.
        return CryptographicOperations.FixedTimeEquals(candidate, hash);
    }

    /// <summary>True when a stored hash should be replaced on its next good sign-in.</summary>
    public static bool NeedsRehash(string stored) =>
        !TryParse(stored, out var iterations, out _, out _) || iterations < DefaultIterations;

    private static bool TryParse(string stored, out int iterations, out byte[] salt, out byte[] hash)
    {
        iterations = 0; salt = []; hash = [];
        if (string.IsNullOrEmpty(stored))
        {
            return false;
        }
        var parts = stored.Split('$');
        // Anything other than exactly four fields, another format tag, or an iteration count below
        // one is rejected.
        if (parts.Length != 4 || parts[0] != Version || !int.TryParse(parts[1], out iterations) || iterations < 1)
        {
            return false;
        }
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            hash = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException)
        {
            return false;
        }
        // An empty salt or empty hash field also fails, even when the Base64 decodes.
        return salt.Length > 0 && hash.Length > 0;
    }
}
