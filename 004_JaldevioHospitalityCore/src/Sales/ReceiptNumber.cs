namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// Receipt number: the device's prefix, a hyphen, then a six-digit
/// per-device zero-padded sequence — e.g. KLO-000123.
///
/// The prefix lives in the data, not here: this formats and parses, nothing else.
/// </summary>
public static class ReceiptNumber
{
    /// <summary>
    /// Sequences above 999999 print with more digits and then fail Parse's six-digit rule.
    /// </summary>
    public static string Format(string devicePrefix, long sequence) =>
        $"{devicePrefix}-{sequence:D6}";

    public static (string Prefix, long Sequence)? Parse(string? receiptNo)
    {
        // A null receipt number splits into one empty part and fails the two-part check, so Parse
        // returns null instead of throwing.
        var parts = (receiptNo ?? "").Split('-');
        // Sequence is six digits and strictly positive — a zero/negative value isn't one we issue.
        if (parts.Length != 2 || parts[1].Length != 6 || !long.TryParse(parts[1], out var n) || n <= 0) return null;
        return (parts[0], n);
    }
}
