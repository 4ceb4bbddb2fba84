namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// Mobile-money providers the till offers, and the bounds on a transaction reference.
/// Recording who the money came from gives the manager a per-provider tally and a
/// traceable reference at the shift.
/// </summary>
public static class MobileProviders
{
    /// <summary>The shortest transaction reference worth recording — nothing to trace by below this.</summary>
    public const int MinReference = 4;

    /// <summary>Mobile-money references are a handful of letters and digits; anything
    /// longer is paste-noise, not a reference.</summary>
    public const int MaxReference = 40;

    /// <summary>Offered by the register.</summary>
    public static readonly IReadOnlyList<string> All = ["MTN", "Airtel", "Other"];
}
