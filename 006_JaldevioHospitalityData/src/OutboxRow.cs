namespace Jaldevio.Hospitality.Data;

/// <summary>
/// A request owed to Jaldevio Books, parked until the till is online, with the
/// idempotency key it is sent under and the result once it has gone.
/// </summary>
public sealed class OutboxRow
{
    public Guid Id { get; set; }
    public string Kind { get; set; } = "";
    /// <summary>
    /// Sent with every retry, so a repeat after a lost reply is not booked twice by Books.
    /// </summary>
    public string Key { get; set; } = "";
    public string PayloadJson { get; set; } = "";
    public int Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public int Attempts { get; set; }
    /// <summary>
    /// A row is not retried before this time.
    /// </summary>
    public DateTimeOffset NextAttemptAt { get; set; }
    public string? LastError { get; set; }
    public string? ResultJson { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
