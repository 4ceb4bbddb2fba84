namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Charging an order that has already been fired onto a guest's folio instead of
/// taking payment for it.
///
/// The order becomes lines on the folio here, and Dining records that it is now
/// part of one.
/// </summary>
public static class ChargeToRoom
{
    /// <summary>
    /// More than this charged to a room needs a supervisor or manager to authorise
    /// it. A charge posted to a room is still only a claim on money, and a folio
    /// that never settles becomes a write-off. KES 200 000.
    /// </summary>
    public const long ApprovalLimitMinor = 20_000_000;

    /// <summary>
    /// Why a set of owing order lines cannot be moved onto a guest's folio.
    /// Null when they can. Does not change anything.
    /// </summary>
    public static string? Problem(
        Dining.Order order, Folio folio, Booking booking, long totalMinor, Guid? approvedBy)
    {
        // An open folio is not enough on its own, because the booking must also be checked in.
        if (!folio.IsOpen || booking.Status != BookingStatus.CheckedIn)
            return "That guest is not in house.";
        if (order.IsFinished) return "This order is already closed.";
        if (order.HasPending)
            return "Send the new items to the kitchen or bar before charging the bill to a room.";
        if (!order.Owing.Any()) return "There is nothing owing on this order.";
        // A total of zero or less means that every chosen line is fully discounted.
        if (totalMinor <= 0) return "Nothing to charge: these items are all on the house.";
        if (totalMinor > ApprovalLimitMinor && approvedBy is null)
            return "A bill this large charged to a room needs a supervisor or manager.";

        return null;
    }

    /// <summary>
    /// Moves the chosen owing lines onto the folio, and marks them on the order as
    /// charged-to-room.
    ///
    /// The order is settled first; the folio is changed only once that has succeeded.
    ///
    /// <paramref name="lineIds"/> narrows the charge to some of what is owing.
    /// Null charges everything owing.
    /// </summary>
    public static (Guid? SaleId, string? Problem) Charge(
        Dining.Order order,
        IReadOnlyCollection<Guid>? lineIds,
        Folio folio, Booking booking, Guid? approvedBy,
        System.DateOnly businessDate, Guid by, string byName,
        DateTimeOffset at, long catalogueVersion)
    {
        // The ids are put into a set, so a duplicate id in lineIds counts only once.
        var ids = lineIds?.ToHashSet();
        var owing = order.Owing.Where(l => ids is null || ids.Contains(l.LineId)).ToList();
        // A count that does not match means that one of the chosen ids is not owing any more,
        // whether it was paid, charged already or never on this order.
        if (ids is not null && owing.Count != ids.Count)
            return (null, "One of those items is not owing any more.");

        // The approval limit is tested against the total of the chosen lines only, not the whole
        // order.
        var problem = Problem(order, folio, booking,
            Dining.OrderTotals.Of(owing).TotalMinor, approvedBy);
        if (problem is not null) return (null, problem);

        var saleId = Guid.CreateVersion7();

        // The folio lines are built before the order is settled, but they are added only after the
        // settle succeeds.
        var charges = owing.Select(l => new FolioLine(
            LineId: Guid.CreateVersion7(),
            ItemId: l.ItemId, Name: l.Name, Sku: l.Sku, Unit: l.Unit,
            UnitPriceMinor: l.UnitPriceMinor, Quantity: l.Quantity,
            TaxClass: l.TaxClass, DiscountMinor: l.DiscountMinor,

            // A kitchen line is charged as restaurant, anything else as bar.
            Source: l.Station == Dining.Station.Kitchen ? ChargeSource.Restaurant : ChargeSource.Bar,
            BusinessDate: businessDate, NightDate: null,
            Note: $"{order.Label} (order {order.Number})",
            AddedBy: by, AddedByName: byName, At: at, CatalogueVersion: catalogueVersion,
            DiscountApprovedBy: l.DiscountApprovedBy, DiscountReason: l.DiscountReason,
            SourceOrderId: order.OrderId)).ToList();

        // The order is settled first. If it fails, the folio has not been touched, and nothing
        // needs to be undone.
        var settled = order.Settle(owing.Select(l => l.LineId).ToList(), saleId);
        if (!settled.Ok) return (null, settled.Problem);

        folio.AddLines(charges);
        return (saleId, null);
    }
}
