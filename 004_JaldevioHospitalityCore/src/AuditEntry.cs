namespace Jaldevio.Hospitality.Core;

/// <summary>One recorded audit event on the till.</summary>
public sealed record AuditEntry(long Id, DateTimeOffset At, string Kind, Guid? UserId, string Detail);
