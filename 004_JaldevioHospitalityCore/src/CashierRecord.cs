namespace Jaldevio.Hospitality.Core;

/// <summary>A cashier mirrored from a Books roster snapshot. No PIN hash leaves this shape.</summary>
public sealed record CashierRecord(
    Guid UserId,
    string DisplayName,
    string Role,
    bool IsActive,
    bool HasPin,
    int FailedPinCount,
    DateTimeOffset? LockedUntil,
    DateTimeOffset? LastSignInAt);
