namespace Jaldevio.Hospitality.Core;

/// <summary>
/// The six-character device prefix printed on tax-invoice numbers. Pure, so every shell
/// derives the same prefix from the same enrolment — a re-printed invoice must not change.
/// </summary>
public static class DevicePrefix
{
    /// <summary>How many characters the prefix occupies.</summary>
    public const int Length = 6;

    /// <summary>
    /// The final six characters of the device id, uppercased without separators.
    /// </summary>
    public static string From(Guid deviceId)
    {
        // The "N" format gives 32 hex digits with no hyphens. Invariant uppercasing keeps the
        // prefix the same whatever the shell's culture.
        var hex = deviceId.ToString("N").ToUpperInvariant();
        // Takes the last six characters, so an id ending in "...ABCDEF" gives "ABCDEF".
        return hex[^Length..];
    }
}
