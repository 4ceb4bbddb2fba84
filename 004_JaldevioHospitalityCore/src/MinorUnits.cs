using MidpointRounding = System.MidpointRounding;

namespace Jaldevio.Hospitality.Core;

/// <summary>
/// Two-decimal minor units with explicit rounding.
/// </summary>
public static class MinorUnits
{
    /// <summary>Decimal places carried by the minor-unit integers.</summary>
    public const int Scale = 2;

    /// <summary>
    /// This is 10 to the power of Scale. For example, ToMinor(2.345m) gives 234.5, which rounds to
    /// 235, and -2.345m gives -235. Bankers' rounding would give 234.
    /// </summary>
    private static readonly decimal Factor = 100m;

    /// <summary>
    /// A major-unit decimal as minor-unit integers, rounding half away from zero rather than
    /// the bankers' rounding the decimal type defaults to.
    /// </summary>
    public static long ToMinor(decimal amount) =>
        (long)decimal.Round(amount * Factor, 0, MidpointRounding.AwayFromZero);

    /// <summary>Minor-unit integers back to a major-unit decimal.</summary>
    public static decimal FromMinor(long minor) => minor / Factor;
}
