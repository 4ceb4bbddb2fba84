using System;
using System.Collections.Generic;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>Tipping is optional and left at the discretion of the guest.</summary>
public static class TipRules
{
    public const long MaxTipMinor = 10_000_000_000L; // far more than anyone would leave

    /// <summary>A preset percentage of a total, worked from the minor units and
    /// rounded once at the end, halves away from zero.</summary>
    public static long FromPercent(long totalMinor, int percent)
    {
        // A zero or negative total or percent gives no tip rather than a negative one.
        if (totalMinor <= 0 || percent <= 0)
        {
            return 0;
        }
        // The percentage is worked in decimal and rounded once at the end.
        var exact = MinorUnits.FromMinor(totalMinor) * percent / 100m;
        // Rounding happens once, on whole units. For example, 5 percent of a total of 12,345.00 is
        // 617.25, which becomes 617.
        var rounded = decimal.Round(exact, 0, MidpointRounding.AwayFromZero);
        return MinorUnits.ToMinor(rounded);
    }

    /// <summary>Shares a tip between the cash kept and the change given back.
    /// The cash kept is never below zero nor more than the tip itself, and what
    /// remains is the change.</summary>
    public static (long CashKeptMinor, long ChangeMinor) Split(long tipMinor, long cashKeptMinor)
    {
        if (tipMinor <= 0)
        {
            return (0, 0);
        }
        // For example, a tip of 2,000 with 3,000 cash kept becomes kept 2,000 and change 0. Kept
        // -500 becomes kept 0 and change 2,000.
        var kept = System.Math.Clamp(cashKeptMinor, 0, tipMinor);
        return (kept, tipMinor - kept);
    }

    /// <summary>Checks a typed tip. Empty means no tip. An amount is typed as
    /// money, for example "2,000".</summary>
    public static string? Check(string? text, out long tipMinor)
    {
        tipMinor = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        // A null result means the text could not be read as money, which is not the same as zero.
        var minor = MoneyText.ParseMinor(text);
        if (minor is null)
        {
            return "Type the tip as an amount, for example 2,000.";
        }
        if (minor < 0)
        {
            return "A tip cannot be negative.";
        }
        if (minor > MaxTipMinor)
        {
            return "That tip is too large. Check the amount.";
        }
        // The out value stays 0 on every failure, so a caller that ignores the message gets no
        // tip.
        tipMinor = minor.Value;
        return null;
    }

    /// <summary>
    /// These are the preset percentages offered for FromPercent.
    /// </summary>
    public static readonly IReadOnlyList<int> PresetPercents = [5, 10];
}
