namespace Jaldevio.Hospitality.Core.Staff;

/// <summary>Cashier is the ordinary till role.</summary>
public enum TillRole
{
    /// <summary>
    /// Cashier is zero, so a default role is the least-privileged one.
    /// </summary>
    Cashier = 0,

    /// <summary>Runs routine cash-drawer duties — counts the change out.</summary>
    Supervisor = 1,

    /// <summary>Enrols people and approves overrides.</summary>
    Manager = 2,
}

/// <summary>
/// Members carry implicit ordinals; new statuses go at the end to keep stored or sent values
/// stable.
/// </summary>
public enum SignInStatus
{
    Ok,
    WrongPin,
    Locked,
    NoPin,
    Inactive,
    UnknownPerson,

    /// <summary>The person is real, active and their PIN checked out, but their applicable scope
    /// has not granted them POS access. DISTINCT from <see cref="Inactive"/> and
    /// <see cref="WrongPin"/>: the person has no side to fix — access is set where they apply
    /// (Persons › Staff tab at a site, defaults at brand), never on the till, and never by skipping
    /// this check. Collapsing it into Locked would charge the attempt against their failed-PIN
    /// count, so the next guess legitimately lights the lockout banner. Appended last so the
    /// ordinals before it are unchanged.</summary>
    NotAllowed,
}

/// <summary>Why a Manager's PIN reset was refused — distinct so the till says why (doctrine 093 d3b).</summary>
public enum SetPinStatus
{
    /// <summary>
    /// Only Ok means the PIN was written.
    /// </summary>
    Ok,
    /// <summary>Bad PIN format, or blank — nothing was written.</summary>
    Invalid,
    /// <summary>The target is outside this server's edit scope — e.g. a brand account at a site till.</summary>
    NotAllowed,
    UnknownPerson,
}
