#pragma warning disable 1591

namespace Jaldevio.Hospitality.Core.Returns;

// The reasons a return is recorded under.
//
// A free-form line on every return would be the same record with the reason lost:
// "broken", "Damaged", "dmgd" are three groups in any report. These six are picked,
// and "Other" is the one that opens the way out, because a till that refuses an
// unlisted reason would be refusing a real return.
//
// Core keeps the words so the screen and any surface that lets somebody name a reason
// pick the same set.

/// <summary>The catalogue of return reasons.</summary>
public static class ReturnReasons
{
    /// <summary>
    /// The reasons a return is recorded under, first choice first. "Other" is last and
    /// is the escape hatch.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Wrong item", "Quality problem", "Long wait",
        "Charged too much", "Customer changed their mind", "Other",
    ];

    /// <summary>
    /// The catalogue word this text is written as, ignoring case and surrounding
    /// spaces, or null when it is none of the six.
    /// </summary>
    public static string Match(string reason)
        => All.FirstOrDefault(r => r.Equals((reason ?? "").Trim(),
                                            StringComparison.OrdinalIgnoreCase));
}
