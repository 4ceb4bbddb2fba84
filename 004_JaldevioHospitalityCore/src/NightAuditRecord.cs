namespace Jaldevio.Hospitality.Core;

/// End-of-day run, made permanent. Posts the night's
/// stays, then surfaces what needs attention before the day is filed away.
public sealed record NightAuditRecord(
    DateOnly Night,
    DateTimeOffset RunAt,
    string RunByName,
    int PostedCount,
    long PostedMinor,
    IReadOnlyList<string> NotPosted,
    IReadOnlyList<string> Overdue,
    IReadOnlyList<string> NotArrived);
