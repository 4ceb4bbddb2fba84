
namespace Jaldevio.Hospitality.Core.Staff;

/// <summary>
/// The outcome of a sign-in attempt: its status, the person when known, how long the
/// account stays locked and how many tries remain.
/// </summary>
public sealed record SignInResult(
    SignInStatus Status, CashierRecord? Person, TimeSpan? LockedFor = null, int TriesLeft = 0);
