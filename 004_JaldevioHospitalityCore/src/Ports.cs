using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Outbox;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core;

/// <summary>Order persistence.</summary>
public interface IOrderStore
{
    /// <summary>
    /// Each call hands out a new order number, which is printed on tickets.
    /// </summary>
    Task<int> NextNumberAsync(CancellationToken ct);
    Task CreateAsync(Order order, CancellationToken ct);
    /// <summary>
    /// The result pairs the order with the version number that SaveAsync and SettleAsync expect
    /// back.
    /// </summary>
    Task<Stored<Order>?> GetAsync(Guid orderId, CancellationToken ct);
    /// <summary>Save header + tickets, refusing when <paramref name="expectedVersion"/> is stale.</summary>
    Task<long> SaveAsync(Order order, long expectedVersion,
        IReadOnlyList<Ticket> tickets, CancellationToken ct);
    /// <summary>
    /// Returns the orders not yet settled, each with its version.
    /// </summary>
    Task<IReadOnlyList<Stored<Order>>> OpenAsync(CancellationToken ct);
    Task<IReadOnlyList<Stored<Order>>> RecentClosedAsync(int take, CancellationToken ct);
    /// <summary>Write the sale for a settled order.</summary>
    Task<SaleRecord> SettleAsync(Order order, long expectedVersion,
        SaleDraft sale, CancellationToken ct);
}

/// <summary>The durable outbox queue.</summary>
public interface IOutboxStore
{
    /// <summary>
    /// Returns up to take entries whose next attempt is due at or before now.
    /// </summary>
    Task<IReadOnlyList<OutboxEntry>> DueAsync(DateTimeOffset now, int take, CancellationToken ct);
    Task<IReadOnlyList<OutboxEntry>> ListAsync(int take, CancellationToken ct = default);
    Task<int> CountPendingAsync(CancellationToken ct);
    /// <summary>
    /// Writes back the outcome of one attempt: new status, attempt count, when to retry, and any
    /// error or result.
    /// </summary>
    Task UpdateAsync(Guid id, OutboxStatus status, int attempts, DateTimeOffset nextAttemptAt,
        string? lastError, string? resultJson, DateTimeOffset now, CancellationToken ct);
    /// <summary>
    /// Makes an entry due at now, so the next DueAsync picks it up without waiting for its retry
    /// time.
    /// </summary>
    Task MakeDueAsync(Guid id, DateTimeOffset now, CancellationToken ct = default);
}

/// <summary>Trail of sensitive till actions.</summary>
public interface IAuditLog
{
    /// <summary>
    /// The userId is null when no signed-in cashier did the action.
    /// </summary>
    Task WriteAsync(string kind, Guid? userId, string detail, DateTimeOffset at, CancellationToken ct = default);
    Task<IReadOnlyList<AuditEntry>> LatestAsync(int take, CancellationToken ct);
}

/// <summary>The till's cashiers, synced from the server and holding their PIN hashes.</summary>
public interface ICashierStore
{
    Task<IReadOnlyList<CashierRecord>> ListAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<CashierRecord?> GetAsync(Guid userId, CancellationToken ct);
    /// <summary>
    /// The hash is kept apart from CashierRecord, so listing cashiers never carries PIN hashes.
    /// </summary>
    Task<string?> GetPinHashAsync(Guid userId, CancellationToken ct);
    /// <summary>Merge the server's roster.</summary>
    Task ApplyRosterAsync(
        IReadOnlyCollection<Jaldevio.Contracts.Application.DeviceRosterEntryDto> people,
        DateTimeOffset now, CancellationToken ct);
    Task SetPinAsync(Guid userId, string pinHash, CancellationToken ct);
    /// <summary>
    /// A null lockedUntil means the cashier is not locked out; failedCount keeps the run of failed
    /// PINs.
    /// </summary>
    Task SaveLockoutAsync(Guid userId, int failedCount, DateTimeOffset? lockedUntil, CancellationToken ct);
    Task RecordSignInAsync(Guid userId, DateTimeOffset now, CancellationToken ct);
}

/// <summary>Device identity and join state.</summary>
public interface IDeviceStore
{
    Task<DeviceInfo?> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// The device record and its secret are saved together in one call.
    /// </summary>
    Task SaveAsync(DeviceInfo device, string secret, CancellationToken ct);
    /// <summary>
    /// Null until the device has joined and a secret has been saved.
    /// </summary>
    Task<string?> GetSecretAsync(CancellationToken ct = default);
}

/// <summary>The floor plan as the till knows it.</summary>
public interface IFloorStore
{
    Task<IReadOnlyList<Section>> SectionsAsync(bool includeInactive, CancellationToken ct);
    Task SaveSectionAsync(Section section, CancellationToken ct);
    Task<IReadOnlyList<DiningTable>> TablesAsync(bool includeInactive, CancellationToken ct);
    Task SaveTableAsync(DiningTable table, CancellationToken ct);
    /// <summary>ItemId → routing station.</summary>
    Task<IReadOnlyDictionary<Guid, Station>> ItemStationsAsync(CancellationToken ct);
    Task SetItemStationAsync(Guid itemId, Station station, CancellationToken ct);
}

/// <summary>Room types, rooms and rate plans.</summary>
public interface IRoomSetupStore
{
    Task<IReadOnlyList<RoomType>> RoomTypesAsync(bool includeInactive = false, CancellationToken ct = default);
    Task SaveRoomTypeAsync(RoomType type, CancellationToken ct);

    Task<IReadOnlyList<Room>> RoomsAsync(bool includeInactive = false, CancellationToken ct = default);
    Task<Room?> GetRoomAsync(Guid roomId, CancellationToken ct);
    Task SaveRoomAsync(Room room, CancellationToken ct);

    Task<IReadOnlyList<RatePlan>> RatePlansAsync(bool includeInactive = false, CancellationToken ct = default);
    Task SaveRatePlanAsync(RatePlan plan, CancellationToken ct);
}

/// <summary>Bookings as the till holds them.</summary>
public interface IBookingStore
{
    /// <summary>
    /// Booking numbers come from their own sequence, separate from order and folio numbers.
    /// </summary>
    Task<int> NextNumberAsync(CancellationToken ct);
    Task CreateAsync(Booking booking, CancellationToken ct);
    Task<Stored<Booking>?> GetAsync(Guid bookingId, CancellationToken ct);
    /// <summary>
    /// Save the booking header and its <paramref name="deposits"/>,
    /// refusing when <paramref name="expectedVersion"/> is stale.
    /// </summary>
    Task<long> SaveAsync(Booking booking, long expectedVersion,
        IReadOnlyList<BookingDeposit> deposits, CancellationToken ct);
    /// <summary>The live bookings that hold rooms.</summary>
    Task<IReadOnlyList<Booking>> HoldingAsync(CancellationToken ct);
    /// <summary>Search local bookings.</summary>
    Task<IReadOnlyList<Stored<Booking>>> SearchAsync(string? text, BookingStatus? status,
        DateOnly? arrivalFrom, DateOnly? arrivalTo, int take, CancellationToken ct);
    /// <summary>Deposits for one booking.</summary>
    Task<IReadOnlyList<BookingDeposit>> DepositsAsync(Guid bookingId, CancellationToken ct);
    /// <summary>Insert one deposit.</summary>
    Task AddDepositAsync(BookingDeposit deposit, CancellationToken ct);
    /// <summary>Bookings for the register between <paramref name="from"/> and <paramref name="to"/>.</summary>
    Task<IReadOnlyList<Booking>> RegisterAsync(DateOnly from, DateOnly to, CancellationToken ct);
}

/// <summary>Folios as the till holds them.</summary>
public interface IFolioStore
{
    Task<int> NextNumberAsync(CancellationToken ct);
    Task<Stored<Folio>?> GetAsync(Guid folioId, CancellationToken ct);
    /// <summary>The folio for a booking.</summary>
    Task<Stored<Folio>?> ForBookingAsync(Guid bookingId, CancellationToken ct);
    /// <summary>
    /// Returns the folios still open, each with its version.
    /// </summary>
    Task<IReadOnlyList<Stored<Folio>>> OpenAsync(CancellationToken ct);
    /// <summary>Save the folio, refusing on a stale version.</summary>
    Task<long> SaveAsync(Folio folio, long expectedVersion, CancellationToken ct);
    /// <summary>Move charges between two folios.</summary>
    Task SaveMoveAsync(Folio from, long fromVersion, Folio to, long toVersion, CancellationToken ct);
}

/// <summary>The till's business day.</summary>
public interface IBusinessDayStore
{
    /// <summary>
    /// Returns the current business day that sales and audits are dated to.
    /// </summary>
    Task<BusinessDay> GetAsync(CancellationToken ct = default);
    /// <summary>Set the first business day.</summary>
    Task StartAsync(DateOnly first, CancellationToken ct);
    Task<IReadOnlyList<NightAuditRecord>> AuditsAsync(int take, CancellationToken ct);
}

/// <summary>The composite till commands that move folios, bookings and rooms together.</summary>
public interface IFrontDeskStore
{
    /// <summary>Check-in: the folio, the booking and the room.</summary>
    Task CheckInAsync(Booking booking, long bookingVersion, Folio folio,
        Room room, CancellationToken ct);
    /// <summary>Check-out: the sale, the folio, the deposits, the booking and the vacated room.</summary>
    Task<SaleRecord> CheckOutAsync(Booking booking, long bookingVersion, Folio folio,
        long folioVersion, IReadOnlyList<BookingDeposit> deposits,
        SaleDraft sale, Room vacated, CancellationToken ct);
    /// <summary>Move a stay to another room: the folio, both rooms and the booking.</summary>
    Task MoveRoomAsync(Booking booking, long bookingVersion, Folio folio, long folioVersion,
        Room oldRoom, Room newRoom, CancellationToken ct);
    /// <summary>Charge a restaurant bill to an in-house guest's folio.</summary>
    Task ChargeToRoomAsync(Order order, long orderVersion,
        Folio folio, long folioVersion, CancellationToken ct);
    /// <summary>Run the night audit and move to the new business day.</summary>
    Task RunNightAuditAsync(BusinessDay newDay, IReadOnlyList<Stored<Folio>> folios,
        NightAuditResult result, string runByName, DateTimeOffset at, CancellationToken ct);
}

/// <summary>Returns persistence.</summary>
public interface IReturnStore
{
    /// <summary>
    /// The store gives the draft its return number and returns the saved record.
    /// </summary>
    Task<ReturnRecord> SaveAsync(ReturnDraft draft, CancellationToken ct = default);
    Task<ReturnRecord?> GetAsync(string returnNo, CancellationToken ct);
    Task<IReadOnlyList<ReturnRecord>> ForSaleAsync(Guid saleId, CancellationToken ct = default);
    Task<IReadOnlyList<ReturnRecord>> ForShiftAsync(string shiftId, CancellationToken ct = default);
    Task<IReadOnlyList<ReturnSummary>> RecentAsync(int take, CancellationToken ct);
    /// <summary>
    /// Marks a return as printed, keyed by its id rather than its return number.
    /// </summary>
    Task MarkPrintedAsync(Guid returnId, CancellationToken ct = default);
}
