using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Everything the folio view and the receptionist actions need — with its
/// version for optimistic concurrency.
/// </summary>
public sealed record FolioDetail(
    Folio Folio,
    long Version,
    Booking Booking,
    IReadOnlyList<BookingDeposit> Deposits,
    FolioQuote Quote,
    DateOnly Day,
    IReadOnlyList<DateOnly> MissingNights,
    string? CheckOutProblem,
    RoomType? Type = null);

/// <summary>The result of charging a check-out to the till: a sale, or why not.</summary>
public sealed record CheckOutOutcome(SaleRecord? Sale, string? Problem)
{
    /// <summary>
    /// Success depends only on Sale being present; Problem is never checked, so an outcome carrying
    /// both a sale and a problem still counts as Ok.
    /// </summary>
    public bool Ok => Sale is not null;
}
