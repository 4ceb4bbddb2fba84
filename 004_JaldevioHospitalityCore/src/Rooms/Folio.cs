using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// A group of charges bound to a group of bookings.
///
/// "Bound" is the whole point. A guest standing in the car park can hand over their
/// credit card, because the folio already holds the truth.
///
/// Charges are never removed. A mistake is reversed, and the reversal says
/// why and who authorised it. The folio printed at checkout still adds up.
/// </summary>
public sealed class Folio
{
    /// <summary>A folio carries at most this many lines.</summary>
    public const int MaxLines = 1000;

    /// <summary>More than this needs a supervisor or manager. 50 000 KES.</summary>
    public const long ReversalApprovalLimitMinor = 5_000_000;

    /// <summary>A quantity has a stated maximum, and that maximum is enforced.</summary>
    public static readonly decimal MaxQuantity = 999m;

    private readonly List<FolioLine> _lines;

    // ── Identity ──────────────────────────────────────────────────────────────
    public Guid FolioId { get; }
    /// <summary>FOLIO-00001, on the receipt the guest is given.</summary>
    public int Number { get; }

    public Guid BookingId { get; }
    public string GuestName { get; }

    /// <summary>The room the folio is charged to. A room move changes it.</summary>
    public Guid RoomId { get; private set; }
    public string RoomNumber { get; private set; }

    /// <summary>When the folio was opened.</summary>
    public System.DateTimeOffset OpenedAt { get; }

    // ── The ledger ────────────────────────────────────────────────────────────
    public FolioStatus Status { get; private set; }

    /// <summary>Why it was written off. Null while it is open or been paid.</summary>
    public string? CloseReason { get; private set; }
    public Guid? CloseApprovedBy { get; private set; }

    /// <summary>
    /// The sale that paid this folio. Null until it is settled.
    /// </summary>
    public Guid? SettledSaleId { get; private set; }

    public IReadOnlyList<FolioLine> Lines => _lines;

    // ── Construction ──────────────────────────────────────────────────────────

    /// <summary>
    /// Rehydrates a folio from its database row. The lines are copied so the entity
    /// owns its ledger and nothing else holds a live reference into it.
    /// </summary>
    private Folio(FolioSnapshot s)
    {
        FolioId = s.FolioId;
        Number = s.Number;
        BookingId = s.BookingId;
        GuestName = s.GuestName;
        RoomId = s.RoomId;
        RoomNumber = s.RoomNumber;
        OpenedAt = s.OpenedAt;
        Status = s.Status;
        CloseReason = s.CloseReason;
        CloseApprovedBy = s.CloseApprovedBy;
        SettledSaleId = s.SettledSaleId;
        // A copy is taken, so a change to the snapshot's list never reaches this ledger.
        _lines = s.Lines.ToList();
    }

    /// <summary>Reads a folio back out of a database row.</summary>
    public static Folio FromSnapshot(FolioSnapshot s) => new(s);

    /// <summary>The ledger as it stands, for writing back out.</summary>
    public FolioSnapshot Snapshot() => new(
        FolioId, Number, BookingId, GuestName, RoomId, RoomNumber, OpenedAt,
        Status, CloseReason, CloseApprovedBy, SettledSaleId, [.. _lines]
    );

    /// <summary>
    /// A new folio for a booking, before any charge has been made.
    /// </summary>
    /// <param name="folioId">A v7 Guid.</param>
    public static Folio Open(
        Guid folioId, int number,
        Booking booking, Room room,
        System.DateTimeOffset at
    ) => new(new FolioSnapshot(
            folioId, number,
            booking.BookingId, booking.GuestName,
            room.RoomId, room.Number,
            at,
            FolioStatus.Open, null, null, null, [])
    );

    public bool IsOpen => Status == FolioStatus.Open;

    /// <summary>
    /// This gives null while the folio is open, which lets the guards read as pattern matches.
    /// </summary>
    private FrontResult? Closed()
        => IsOpen ? null : FrontResult.Fail("This folio is already closed.");

    private int IndexOf(Guid id) => _lines.FindIndex(l => l.LineId == id);

    // ── What is owing now ─────────────────────────────────────────────────────

    /// <summary>
    /// The lines that are actually owing. Reversals are lines too, in their own right,
    /// and need their target to make any sense of them.
    /// </summary>
    public IEnumerable<FolioLine> Effective
    {
        get
        {
            // Every reversal carries the id of the line it reverses, so the lookup here only ever
            // runs on reversal lines.
            var reversed = _lines
                .Where(l => l.IsReversal)
                .Select(l => l.ReversesLineId!.Value)
                .ToHashSet();
            // Both halves of a reversed pair drop out, so a reversal never shows as a negative
            // amount owing, and a reversed line is not counted twice.
            return _lines.Where(l => !l.IsReversal && !reversed.Contains(l.LineId));
        }
    }

    /// <summary>What is on the folio right now, in the same shape as a completed sale.</summary>
    public SaleTotals Totals()
    {
        var owing = Effective.ToList();
        // This returns SaleTotals.Empty, not a set of zero sums.
        if (owing.Count == 0) return SaleTotals.Empty;

        var gross = owing.Sum(l => l.GrossMinor);
        var discount = owing.Sum(l => l.DiscountMinor);
        var byTax = owing
            .GroupBy(l => l.TaxClass)
            .OrderBy(g => g.Key)
            .Select(g => new TaxBreakdownLine(
                g.Key, g.Sum(l => l.NetMinor), g.Sum(l => l.VatMinor)
            ))
            .ToList();

        return new SaleTotals(
            LineCount: owing.Count,
            ItemQuantity: owing.Sum(l => l.Quantity),
            SubtotalMinor: gross,
            DiscountMinor: discount,
            VatMinor: owing.Sum(l => l.VatMinor),
            RoundingMinor: 0,
            TotalMinor: gross - discount,
            Tax: byTax);
    }

    /// <summary>Whether the room-night is already charged for this calendar night.</summary>
    public bool HasNight(System.DateOnly night)
        => Effective.Any(l => l.Source == ChargeSource.RoomNight && l.NightDate == night);

    /// <summary>The last room-night that was charged. Null if none yet.</summary>
    public System.DateOnly? LastNightCharged =>
        Effective
            .Where(l => l.Source == ChargeSource.RoomNight)
            .Select(l => l.NightDate)
            .Max();

    // ── Charging ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Charges a night's room rate. Called by the night audit and, for a booking checked
    /// in mid-stay, by the front desk the moment they check the guest in.
    /// </summary>
    public FrontResult PostNight(
        CatalogueEntry item, NightRate rate, System.DateOnly night, System.DateOnly businessDate,
        Guid by, string byName, System.DateTimeOffset at, long catalogueVersion)
    {
        if (Closed() is { } closed) return closed;
        // Checking the night first means a night charged twice is reported as a duplicate, even
        // when the folio is also full.
        if (HasNight(night)) return FrontResult.Fail($"The night of {night:dd MMM yyyy} is already charged.");
        // Reversals and moved-in lines skip this check, so a folio can go past MaxLines by those
        // lines.
        if (_lines.Count >= MaxLines) return FrontResult.Fail("This folio has too many lines.");

        _lines.Add(new FolioLine(
            LineId: Guid.CreateVersion7(), ItemId: item.ItemId,
            Name: item.Name, Sku: item.Sku, Unit: item.RetailUnit,
            UnitPriceMinor: rate.UnitPriceMinor, Quantity: 1m, TaxClass: item.TaxClass,
            DiscountMinor: rate.DiscountMinor,
            Source: ChargeSource.RoomNight,
            BusinessDate: businessDate, NightDate: night,
            Note: rate.PlanName is null ? null : $"Rate: {rate.PlanName}",
            AddedBy: by, AddedByName: byName, At: at, CatalogueVersion: catalogueVersion));
        return FrontResult.Success;
    }

    /// <summary>
    /// Adds something the guest had on top of their room: a minibar item, a laundry
    /// charge, a telephone call. Priced at the catalogue price as it stands right now.
    /// </summary>
    public FrontResult AddExtra(
        CatalogueEntry item, decimal quantity, System.DateOnly businessDate,
        Guid by, string byName, System.DateTimeOffset at, long catalogueVersion,
        string? note = null)
    {
        if (Closed() is { } closed) return closed;
        if (!item.IsActive)
            return FrontResult.Fail($"{item.Name} is switched off in Jaldevio Books and cannot be sold.");
        // The unit price is read from the catalogue at the moment of the charge, so a later price
        // change does not touch lines already on the folio.
        if (MinorUnits.ToMinor(item.Price) <= 0)
            return FrontResult.Fail($"{item.Name} has no price. Set it in Jaldevio Books.");
        // A quantity has at most three decimal places. For example, 1.5 is accepted, while 1.2345
        // is refused.
        if (quantity <= 0m || quantity > MaxQuantity || decimal.Round(quantity, 3) != quantity)
            return FrontResult.Fail("That quantity is not valid.");
        if (_lines.Count >= MaxLines) return FrontResult.Fail("This folio has too many lines.");

        _lines.Add(new FolioLine(
            LineId: Guid.CreateVersion7(), ItemId: item.ItemId,
            Name: item.Name, Sku: item.Sku, Unit: item.RetailUnit,
            UnitPriceMinor: MinorUnits.ToMinor(item.Price), Quantity: quantity,
            TaxClass: item.TaxClass,
            DiscountMinor: 0,
            Source: ChargeSource.Extra,
            BusinessDate: businessDate, NightDate: null,
            Note: string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            AddedBy: by, AddedByName: byName, At: at, CatalogueVersion: catalogueVersion));
        return FrontResult.Success;
    }

    // ── A concession, which is recorded as a concession ───────────────────────

    /// <summary>
    /// Records a discount as a discount. It carries the approver and the reason, and
    /// appears on the folio that goes into the hotel's books, not only the one a
    /// finance manager pulls out when the numbers look wrong.
    /// </summary>
    public FrontResult SetDiscount(
        Guid lineId, decimal percent, Guid? approvedBy, string? reason)
    {
        if (Closed() is { } closed) return closed;
        var index = IndexOf(lineId);
        // Checking that the line is still effective means a reversal, or a line that has been
        // reversed, cannot be discounted.
        if (index < 0 || Effective.All(l => l.LineId != lineId))
            return FrontResult.Fail("That line is not on the folio any more.");
        if (percent is < 0 or > 100) return FrontResult.Fail("A discount is between 0% and 100%.");

        var line = _lines[index];

        // A room night is priced by its rate plan: the discount lives on the rate, and
        // the night audit reads it from there. A discount typed against the charge would
        // survive in the ledger but never be charged - so in a hotel's own books the
        // night would read as full price while the folio below it does not.
        if (line.Source == ChargeSource.RoomNight)
            return FrontResult.Fail(
                "A room night is priced by its rate plan. Change the booking's rate plan, "
                + "or reverse the night.");
        // The percent is rounded before the zero check, so anything that rounds to 0.00 counts as
        // removing the discount.
        percent = decimal.Round(percent, 2);

        // A removed discount keeps its approver and reason on the line, so it needs the
        // same approval and the same reason as any other change to what a guest owes -
        // otherwise "approval" is only ever enforced on the way up.
        if (percent == 0)
        {
            // Clearing a line that has no discount needs no reason and no approval, because
            // nothing owed changes.
            if (line.DiscountMinor != 0 && string.IsNullOrWhiteSpace(reason))
                return FrontResult.Fail("Say why the discount is being removed.");
            if (line.DiscountMinor != 0 && approvedBy is null)
                return FrontResult.Fail("Removing a discount needs a supervisor or manager.");
            _lines[index] = line.DiscountMinor == 0
                ? line with { DiscountMinor = 0, DiscountApprovedBy = null, DiscountReason = null }
                : line with { DiscountMinor = 0, DiscountApprovedBy = approvedBy, DiscountReason = reason!.Trim() };
            return FrontResult.Success;
        }

        // Any percent over 100 has already been rejected, so "free" means exactly 100.
        var free = percent >= 100m;
        if (free && string.IsNullOrWhiteSpace(reason))
            return FrontResult.Fail("Say why this is free of charge.");

        if ((free || DiscountPolicy.NeedsApproval(percent)) && approvedBy is null)
            return FrontResult.Fail(
                free
                    ? "Making a charge free needs a supervisor or manager."
                    : $"A discount above {DiscountPolicy.CashierLimitPercent:0.##}% needs a supervisor or manager.");

        // For example, a gross of 12 345 minor at 12.5% gives 1 543.125, which is rounded to 1
        // 543. A midpoint such as 0.5 is rounded up.
        var discountMinor = (long)decimal.Round(
            line.GrossMinor * percent / 100m, 0, MidpointRounding.AwayFromZero);

        // Cutting back an approved discount is held to the same rule as removing it.
        var reducesApproved = line.DiscountApprovedBy is not null && discountMinor < line.DiscountMinor;
        if (reducesApproved && string.IsNullOrWhiteSpace(reason))
            return FrontResult.Fail("Say why the discount is being reduced.");
        if (reducesApproved && approvedBy is null)
            return FrontResult.Fail("Reducing an approved discount needs a supervisor or manager.");

        _lines[index] = line with
        {
            DiscountMinor = discountMinor,

            // A free charge is itself the approval, and says so. The rule is stated in
            // code, not left as someone's memory of what they meant at the time.
            DiscountApprovedBy = free || DiscountPolicy.NeedsApproval(percent) || reducesApproved ? approvedBy : null,
            DiscountReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
        };
        return FrontResult.Success;
    }

    /// <returns>result + the reversal line's id, so the caller can mark the sales line it reversed.</returns>
    public (Guid? ReversalId, string? Problem) Reverse(
        Guid lineId, string reason, Guid? approvedBy,
        Guid by, string byName, System.DateOnly businessDate, System.DateTimeOffset at)
    {
        if (Closed() is { } closed) return (null, closed.Problem);
        var line = Effective.FirstOrDefault(l => l.LineId == lineId);
        if (line is null) return (null, "That charge is not on the folio, or it has already been reversed.");
        if (string.IsNullOrWhiteSpace(reason)) return (null, "Say why the charge is being reversed.");
        // The limit is checked against the net amount, so a discounted line can fall under it even
        // when its gross is above it.
        if (Math.Abs(line.NetMinor) > ReversalApprovalLimitMinor && approvedBy is null)
            return (null, "Reversing a charge this large needs a supervisor or manager.");

        // A negative line, never a deletion. The guest's original bill is still there.
        var reversal = line with
        {
            LineId = Guid.CreateVersion7(),
            Quantity = -line.Quantity,
            DiscountMinor = -line.DiscountMinor,
            BusinessDate = businessDate,
            AddedBy = by, AddedByName = byName, At = at,
            ReversesLineId = line.LineId,
            ReverseReason = reason.Trim(),
            ReverseApprovedBy = approvedBy,
            DiscountApprovedBy = null, DiscountReason = null,
        };
        _lines.Add(reversal);
        return (reversal.LineId, null);
    }

    /// <summary>
    /// Moves a charge from this folio onto another. Used when a guest changes rooms:
    /// a reversal here and a matching copy on the new folio, so every bill balances.
    ///
    /// A room-night line cannot be moved. A room night is tied to the night it was
    /// charged; move one by reversing it and charging the room again.
    /// </summary>
    public static FrontResult Move(
        Folio from, Guid lineId, Folio to, string reason, Guid? approvedBy,
        Guid by, string byName, System.DateOnly businessDate, System.DateTimeOffset at)
    {
        // The source folio is checked through Reverse, which refuses the move if that folio is
        // closed.
        if (!to.IsOpen) return FrontResult.Fail("The other folio is closed.");
        if (from.FolioId == to.FolioId) return FrontResult.Fail("That is the same folio.");

        var line = from.Effective.FirstOrDefault(l => l.LineId == lineId);
        if (line is null) return FrontResult.Fail("That charge is not on the folio, or it has already been reversed.");
        if (line.Source == ChargeSource.RoomNight)
            return FrontResult.Fail("A room night stays with the room it was charged to.");

        // The reason is trimmed at its end, so an empty reason gives "Moved to room 204" without a
        // trailing colon.
        var (_, problem) = from.Reverse(lineId, $"Moved to room {to.RoomNumber}: {reason}".TrimEnd(':', ' '),
            approvedBy, by, byName, businessDate, at);
        // A failed reversal returns before anything is written to the other folio, so a charge is
        // never left on both folios.
        if (problem is not null) return FrontResult.Fail(problem);

        // The copy keeps the original quantity and discount, so the two folios still add up to the
        // same total as before the move.
        to._lines.Add(line with
        {
            LineId = Guid.CreateVersion7(),
            BusinessDate = businessDate,
            AddedBy = by, AddedByName = byName, At = at,
            Note = $"Moved from room {from.RoomNumber}",
            ReversesLineId = null,
        });
        return FrontResult.Success;
    }

    /// <summary>Appends lines charged from elsewhere, such as a restaurant or bar order.</summary>
    internal void AddLines(IEnumerable<FolioLine> lines) => _lines.AddRange(lines);

    /// <summary>Rubs out the old room number after a move.</summary>
    public void MovedTo(Room room)
    {
        // Only the room is changed. The lines already on the folio keep their notes and are not
        // moved.
        RoomId = room.RoomId;
        RoomNumber = room.Number;
    }

    // ── Settlement ────────────────────────────────────────────────────────────

    /// <summary>
    /// Marks the folio as paid, carrying the id of the sale that settled it.
    /// </summary>
    public FrontResult MarkSettled(Guid saleId)
    {
        if (Closed() is { } closed) return closed;
        // A settled folio cannot be reopened, because every change starts with the Closed() check.
        Status = FolioStatus.Settled;
        SettledSaleId = saleId;
        return FrontResult.Success;
    }

    /// <summary>
    /// For a guest who never settles. Records the reason and who approved it.
    /// </summary>
    public FrontResult MarkWrittenOff(Guid saleId, string reason, Guid approvedBy)
    {
        if (Closed() is { } closed) return closed;
        Status = FolioStatus.WrittenOff;
        SettledSaleId = saleId;
        CloseReason = reason.Trim();
        CloseApprovedBy = approvedBy;
        return FrontResult.Success;
    }
}
