namespace Jaldevio.Hospitality.Data;

/// <summary>
/// One trading period: the cash side of the till's books.
/// </summary>
public sealed class ShiftRow
{
    public long Sequence { get; set; }
    public string ShiftId { get; set; } = "";
    public DateOnly BusinessDate { get; set; }
    public DateTimeOffset OpenedAt { get; set; }
    public Guid OpenedBy { get; set; }
    public string OpenedByName { get; set; } = "";
    public long OpeningFloatMinor { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public Guid? ClosedBy { get; set; }
    public string? ClosedByName { get; set; }
    /// <summary>Null while open.</summary>
    public long? CountedCashMinor { get; set; }
    /// <summary>Non-null only while open: the single-open-shift guard.</summary>
    public int? OpenFlag { get; set; }
    public List<CashMovementRow> Movements { get; set; } = [];
}

/// <summary>A paid-in or paid-out line recorded against a shift.</summary>
public sealed class CashMovementRow
{
    public string ShiftId { get; set; } = "";
    /// <summary>
    /// Numbers movements within one shift.
    /// </summary>
    public int No { get; set; }
    public string EventType { get; set; } = "";
    public long AmountMinor { get; set; }
    public string? Narration { get; set; }
    public DateTimeOffset At { get; set; }
    public Guid By { get; set; }
}
