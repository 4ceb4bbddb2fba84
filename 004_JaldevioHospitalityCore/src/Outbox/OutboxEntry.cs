/*
 * Record of one queued outbox item: its payload, delivery status, attempt count, next due time and
 * last result.
 */
namespace Jaldevio.Hospitality.Core.Outbox;

public sealed record OutboxEntry(
    Guid Id, string Kind, string Key, string PayloadJson,
    OutboxStatus Status, DateTimeOffset CreatedAt,
    int Attempts, DateTimeOffset NextAttemptAt,
    string? LastError, string? ResultJson, DateTimeOffset UpdatedAt);
