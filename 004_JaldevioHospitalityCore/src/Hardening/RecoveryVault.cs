using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jaldevio.Hospitality.Core.Hardening;

/// <summary>
/// The promise behind <c>recovery-key.kazirecovery</c>: an operator who forgot the passphrase can
/// still get the restaurant's data back with the recovery key. The file holds an RSA key pair: the
/// private half sealed under a key stretched from the recovery code, and the database key and device
/// secret sealed to the public half, so the secrets can be refreshed without the code.
/// </summary>
public static class RecoveryVault
{
    /// <summary>
    /// Callers find the file under this exact name; changing it hides files already written.
    /// </summary>
    public const string FileName = "recovery-key.kazirecovery";

    /// <summary>The shape of the file. A different shape means a different version, and an old one must be told so rather than misread.</summary>
    private const int Version = 1;

    /// <summary>Makes every guess at the key expensive for an offline attacker.</summary>
    private const int Rounds = 300_000;

    private const int RsaBits = 3072;

    /// <remarks>Bound into every seal, so nothing sealed here opens as anything other than one of these files.</remarks>
    private static readonly byte[] Binding = Encoding.UTF8.GetBytes("Jaldevio.Hospitality.recovery.v1");

    /// <summary>Builds the file: a key stretched from the code, the private key behind it, and both secrets sealed to the public key.</summary>
    public static string Create(string code, string databaseKey, string? deviceSecret, string tillName, DateTimeOffset now)
    {
        string normalized = RecoveryCode.Normalize(code);
        // Checked before the slow RSA and stretching work so a mistyped key fails at once.
        if (!RecoveryCode.IsValid(normalized)) throw new ArgumentException("The recovery key is not valid.", nameof(code));

        using var key = RSA.Create(RsaBits);
        byte[] pub = key.ExportSubjectPublicKeyInfo();
        byte[] priv = key.ExportPkcs8PrivateKey();
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] privNonce = RandomNumberGenerator.GetBytes(12);
        byte[] stretched = Stretch(normalized, salt, Rounds);

        var privCipher = new byte[priv.Length];
        var privTag = new byte[16];
        // The public key is in the associated data, so pairing this private key with a different
        // public key in the file fails to open.
        using (var aes = new AesGcm(stretched, 16)) aes.Encrypt(privNonce, priv, privCipher, privTag, Aad(pub));
        // Plain private key bytes and the derived key are wiped once sealed; only the ciphertext
        // leaves this method.
        CryptographicOperations.ZeroMemory(priv);
        CryptographicOperations.ZeroMemory(stretched);

        var dto = new FileDto
        {
            V = Version,
            Made = now.ToString("o"),
            Till = tillName,
            Pub = Base64(pub),
            Salt = Base64(salt),
            Rounds = Rounds,
            PrivNonce = Base64(privNonce),
            PrivCipher = Base64(privCipher),
            PrivTag = Base64(privTag),
            DbKey = Seal(pub, databaseKey),
            DeviceSecret = deviceSecret is null ? null : Seal(pub, deviceSecret)
        };
        return JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The same file with fresh secrets sealed to its own public key, so a restaurant that set one
    /// of these up once never finds it holds yesterday's secret.
    /// The key it answers with is untouched, so papers already written out stay good.
    /// </summary>
    public static string Reseal(string fileText, string databaseKey, string? deviceSecret)
    {
        FileDto dto = Parse(fileText);
        byte[] pub = Convert.FromBase64String(dto.Pub);
        // Only the secrets change; salt, rounds and the sealed private key stay, so the same
        // recovery code keeps working.
        dto.DbKey = Seal(pub, databaseKey);
        dto.DeviceSecret = deviceSecret is null ? null : Seal(pub, deviceSecret);
        return JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Opens the file: a wrong code throws <see cref="WrongRecoveryKeyException"/>, a damaged file <see cref="RecoveryFileException"/>.</summary>
    public static RecoveryContents Open(string fileText, string code)
    {
        FileDto dto = Parse(fileText);
        string normalized = RecoveryCode.Normalize(code);
        // A key failing its own check cannot be right, so it is reported as wrong rather than as a
        // damaged file.
        if (!RecoveryCode.IsValid(normalized)) throw new WrongRecoveryKeyException();

        try
        {
            byte[] pub = Convert.FromBase64String(dto.Pub);
            // Salt and rounds come from the file, so files made with other round counts still
            // open.
            byte[] stretched = Stretch(normalized, Convert.FromBase64String(dto.Salt), dto.Rounds);

            byte[] privCipher = Convert.FromBase64String(dto.PrivCipher);
            var priv = new byte[privCipher.Length];
            try
            {
                using var aes = new AesGcm(stretched, 16);
                aes.Decrypt(Convert.FromBase64String(dto.PrivNonce), privCipher,
                    Convert.FromBase64String(dto.PrivTag), priv, Aad(pub));
            }
            catch (CryptographicException)
            {
                // A tag mismatch with the stretched key is the only sign of a wrong key, since the
                // file carries no hash of the code.
                throw new WrongRecoveryKeyException();
            }
            finally
            {
                CryptographicOperations.ZeroMemory(stretched);
            }

            using var key = RSA.Create();
            key.ImportPkcs8PrivateKey(priv, out _);
            CryptographicOperations.ZeroMemory(priv);

            return new RecoveryContents(Unseal(key, dto.DbKey), dto.DeviceSecret is null ? null : Unseal(key, dto.DeviceSecret));
        }
        catch (WrongRecoveryKeyException) { throw; }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            throw new RecoveryFileException("The recovery file is damaged.", ex);
        }
    }

    public static DateTimeOffset? MadeAt(string fileText)
        => DateTimeOffset.TryParse(Try(() => Parse(fileText).Made), out var t) ? t : null;

    /// <summary>
    /// Only file errors become default; anything else still propagates.
    /// </summary>
    private static T? Try<T>(Func<T> f) { try { return f(); } catch (RecoveryFileException) { return default; } }

    private static FileDto Parse(string text)
    {
        try
        {
            FileDto dto = JsonSerializer.Deserialize<FileDto>(text) ?? throw new RecoveryFileException("The recovery file is empty.");
            // An unknown version is refused outright instead of being read with this shape.
            if (dto.V != Version) throw new RecoveryFileException("The recovery file is from a different version of Jaldevio Hospitality.");
            return dto;
        }
        catch (JsonException ex)
        {
            throw new RecoveryFileException("The recovery file is damaged.", ex);
        }
    }

    private static Sealed Seal(byte[] publicKey, string plain)
    {
        using var key = RSA.Create();
        key.ImportSubjectPublicKeyInfo(publicKey, out _);

        // Each secret gets its own random AES key, wrapped with RSA-OAEP, because RSA alone cannot
        // encrypt arbitrary length text.
        byte[] dek = RandomNumberGenerator.GetBytes(32);
        byte[] n = RandomNumberGenerator.GetBytes(12);
        byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[plainBytes.Length];
        var tag = new byte[16];
        // Fresh key and nonce per seal, so reusing the nonce size of 12 bytes is never a repeat
        // under one key.
        using (var aes = new AesGcm(dek, 16)) aes.Encrypt(n, plainBytes, cipher, tag, Binding);

        var sealed_ = new Sealed { K = Base64(key.Encrypt(dek, RSAEncryptionPadding.OaepSHA256)), N = Base64(n), C = Base64(cipher), T = Base64(tag) };
        CryptographicOperations.ZeroMemory(dek);
        CryptographicOperations.ZeroMemory(plainBytes);
        return sealed_;
    }

    private static string Unseal(RSA privateKey, Sealed s)
    {
        byte[] dek = privateKey.Decrypt(Convert.FromBase64String(s.K), RSAEncryptionPadding.OaepSHA256);
        byte[] cipher = Convert.FromBase64String(s.C);
        var plain = new byte[cipher.Length];
        // A tampered or swapped sealed block fails its tag here and throws CryptographicException.
        using (var aes = new AesGcm(dek, 16)) aes.Decrypt(Convert.FromBase64String(s.N), cipher, Convert.FromBase64String(s.T), plain, Binding);
        CryptographicOperations.ZeroMemory(dek);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] Stretch(string normalizedCode, byte[] salt, int rounds)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(normalizedCode), salt, rounds, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// The file binding followed by the public key bytes; both sides must build it the same way.
    /// </summary>
    private static byte[] Aad(byte[] pub) => Binding.Concat(pub).ToArray();

    private static string Base64(byte[] bytes) => Convert.ToBase64String(bytes);

    private sealed class FileDto
    {
        public int V { get; set; }
        public string Made { get; set; } = "";
        public string Till { get; set; } = "";
        public string Pub { get; set; } = "";
        public string Salt { get; set; } = "";
        public int Rounds { get; set; }
        public string PrivNonce { get; set; } = "";
        public string PrivCipher { get; set; } = "";
        public string PrivTag { get; set; } = "";
        public Sealed DbKey { get; set; } = new();
        public Sealed? DeviceSecret { get; set; }
    }

    private sealed class Sealed
    {
        public string K { get; set; } = "";
        public string N { get; set; } = "";
        public string C { get; set; } = "";
        public string T { get; set; } = "";
    }
}
