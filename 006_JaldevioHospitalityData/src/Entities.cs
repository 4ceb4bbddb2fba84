/*
 * Plain row classes hold the hospitality data in storage form, and Map converts them to and from
 * the domain types. Enums are kept as ints and cast back on read. Line lists and registrations are
 * kept as JSON text. Orders, bookings and folios carry a Version that Map's save methods check
 * against the version the caller read, before they overwrite the row. Rooms and deposits have no
 * Version. Map adds their row when none matches the id and otherwise overwrites every column.
 */
namespace Jaldevio.Hospitality.Data;

// One row per named counter; Map.NextAsync hands out its values.
public sealed class CounterRow { public string Name { get; set; } = ""; public long Last { get; set; } }
public sealed class SectionRow { public Guid SectionId { get; set; } public string Name { get; set; } = ""; public int SortOrder { get; set; } public bool IsActive { get; set; } = true; }
public sealed class TableRow { public Guid TableId { get; set; } public Guid? SectionId { get; set; } public string Name { get; set; } = ""; public int Seats { get; set; } public bool IsActive { get; set; } = true; }
public sealed class ItemStationRow { public Guid ItemId { get; set; } public int Station { get; set; } }
public sealed class OrderRow
{
    /// <summary>
    /// Kind holds an OrderKind value as an int, and Status below holds an OrderStatus value.
    /// ToOrder casts them back without checking that the value is defined.
    /// </summary>
    public Guid OrderId { get; set; } public int Number { get; set; } public int Kind { get; set; }
    public Guid? TableId { get; set; } public string Label { get; set; } = ""; public int Covers { get; set; }
    public Guid WaiterId { get; set; } public string WaiterName { get; set; } = "";
    public DateTimeOffset OpenedAt { get; set; } public int Status { get; set; }
    public string? CloseReason { get; set; } public Guid? CloseApprovedBy { get; set; }
    /// <summary>
    /// Map.Read gives an empty list for null or whitespace text, so a blank value and "[]" both
    /// load as an order with no lines. Apply rewrites the whole array on every save.
    /// </summary>
    public string LinesJson { get; set; } = "[]";
    /// <summary>
    /// SaveOrderAsync throws ConcurrencyConflictException when Version differs from the caller's
    /// expected value, and otherwise stores expected + 1. For example, two writers both read 4: the
    /// first saves 5, and the second, still expecting 4, conflicts. UpdatedAt takes the time passed
    /// to Apply.
    /// </summary>
    public long Version { get; set; } public DateTimeOffset UpdatedAt { get; set; }
}
public sealed class TicketRow
{
    public Guid TicketId { get; set; } public Guid OrderId { get; set; } public int OrderNumber { get; set; }
    public string Label { get; set; } = ""; public string WaiterName { get; set; } = "";
    /// <summary>
    /// Station, Course and Kind copy the Ticket's values, with Station and Kind cast to and from
    /// their enums.
    /// </summary>
    public int Station { get; set; } public int Course { get; set; } public int Kind { get; set; }
    public DateTimeOffset At { get; set; }
    /// <summary>
    /// Map.ToRow also sets New explicitly. It never sets PrintedAt or ReadyAt, so a new ticket row
    /// starts with both null.
    /// </summary>
    public int Status { get; set; } = (int)Core.TicketStatus.New;
    public string LinesJson { get; set; } = "[]";
    public DateTimeOffset? PrintedAt { get; set; } public DateTimeOffset? ReadyAt { get; set; }
}
public sealed class RoomTypeRow
{
    public Guid RoomTypeId { get; set; } public string Name { get; set; } = "";
    public int MaxAdults { get; set; } public int MaxChildren { get; set; }
    public Guid NightItemId { get; set; }
    public bool IsActive { get; set; } = true;
    public int StayHours { get; set; }
    // The room type whose rooms this one draws on; null when it holds its own.
    public Guid? SharesRoomsWithTypeId { get; set; }
}
public sealed class RoomRow
{
    public Guid RoomId { get; set; } public string Number { get; set; } = ""; public Guid RoomTypeId { get; set; }
    /// <summary>
    /// Status holds a HousekeepingStatus as an int. There is no Version, so SaveRoomAsync does no
    /// version check before overwriting.
    /// </summary>
    public string? Floor { get; set; } public int Status { get; set; } public bool IsActive { get; set; } = true; public string? StatusNote { get; set; }
}
public sealed class RatePlanRow
{
    public Guid RatePlanId { get; set; } public Guid RoomTypeId { get; set; } public string Name { get; set; } = ""; public long RateMinor { get; set; }
    /// <summary>
    /// FromDate and ToDate may each be null. DaysMask starts at RateRules.AllDays when a row is
    /// created without one.
    /// </summary>
    public DateOnly? FromDate { get; set; } public DateOnly? ToDate { get; set; } public int DaysMask { get; set; } = Core.Rooms.RateRules.AllDays; public bool IsActive { get; set; } = true;
}
public sealed class BookingRow
{
    public Guid BookingId { get; set; } public int Number { get; set; } public string GuestName { get; set; } = "";
    public string? Phone { get; set; } public string? Email { get; set; } public DateOnly Arrival { get; set; } public DateOnly Departure { get; set; }
    public Guid RoomTypeId { get; set; } public Guid? RoomId { get; set; } public int Adults { get; set; } public int Children { get; set; }
    public Guid? RatePlanId { get; set; } public int Source { get; set; } public string? Notes { get; set; } public int Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; } public bool Overbooked { get; set; } public Guid? OverbookApprovedBy { get; set; }
    public string? CloseReason { get; set; } public Guid? CloseApprovedBy { get; set; }
    /// <summary>
    /// Null or whitespace loads as no registration. Apply stores null rather than JSON when the
    /// snapshot has no registration.
    /// </summary>
    public string? RegistrationJson { get; set; }
    public DateTimeOffset? CheckedInAt { get; set; } public DateTimeOffset? CheckedOutAt { get; set; }
    /// <summary>
    /// Same check as orders: SaveBookingAsync requires the expected version and stores expected +
    /// 1. Unlike orders, no update time is kept.
    /// </summary>
    public long Version { get; set; }
}
public sealed class DepositRow
{
    public Guid DepositId { get; set; } public Guid BookingId { get; set; } public int Method { get; set; } public long AmountMinor { get; set; }
    public string? Provider { get; set; } public string? Reference { get; set; } public DateTimeOffset TakenAt { get; set; } public Guid TakenBy { get; set; }
    /// <summary>
    /// SaveDepositsAsync adds a row for each deposit id not yet stored and overwrites existing rows
    /// without any version check.
    /// </summary>
    public string? ShiftId { get; set; } public int Status { get; set; } public Guid? AppliedToFolioId { get; set; } public long ForfeitedMinor { get; set; }
    public string? Reason { get; set; } public Guid? ApprovedBy { get; set; }
}
public sealed class FolioRow
{
    public Guid FolioId { get; set; } public int Number { get; set; } public Guid BookingId { get; set; } public string GuestName { get; set; } = "";
    public Guid RoomId { get; set; } public string RoomNumber { get; set; } = ""; public DateTimeOffset OpenedAt { get; set; } public int Status { get; set; }
    public string? CloseReason { get; set; } public Guid? CloseApprovedBy { get; set; } public Guid? SettledSaleId { get; set; }
    /// <summary>
    /// Lines are stored and read as JSON just like order lines. SaveFolioAsync applies the same
    /// expected-version check and stores expected + 1.
    /// </summary>
    public string LinesJson { get; set; } = "[]"; public long Version { get; set; }
}

public sealed class BusinessDayRow
{
    public int Id { get; set; } = 1; // always the one row
    public DateOnly CurrentDate { get; set; }
    public DateOnly? LastAudited { get; set; }
}

// One row per audited night; the lists are stored as JSON arrays.
public sealed class NightAuditRow
{
    public DateOnly Night { get; set; }
    public DateTimeOffset RunAt { get; set; }
    public string RunByName { get; set; } = "";
    public int PostedCount { get; set; }
    public long PostedMinor { get; set; }
    public string NotPostedJson { get; set; } = "[]";
    public string OverdueJson { get; set; } = "[]";
    public string NotArrivedJson { get; set; } = "[]";
}

// A station paired with the server.
public sealed class StationRow
{
    public Guid StationId { get; set; }
    public string Name { get; set; } = "";
    // The station's secret in protected form.
    public string SecretProtected { get; set; } = "";
    // When the pairing was issued.
    public DateTimeOffset PairedAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public bool Revoked { get; set; }
}
