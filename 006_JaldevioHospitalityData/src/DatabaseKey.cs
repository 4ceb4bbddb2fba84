using System;
using System.IO;
using System.Security.Cryptography;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Data;

/// <summary>
/// The key file exists but cannot be read back under the current account.
/// </summary>
public sealed class DatabaseKeyUnreadableException : Exception
{
    public DatabaseKeyUnreadableException(string path, Exception inner)
        : base($"The till's database key ({path}) cannot be read by this Windows user on this computer. It was made under another Windows account or on another machine.", inner)
    {
    }
}

/// <summary>
/// The key the till encrypts its database with.
///
/// It is a random 256-bit value, kept in a small file in LocalApplicationData next
/// to the database. That file is ciphertext written through
/// <see cref="Jaldevio.Hospitality.Core.ISecretProtector"/>, so on Windows it can only
/// be read under the same Windows account, on the same machine.
///
/// That is the deal. The key never leaves the machine it was made on, so the
/// database cannot be copied to another box and opened. The cost is honest and is
/// surfaced rather than hidden: reinstalling the OS, or handing the till to a
/// different person, strands the database. ADR-0004 is the record of the decision
/// and what a master-password mode would change.
///
/// On a non-Windows host the protector is identity today, so the key file holds
/// the raw key and protects nothing by itself. A master-password mode would give
/// it a real box to live under.
/// </summary>
public static class DatabaseKey
{
    /// <summary>Make the key if there is none, otherwise read it back.</summary>
    /// <exception cref="DatabaseKeyUnreadableException">
    /// The key file exists but was written under another account.
    /// </exception>
    public static string GetOrCreate(string keyFilePath, ISecretProtector protector)
    {
        if (File.Exists(keyFilePath))
        {
            try
            {
                // The key file holds a single protected string; Trim drops any trailing newline an
                // editor or copy added, so the protector sees only the ciphertext.
                return protector.Unprotect(File.ReadAllText(keyFilePath).Trim());
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                throw new DatabaseKeyUnreadableException(keyFilePath, ex);
            }
        }

        // GetFullPath first so a bare file name still yields a directory; GetDirectoryName returns
        // null only for a root path, which a key file path is not.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFilePath))!);

        // 32 random bytes give 64 lowercase hex characters, e.g. "3fa0…" of length 64; that
        // string, not the raw bytes, is the database key returned and stored.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        // Write beside the destination and move it in, so a crash mid-write cannot
        // leave a key file that exists but is not yet a valid protected secret. A
        // half-written key against an encrypted database is a lockout and only a
        // real copy of the old one gets back in. ADR-0012.
        var temporary = keyFilePath + ".tmp";
        // A leftover ".tmp" from an earlier crash is simply overwritten here.
        File.WriteAllText(temporary, protector.Protect(key));
        File.Move(temporary, keyFilePath, overwrite: true);

        return key;
    }

    /// <summary>
    /// Install a key someone else minted, with the same temp-then-move discipline
    /// as <see cref="GetOrCreate"/>.
    ///
    /// This exists for bring-up, which creates the whole database directory once
    /// before the till shows its first screen and hands that single directory to
    /// the migrator. The key goes into it before the migrator runs, so the
    /// migrator opens an encrypted database and seals the pre-upgrade copy at
    /// once. ADR-0012.
    /// </summary>
    public static void Install(string keyFilePath, ISecretProtector protector, string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFilePath))!);

        // Same temp-then-move as GetOrCreate, and it replaces any existing key file; installing
        // over a key that still opens a database strands that database.
        var temporary = keyFilePath + ".tmp";
        File.WriteAllText(temporary, protector.Protect(key));
        File.Move(temporary, keyFilePath, overwrite: true);
    }
}
