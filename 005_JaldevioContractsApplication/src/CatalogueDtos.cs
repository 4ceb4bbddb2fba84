using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jaldevio.Contracts.Application;

public record PosDeviceDto(Guid DeviceId, Guid TillId, string Name, string Platform, DateTimeOffset PairedAt, DateTimeOffset? LastSeenAt, bool Revoked);

public static class CatalogueRules
{
    public const int MaxBarcodesPerItem = 20;

    /// <summary>Below this a scanner's stray click invents a product.</summary>
    public const int MinBarcodeLength = 3, MaxBarcodeLength = 64;
    public const int MaxAttributesBytes = 4096;
    public const int RetentionDays = 90;
    public const int PairingMinutes = 15;

    /// <summary>Crockford-style alphabet: no 0/O and no 1/I/L, because a chalk board gets read aloud and read back.</summary>
    public const string PairingAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    public const int PairingLength = 8;

    /// <summary>
    /// One way, here and nowhere else. The back office stores <c>"5060383040034 "</c>, a till scans
    /// <c>"5060383040034"</c>, and the same barcode would otherwise be two products. Case too:
    /// scanners are not consistent about it.
    /// </summary>
    public static string NormalizeBarcode(string s) => (s ?? string.Empty).Trim().ToUpperInvariant();

    public static List<string> CleanBarcodes(IEnumerable<string> input)
    {
        // Ordinal comparison is enough because every value has already been upper-cased.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var keep = new List<string>();
        foreach (var raw in input ?? Enumerable.Empty<string>())
        {
            var s = NormalizeBarcode(raw);
            // Blank entries are dropped and later duplicates are skipped after normalising, while
            // first-seen order is kept. A null input gives an empty list.
            if (s.Length > 0 && seen.Add(s)) keep.Add(s);
        }
        return keep;
    }

    /// <summary>
    /// Expects output of CleanBarcodes. Returns the first problem as a message, or null when every
    /// barcode passes.
    /// </summary>
    public static string? ValidateBarcodes(IReadOnlyList<string> cleaned)
    {
        if (cleaned.Count > MaxBarcodesPerItem) return $"An item can have at most {MaxBarcodesPerItem} barcodes.";
        foreach (var s in cleaned)
        {
            if (s.Length < MinBarcodeLength || s.Length > MaxBarcodeLength) return $"Barcode [{s}] must be {MinBarcodeLength} to {MaxBarcodeLength} characters.";
            // A scanner sends what is printed, so refuse the printing before it happens rather than
            // storing a code a till can never match.
            if (s.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is ' ' or '-' or '.' or '/' or '_'))) return $"Barcode [{s}] has a character a scanner would not send. Use letters, digits and - . _ / only.";
        }
        return null;
    }

    public static string? ValidateAttributes(string? json)
    {
        // Empty or whitespace means no extra details at all, which is allowed.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // The size limit is counted in UTF-8 bytes, not characters, so non-ASCII text reaches the
        // limit sooner.
        if (Encoding.UTF8.GetByteCount(json) > MaxAttributesBytes) return $"Extra details are limited to {MaxAttributesBytes} bytes.";
        try
        {
            using var doc = JsonDocument.Parse(json);
            // An array or a number is valid JSON and is not a set of named attributes; storing one
            // is exactly how a hospitality extension falls over reading property [shelf] from a list.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return "Extra details must be a JSON object, for example {\"shelf\":\"A3\"}.";
        }
        catch (JsonException)
        {
            return "Extra details are not valid JSON.";
        }
        return null;
    }

    /// <summary>
    /// The absurd-number check. Two decimal places because a till rounds to the penny.
    /// </summary>
    public const decimal MaxPrice = 1_000_000_000_000m;

    public static string? ValidatePrice(decimal? price)
    {
        // A missing price is allowed here; only a supplied price is checked.
        if (price is null) return null;
        if (price < 0) return "A price cannot be negative.";
        if (price > MaxPrice) return "That price is too large.";
        // Rejects values like 1.005 rather than rounding them, so what is stored is what was
        // typed.
        if (decimal.Round(price.Value, 2) != price.Value) return "A price has at most 2 decimal places.";
        return null;
    }

    /// <summary>The one place a price-from-a-margin is computed, on the back office where the cost lives.</summary>
    public static decimal EffectivePrice(decimal? fixedPrice, decimal unitCost, decimal? itemMargin, decimal businessMargin)
    {
        // A fixed price wins outright and ignores cost and margin entirely.
        if (fixedPrice is not null) return decimal.Round(fixedPrice.Value, 2);
        // An item margin is used only when it lies in [0, 1), otherwise the business margin,
        // otherwise zero, so the divisor stays positive. Cost 6.00 at margin 0.25 gives 6.00 /
        // 0.75 = 8.00.
        var margin = itemMargin is >= 0 and < 1 ? itemMargin.Value : (businessMargin is >= 0 and < 1 ? businessMargin : 0m);
        return decimal.Round(unitCost / (1m - margin), 2);
    }

    public static string NewPairingCode()
    {
        Span<char> c = stackalloc char[PairingLength];
        // Uses a cryptographic RNG with a 31-letter alphabet, giving 31^8 possible codes.
        for (int i = 0; i < c.Length; i++) c[i] = PairingAlphabet[RandomNumberGenerator.GetInt32(PairingAlphabet.Length)];
        return new string(c);
    }

    /// <summary>Normalisation lives here and nowhere else, so the code a person reads aloud and the code they type match however it is spaced.</summary>
    public static string NormalizePairingCode(string s) => new string((s ?? "").Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
    /// <summary>
    /// Shows a full-length code as ABCD-EFGH. A code of any other length is returned unchanged.
    /// </summary>
    public static string FormatPairingCode(string code) => code.Length == PairingLength ? code[..4] + "-" + code[4..] : code;

    /// <summary>What the till stores and sends with every request. Returned to the till exactly once.</summary>
    public static string NewDeviceSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>SHA-256 is right here: the secret is 256 random bits, so there is nothing to brute-force and nothing for a salt to add.</summary>
    public static string HashSecret(string secret) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret))).ToLowerInvariant();

    /// <summary>
    /// Hashes the presented secret and compares it with the stored hash in time that does not
    /// depend on where they first differ. A null stored hash becomes empty bytes, which never match
    /// a 64-character hex hash.
    /// </summary>
    public static bool SecretMatches(string secret, string storedHash) => CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(HashSecret(secret)), Encoding.ASCII.GetBytes(storedHash ?? string.Empty));

    public static readonly string[] Platforms = ["windows", "android", "ios"];

    public static string? ValidatePair(PairDeviceRequest r)
    {
        if (r is null) return "Send the pairing code and a device name.";
        // Length is checked after normalising, so spaces and dashes typed by a person do not
        // count.
        if (NormalizePairingCode(r.Code).Length != PairingLength) return "That pairing code is not the right length.";
        if (string.IsNullOrWhiteSpace(r.DeviceName) || r.DeviceName.Trim().Length > 80) return "Give the device a name of up to 80 characters.";
        // Platform is compared trimmed and lower-cased, so " Android" is accepted.
        if (!Platforms.Contains((r.Platform ?? "").Trim().ToLowerInvariant())) return "Platform must be windows, android or ios.";
        return null;
    }

    /// <summary>
    /// Not a security hash: it tells a till that says "nothing changed since [hash]" that the hash it
    /// holds names the catalogue the server now has, so it is told whether it is still right.
    /// SHA-256 truncated to 32 hex characters, which is plenty for "have you got the same data".
    /// </summary>
    public static string CatalogueHash(IEnumerable<CatalogueItemDto> items)
    {
        var sb = new StringBuilder();
        // Items are sorted by id and barcodes ordinally, so the same catalogue gives the same hash
        // whatever order it was read in.
        foreach (var i in items.OrderBy(x => x.ItemId))
            sb.Append(i.ItemId).Append('|').Append(i.Name).Append('|').Append(i.Sku).Append('|')
              .Append(string.Join(",", i.Barcodes.OrderBy(b => b, StringComparer.Ordinal))).Append('|')
              .Append(i.Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append('|')
              .Append((int)i.TaxClass).Append('|').Append(i.IsActive != false ? 1 : 0).Append('|').Append(i.IsIngredient != false ? 1 : 0).Append('\n');
        // Lowercase hex cut to 32 characters, which is 128 bits.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// The one rule a till and the server must agree on, so it lives here and nowhere else: given
    /// what a till says it has and what the server currently holds, must the server send a snapshot
    /// rather than a changelist. Snapshot when there is no cursor, when the cursor is from the other
    /// side of a database (a till pointed at a restored database would otherwise be quietly wrong),
    /// or when the log has been squashed past it.
    /// </summary>
    public static bool NeedsSnapshot(long since, long current, long oldestKept)
        => since <= 0 || since > current || (oldestKept > 0 && since < oldestKept - 1);
}

public record DeviceTokenRequest(Guid DeviceId, string Secret);
public record DeviceTokenResponse(string AccessToken, DateTimeOffset ExpiresAtUtc, Guid TenantId, Guid DeviceId, Guid TillId, string TillName, Guid OutletId, string OutletName);
public record DeviceRosterEntryDto(Guid UserId, string DisplayName, string Role);
