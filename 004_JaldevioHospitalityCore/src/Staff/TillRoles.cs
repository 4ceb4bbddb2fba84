using Jaldevio.Hospitality.Core.Security;

namespace Jaldevio.Hospitality.Core.Staff;

/// <summary>Role rules for the till's own person list. Pure.</summary>
public static class TillRoles
{
    /// <summary>
    /// Matching ignores case and spaces; null, empty or unknown text becomes Cashier, so an
    /// unrecognised role never gains rights.
    /// </summary>
    public static TillRole Parse(string? role) => role?.Trim().ToLowerInvariant() switch
    {
        "manager" => TillRole.Manager,
        "supervisor" => TillRole.Supervisor,
        _ => TillRole.Cashier,
    };

    public static string Label(TillRole role) => role switch
    {
        TillRole.Manager => "Manager",
        TillRole.Supervisor => "Supervisor",
        _ => "Cashier",
    };

    /// <summary>Manager and supervisor may authorise overrides; a cashier may not.</summary>
    public static bool CanApproveOverrides(TillRole role) => role >= TillRole.Supervisor;

    /// <summary>Only managers may set PINs.</summary>
    public static bool CanManageStaffPins(TillRole role) => role == TillRole.Manager;
}
