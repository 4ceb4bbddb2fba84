using System.Security.Cryptography;
using System.Text;

namespace Jaldevio.Hospitality.Core.Hardening;

/// <summary>
/// The key to the recovery file. Long enough that guessing it is not a thing anyone tries, with
/// characters that are easy to tell apart, and checkable: the last character is a check character
/// over the rest. The alphabet drops I, L, O and U.
/// </summary>
public static class RecoveryCode
{
    /// <summary>
    /// Thirty-two characters, so each holds five bits; 24 random ones give 120 bits.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int DataLength = 24;
    /// <summary>
    /// Twenty-four data characters plus one check character.
    /// </summary>
    public const int Length = 25;

    public static string Generate()
    {
        char[] data = new char[DataLength];
        for (int i = 0; i < DataLength; i++)
            data[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        // The check is taken over the raw characters before the dashes go in, the same span
        // IsValid checks.
        return Format(new string(data) + Check(data));
    }

    /// <summary>Just the key, in the one shape it is written down, however it was typed.</summary>
    public static string Normalize(string? text)
    {
        var sb = new StringBuilder();
        foreach (char c in (text ?? "").ToUpperInvariant())
        {
            if (!char.IsLetterOrDigit(c)) continue;
            sb.Append(c switch { 'I' or 'L' => '1', 'O' => '0', _ => c });
        }
        return sb.ToString();
    }

    public static bool IsValid(string? text)
    {
        string key = Normalize(text);
        if (key.Length != Length || key.Any(c => Alphabet.IndexOf(c) < 0)) return false;
        // Any single wrong character changes the sum by a nonzero multiple of an odd weight, which
        // is never a multiple of 32, so it is always caught.
        return key[DataLength] == Check(key.AsSpan(0, DataLength));
    }

    /// <summary>The key in the groups it is read out in: 5, 5, 5, 5, 5.</summary>
    public static string Format(string normalized)
    {
        var groups = new List<string>();
        for (int i = 0; i < normalized.Length; i += 5)
            groups.Add(normalized.Substring(i, Math.Min(5, normalized.Length - i)));
        return string.Join("-", groups);
    }

    private static char Check(ReadOnlySpan<char> data)
    {
        int sum = 0;
        for (int i = 0; i < data.Length; i++)
            sum += Alphabet.IndexOf(data[i]) * (2 * i + 1);
        // Example: data "10" gives 1×1 + 0×3 = 1, so the check character is '1'.
        return Alphabet[sum % Alphabet.Length];
    }
}
