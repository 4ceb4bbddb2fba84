using System.Globalization;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>Money and quantity text, invariant, for the receipt and the sale body.</summary>
public static class MoneyText
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static string Format(long minor) => MinorUnits.FromMinor(minor).ToString("#,##0.00", Invariant);

    public static string Plain(long minor) => MinorUnits.FromMinor(minor).ToString("0.00", Invariant);

    public static string Grouped(long minor) => MinorUnits.FromMinor(minor).ToString("#,##0.00", Invariant);

    /// <summary>Parse a typed amount into minor units; null if it is not a positive amount the till accepts.</summary>
    public static long? ParseMinor(string? text)
    {
        // Commas and spaces are dropped before parsing, so "1,234.50" and "1 234.50" both read as
        // 1234.50.
        var normal = (text ?? "").Replace(",", "").Replace(" ", "").Trim();
        // Only a decimal point is allowed, so a sign, an exponent or a currency symbol makes the
        // parse fail and null is returned.
        if (!decimal.TryParse(normal, NumberStyles.AllowDecimalPoint, Invariant, out var d)) return null;
        // Amounts with more than two decimals are refused rather than rounded.
        if (d <= 0 || decimal.Round(d, MinorUnits.Scale) != d || d > 999_999_999_999L) return null;
        return MinorUnits.ToMinor(d);
    }

    public static string Quantity(decimal qty) =>
        qty == decimal.Truncate(qty)
            ? qty.ToString("0", Invariant)
            : qty.ToString("0.###", Invariant);
}
