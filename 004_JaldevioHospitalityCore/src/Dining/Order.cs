using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>
/// A bill in progress, before it is a <see cref="Sale"/>.
///
/// The reason this exists at all is order-then-pay. With the old point of
/// sale everything was built as the cashier picked it, so the bill came
/// into being at the same moment as the money. Hospitality inverts that:
/// people are seated and order, the order is sent, food is prepared, and
/// payment happens later, possibly over several rounds. The order is the
/// thing that lives in the meantime.
/// </summary>
public sealed class Order
{
    /// <summary>
    /// How many lines one order can carry. A restaurant has been known to
    /// run tabs past two hundred items; nobody has been known to put two
    /// thousand on one bill.
    /// </summary>
    public const int MaxLines = 200;

    /// <summary>Most covers an order can have, and the highest seat number.</summary>
    public const int MaxCovers = 100;

    /// <summary>Longest label that will be accepted.</summary>
    public const int MaxLabelLength = 40;

    public const int MaxNoteLength = 120;

    /// <summary>
    /// How many courses one order is split into. Six covers a long tasting
    /// menu.
    /// </summary>
    public const int MaxCourse = 6;

    public const decimal MaxQuantity = 999m;

    private readonly List<OrderLine> _lines;

    public Guid OrderId { get; }
    public int Number { get; }
    public OrderKind Kind { get; }

    public Guid? TableId { get; private set; }
    public string Label { get; private set; }
    public int Covers { get; private set; }
    public Guid WaiterId { get; }
    public string WaiterName { get; }
    public DateTimeOffset OpenedAt { get; }
    public OrderStatus Status { get; private set; }
    public string CloseReason { get; private set; }
    public Guid? CloseApprovedBy { get; private set; }

    public IReadOnlyList<OrderLine> Lines => _lines;

    private Order(OrderSnapshot s)
    {
        OrderId = s.OrderId;
        Number = s.Number;
        Kind = s.Kind;
        TableId = s.TableId;
        Label = s.Label;
        Covers = s.Covers;
        WaiterId = s.WaiterId;
        WaiterName = s.WaiterName;
        OpenedAt = s.OpenedAt;
        Status = s.Status;
        CloseReason = s.CloseReason;
        CloseApprovedBy = s.CloseApprovedBy;
        // The snapshot's list is copied, so later changes to this order do not reach a snapshot
        // that is still held elsewhere.
        _lines = [.. s.Lines];
    }

    public static Order FromSnapshot(OrderSnapshot s) => new(s);

    /// <summary>
    /// The lines are copied out again for the same reason, so editing the returned snapshot cannot
    /// alter the order.
    /// </summary>
    public OrderSnapshot Snapshot() => new(
        OrderId, Number, Kind, TableId, Label, Covers, WaiterId, WaiterName,
        OpenedAt, Status, CloseReason, CloseApprovedBy, [.. _lines]);

    public static (Order Order, string Error) Open(
        Guid orderId,
        int number,
        OrderKind kind,
        Guid? tableId,
        string label,
        int covers,
        Guid waiterId,
        string waiterName,
        DateTimeOffset at)
    {
        // A null label becomes empty, so the length checks below never see null.
        string name = (label ?? "").Trim();

        if (number < 1)
            return (null, "The order needs a number.");
        if (kind == OrderKind.DineIn && tableId is null)
            return (null, "Choose the table.");
        if (kind != OrderKind.DineIn && name.Length == 0)
            return (null, kind == OrderKind.BarTab
                ? "Give the tab a name."
                : "Give the order a name to call out.");
        if (name.Length > MaxLabelLength)
            return (null, $"A name can have up to {MaxLabelLength} characters.");
        // Zero covers is allowed for tabs and pickups. A table order needs at least one, checked
        // next.
        if (covers is < 0 or > MaxCovers)
            return (null, $"Covers must be between 0 and {MaxCovers}.");
        if (kind == OrderKind.DineIn && covers < 1)
            return (null, "How many guests are at the table?");

        return (new Order(new OrderSnapshot(
                    orderId,
                    number,
                    kind,
                    kind == OrderKind.DineIn ? tableId : null,
                    name,
                    covers,
                    waiterId,
                    waiterName,
                    at,
                    OrderStatus.Open,
                    null,
                    null,
                    [])),
                null);
    }

    // ── Reading ──────────────────────────────────────────────────────────

    /// <summary>Settled in any way: paid in full, cancelled, or written off.</summary>
    public bool IsFinished => Status is OrderStatus.Settled
        or OrderStatus.Cancelled
        or OrderStatus.WrittenOff;

    /// <summary>Lines that are still owing.</summary>
    public IEnumerable<OrderLine> Owing => _lines.Where(l => l.IsOwing);

    /// <summary>Nothing is owing and something was paid, so there is nothing left to collect.</summary>
    private bool AllPaid => !Owing.Any() && _lines.Any(l => l.SettledSaleId is not null);

    public bool HasPending => _lines.Any(l => l.Status == LineStatus.Pending);
    /// <summary>
    /// Counts only lines still in Sent status. Voided lines do not count.
    /// </summary>
    public bool HasSent => _lines.Any(l => l.Status == LineStatus.Sent);

    private OrderResult NotChangeable()
    {
        // Returns null when the order can still be changed. Callers use the "is { } c" pattern to
        // return early only on a failure.
        if (IsFinished)
            return OrderResult.Fail("This order is already closed.");

        return null;
    }

    private int IndexOf(Guid lineId) => _lines.FindIndex(l => l.LineId == lineId);

    // ── Ordering ─────────────────────────────────────────────────────────

    /// <summary>
    /// Add an item, or take another portion of a line that has not been sent yet.
    ///
    /// Only <i>pending</i> lines are grouped, because once a ticket has
    /// been sent the kitchen holds it as a fact: changing it afterwards
    /// would mean one thing on the ticket and another in the system, and
    /// nobody wants to argue about which was right.
    /// </summary>
    public OrderResult Add(
        CatalogueEntry item,
        decimal quantity,
        Station station,
        DateTimeOffset at,
        int course = 1,
        string note = null,
        int seat = 0)
    {
        if (NotChangeable() is { } c) return c;
        if (!item.IsActive)
            return OrderResult.Fail($"{item.Name} is switched off in Jaldevio Books and cannot be sold.");

        // The catalogue price is stored on the line in minor units at the time of adding. A zero
        // or negative result is refused, so every line has a positive unit price.
        long price = MinorUnits.ToMinor(item.Price);
        if (price <= 0)
            return OrderResult.Fail($"{item.Name} has no price. Set it in Jaldevio Books.");

        string qError = CheckQuantity(quantity);
        if (qError is not null) return OrderResult.Fail(qError);

        if (course is < 1 or > MaxCourse)
            return OrderResult.Fail($"Course must be between 1 and {MaxCourse}.");
        if (seat is < 0 or > MaxCovers)
            return OrderResult.Fail("That seat number is not valid.");

        string trimmedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (trimmedNote is not null && trimmedNote.Length > MaxNoteLength)
            return OrderResult.Fail($"A note can have up to {MaxNoteLength} characters.");

        // A pending line is reused only when every field that shows on a ticket or affects the
        // price matches, so two portions with different notes, seats, courses or stations stay
        // separate. Lines carrying a discount are never merged, so a later portion cannot inherit
        // a discount that was approved for the first one.
        int mergeIndex = _lines.FindIndex(l =>
            l.Status == LineStatus.Pending
            && l.ItemId == item.ItemId
            && l.UnitPriceMinor == price
            && l.Course == course
            && l.Note == trimmedNote
            && l.Seat == seat
            && l.DiscountPercent == 0m
            && l.Station == station);

        // The cap counts billable lines only, and only applies when a new line would be created.
        // Adding to an existing pending line never runs into it.
        if (mergeIndex < 0 && _lines.Count(l => l.IsBillable) >= MaxLines)
            return OrderResult.Fail($"An order can have up to {MaxLines} lines. Settle part of it first.");

        if (mergeIndex >= 0)
        {
            // Quantities are added before the cap is checked. For example, 998 on the line plus 2
            // more gives 1000, which is over 999 and refused, and the line keeps 998.
            decimal q = _lines[mergeIndex].Quantity + quantity;
            if (q > MaxQuantity)
                return OrderResult.Fail("That quantity is too large.");

            _lines[mergeIndex] = _lines[mergeIndex] with { Quantity = q };
        }
        else
        {
            _lines.Add(new OrderLine(
                Guid.CreateVersion7(),
                item.ItemId,
                item.Name,
                item.Sku,
                item.RetailUnit,
                price,
                quantity,
                item.TaxClass,
                station,
                course,
                trimmedNote,
                seat,
                LineStatus.Pending,
                at,
                null,
                0m,
                null,
                null,
                null,
                null,
                null));
        }

        if (Status == OrderStatus.Billed)
            // Another course was ordered after the bill was printed. The
            // printed bill is now out of date, so the order opens again;
            // reprinting it is a deliberate act, not something that happens
            // behind the guest's back.
            Status = OrderStatus.Open;

        return OrderResult.Success;
    }

    /// <summary>
    /// Change how many of a line there are. Zero or below removes it.
    /// Pending lines only: once sent, the kitchen and bar are holding a
    /// ticket, and fixing it means a void that names a reason (see <see cref="Void"/>).
    /// </summary>
    public OrderResult SetQuantity(Guid lineId, decimal quantity)
    {
        if (NotChangeable() is { } c) return c;

        int i = IndexOf(lineId);
        if (i < 0) return OrderResult.Fail("That line is no longer on the order.");

        if (_lines[i].Status != LineStatus.Pending)
            return OrderResult.Fail("That item has already been sent. Void it (with a supervisor) or order another.");

        // Zero or a negative quantity is a removal, not an error. It is decided before
        // CheckQuantity, which would otherwise refuse it.
        if (quantity <= 0)
        {
            _lines.RemoveAt(i);
            if (AllPaid) Status = OrderStatus.Settled;
            return OrderResult.Success;
        }

        string qError = CheckQuantity(quantity);
        if (qError is not null) return OrderResult.Fail(qError);

        _lines[i] = _lines[i] with { Quantity = quantity };
        return OrderResult.Success;
    }

    /// <summary>Change the note on a line that has not been sent yet.</summary>
    public OrderResult SetNote(Guid lineId, string note)
    {
        if (NotChangeable() is { } c) return c;

        int i = IndexOf(lineId);
        if (i < 0) return OrderResult.Fail("That line is no longer on the order.");

        if (_lines[i].Status != LineStatus.Pending)
            return OrderResult.Fail("That item has already been sent.");

        string trimmed = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (trimmed is not null && trimmed.Length > MaxNoteLength)
            return OrderResult.Fail($"A note can have up to {MaxNoteLength} characters.");

        _lines[i] = _lines[i] with { Note = trimmed };
        return OrderResult.Success;
    }

    /// <summary>
    /// Void a line after it has been sent, the way a mistake is recorded in
    /// a restaurant: a reason, a supervisor, and a trace, so the staff
    /// member who keeps quietly removing plates cannot do it unseen.
    ///
    /// There is no shortcut that skips the reason, because that shortcut is
    /// exactly what theft uses.
    ///
    /// Voiding a void is refused rather than repeated.
    /// </summary>
    public OrderResult Void(Guid lineId, string reason, Guid? approvedBy)
    {
        if (NotChangeable() is { } c) return c;

        int i = IndexOf(lineId);
        if (i < 0) return OrderResult.Fail("That line is no longer on the order.");

        OrderLine line = _lines[i];
        // Checks run from the line's state to the paperwork, so the message names the real
        // obstacle before it asks for a reason or an approver.
        if (line.Status == LineStatus.Voided)
            return OrderResult.Fail("That item is already voided.");

        if (line.Status == LineStatus.Pending)
            return OrderResult.Fail("That item has not been sent yet. Just remove it.");

        // A paid line is still Sent, so the check on the settling sale is what keeps a void from
        // undoing money already taken.
        if (line.SettledSaleId is not null)
            return OrderResult.Fail("That item is already paid. Use Return goods.");

        if (string.IsNullOrWhiteSpace(reason))
            return OrderResult.Fail("Choose why the item is being voided.");

        if (approvedBy is null)
            return OrderResult.Fail("Voiding a sent item needs a supervisor or manager.");

        _lines[i] = line with
        {
            Status = LineStatus.Voided,
            VoidReason = reason.Trim(),
            VoidApprovedBy = approvedBy,
        };

        // Voiding the last thing that was being billed leaves the bill
        // empty, and an empty bill has nothing to print.
        // When the rest is already paid, nothing is left to collect and the order is settled.
        if (AllPaid)
            Status = OrderStatus.Settled;
        else if (!_lines.Any(l => l.IsBillable) && Status == OrderStatus.Billed)
            Status = OrderStatus.Open;

        return OrderResult.Success;
    }

    /// <summary>
    /// Discount one line, as a percentage of its price.
    ///
    /// The rules are the same ones <see cref="Jaldevio.Hospitality.Core.Sales.DiscountPolicy"/> gives:
    /// approval needs a manager over the threshold, and a comp (100%) always
    /// needs one and always says why. A discount of zero takes it off again.
    /// </summary>
    public OrderResult SetDiscount(Guid lineId, decimal percent, Guid? approvedBy, string reason = null)
    {
        if (NotChangeable() is { } c) return c;

        int i = IndexOf(lineId);
        if (i < 0) return OrderResult.Fail("That line is no longer on the order.");

        OrderLine line = _lines[i];
        // Only owing lines qualify, so paid and voided lines keep whatever discount they already
        // had.
        if (!line.IsOwing)
            return OrderResult.Fail("That item can no longer be discounted.");

        if (percent is < 0m or > 100m)
            return OrderResult.Fail("A discount is between 0% and 100%.");

        // Rounding happens before the zero and 100 checks. For example, 0.004 rounds to 0 and
        // clears the discount, and 99.996 rounds to 100 and is treated as a comp.
        percent = decimal.Round(percent, 2);

        if (percent == 0m)
        {
            // Back to full price. Nothing to approve, nothing to record:
            // there is no discount here to justify.
            _lines[i] = line with
            {
                DiscountPercent = 0m,
                DiscountApprovedBy = null,
                DiscountReason = null
            };
            return OrderResult.Success;
        }

        bool comp = percent == 100m;
        if (comp && string.IsNullOrWhiteSpace(reason))
            return OrderResult.Fail("Choose why the item is on the house.");

        if (comp || DiscountPolicy.NeedsApproval(percent))
        {
            if (approvedBy is null)
                return OrderResult.Fail(comp
                    ? "Putting an item on the house needs a supervisor or manager."
                    : $"A discount above {DiscountPolicy.CashierLimitPercent:0.##}% needs a supervisor or manager.");
        }

        _lines[i] = line with
        {
            DiscountPercent = percent,
            // The approver is kept only where approval was needed.
            DiscountApprovedBy = comp || DiscountPolicy.NeedsApproval(percent) ? approvedBy : null,
            DiscountReason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim()
        };
        return OrderResult.Success;
    }

    /// <summary>
    /// Put a line on the house. Same audit as the discount, because to
    /// the report a comp <i>is</i> a 100% discount, with the supervisor,
    /// the reason, and the trace it must have.
    /// </summary>
    public OrderResult Comp(Guid lineId, string reason, Guid? approvedBy) =>
        SetDiscount(lineId, 100m, approvedBy, reason);

    // ── Sending ──────────────────────────────────────────────────────────

    /// <summary>
    /// Split the pending lines into tickets and mark them sent.
    ///
    /// Returns the tickets. Empty when there was nothing to send.
    /// </summary>
    public IReadOnlyList<Ticket> Send(DateTimeOffset at)
    {
        // A finished order sends nothing. It returns an empty list rather than a failure, the same
        // as an order with nothing pending.
        if (IsFinished) return [];

        List<OrderLine> pending = _lines.Where(l => l.Status == LineStatus.Pending).ToList();
        if (pending.Count == 0) return [];

        // The tickets are built from the pending lines before they are
        // marked sent.
        IReadOnlyList<Ticket> tickets = TicketBuilder.New(this, pending, at);

        // Lines are records replaced in place, so each one is looked up again by id rather than by
        // its position in the pending copy.
        foreach (OrderLine line in pending)
        {
            int i = IndexOf(line.LineId);
            _lines[i] = _lines[i] with { Status = LineStatus.Sent, SentAt = at };
        }

        return tickets;
    }

    /// <summary>
    /// Move the whole order to another table. The order is unchanged; only
    /// the table and the name on it move. Sent tickets are unaffected.
    /// </summary>
    public OrderResult MoveToTable(Guid tableId, string tableName)
    {
        if (NotChangeable() is { } c) return c;

        // Only a table order can move. A tab or pickup has no table to move from.
        if (Kind != OrderKind.DineIn)
            return OrderResult.Fail("Only a table order can be moved to another table.");

        if (string.IsNullOrWhiteSpace(tableName))
            return OrderResult.Fail("Choose the table.");

        TableId = tableId;
        Label = tableName.Trim();
        return OrderResult.Success;
    }

    /// <summary>
    /// Change how many are at the table without changing the check.
    /// </summary>
    public OrderResult SetCovers(int covers)
    {
        if (NotChangeable() is { } c) return c;
        // Unlike Open, zero is refused here. The same lower bound of 1 also applies to tabs and
        // pickups.
        if (covers is < 1 or > MaxCovers)
            return OrderResult.Fail($"Covers must be between 1 and {MaxCovers}.");

        Covers = covers;
        return OrderResult.Success;
    }

    // ── Billing ──────────────────────────────────────────────────────────

    /// <summary>
    /// Ready for payment: everything has been sent and something is owing.
    /// </summary>
    public OrderResult RequestBill()
    {
        if (NotChangeable() is { } c) return c;

        // Refused while anything is pending, so the bill never shows items the kitchen or bar has
        // not been sent.
        if (HasPending)
            return OrderResult.Fail("Send the new items to the kitchen or bar before printing the bill.");

        if (!Owing.Any())
            return OrderResult.Fail("There is nothing to bill.");

        Status = OrderStatus.Billed;
        return OrderResult.Success;
    }

    /// <summary>
    /// Call the order off entirely: it never happened, or it is being
    /// rebuilt under a new one.
    ///
    /// Not allowed once anything has been paid. At that point the order is
    /// not an order any more; it is a record of sales ending with a refund
    /// or a write-off.
    /// </summary>
    public OrderResult Cancel(string reason, Guid? approvedBy)
    {
        if (NotChangeable() is { } c) return c;

        if (string.IsNullOrWhiteSpace(reason))
            return OrderResult.Fail("Say why the order is being cancelled.");

        // Any paid line blocks cancelling, even when other lines are still owing.
        if (_lines.Any(l => l.SettledSaleId is not null))
            return OrderResult.Fail("Part of this order is already paid, so it cannot be cancelled.");

        // Only lines still in Sent status trigger the approval. Voided or pending lines alone do
        // not.
        if (HasSent && approvedBy is null)
            return OrderResult.Fail("Items were already sent. Cancelling needs a supervisor or manager.");

        Status = OrderStatus.Cancelled;
        CloseReason = reason.Trim();
        CloseApprovedBy = approvedBy;

        return OrderResult.Success;
    }

    /// <summary>
    /// Close an order that cannot be collected: the guest is gone or
    /// refused to pay. Needs a reason and a supervisor or manager.
    /// </summary>
    public OrderResult WriteOff(string reason, Guid? approvedBy)
    {
        if (NotChangeable() is { } c) return c;

        // Requires something owing, so an order that is empty or fully voided cannot be written
        // off.
        if (!Owing.Any())
            return OrderResult.Fail("There is nothing owing on this order.");

        if (string.IsNullOrWhiteSpace(reason))
            return OrderResult.Fail("Say why the bill is being written off.");

        if (approvedBy is null)
            return OrderResult.Fail("A write-off needs a supervisor or manager.");

        Status = OrderStatus.WrittenOff;
        CloseReason = reason.Trim();
        CloseApprovedBy = approvedBy;

        return OrderResult.Success;
    }

    /// <summary>
    /// Record that some lines have been paid for, by one sale. Without
    /// <paramref name="lineIds"/> every owing line is settled.
    ///
    /// This type's job is to refuse a payment of something that is already
    /// settled, which is the order-then-pay equivalent of ringing up the
    /// same item twice.
    /// </summary>
    public OrderResult Settle(IReadOnlyCollection<Guid> lineIds, Guid saleId)
    {
        if (NotChangeable() is { } c) return c;

        // With no ids given, every owing line is settled. Given ids go through a hash set, so a
        // duplicate id is settled once, not refused.
        var wanted = lineIds is null
            ? Owing.Select(l => l.LineId).ToHashSet()
            : lineIds.ToHashSet();

        if (wanted.Count == 0)
            return OrderResult.Fail("There is nothing to settle.");

        // Every id is checked before any line changes, so one bad id fails the whole call and
        // leaves no line half settled.
        foreach (Guid id in wanted)
        {
            int i = IndexOf(id);
            if (i < 0 || !_lines[i].IsOwing)
                return OrderResult.Fail("One of those items is not owing any more.");
        }

        foreach (Guid id in wanted)
        {
            int i = IndexOf(id);
            _lines[i] = _lines[i] with { SettledSaleId = saleId };
        }

        // If nothing is owing, the order is Settled. If something is still owing, a Billed order
        // stays Billed so the printed bill still stands; any other state stays Open.
        Status = Owing.Any()
            ? (Status == OrderStatus.Billed ? OrderStatus.Billed : OrderStatus.Open)
            : OrderStatus.Settled;

        return OrderResult.Success;
    }

    /// <summary>
    /// Totals, using the same arithmetic as the sale they become.
    ///
    /// The bill printed for a guest has to add up to exactly what the till
    /// then charges, so this is delegated to <see cref="OrderTotals"/> rather
    /// than recomputed: a cent of drift between "ask" and "collect" is the
    /// class of dispute that ends with the waiter paying it out of tips.
    /// </summary>
    public SaleTotals Totals(IEnumerable<OrderLine> lines = null) => OrderTotals.Of(lines ?? Owing);

    // ── Validation ───────────────────────────────────────────────────────

    private static string CheckQuantity(decimal q)
    {
        if (q <= 0m) return "The quantity must be more than zero.";
        if (q > MaxQuantity) return "That quantity is too large.";
        // Allows up to three decimal places. For example, 0.125 is accepted and 1.2345 is refused.
        if (decimal.Round(q, 3) != q) return "The quantity can have up to 3 decimal places.";
        return null;
    }
}

/// <summary>
/// Totals of an order's billable lines, priced like a sale.
/// </summary>
public static class OrderTotals
{
    public static SaleTotals Of(IEnumerable<OrderLine> source)
    {
        var lines = source.Where(l => l.IsBillable).ToList();
        // No billable lines gives the shared empty totals rather than zero sums and an empty
        // breakdown.
        if (lines.Count == 0) return SaleTotals.Empty;

        // The payable amount below is gross minus discount, summed from the per-line amounts so
        // each line's own rounding is kept.
        long gross = lines.Sum(l => l.GrossMinor);
        long discount = lines.Sum(l => l.DiscountMinor);

        // Groups are ordered by tax class so the breakdown comes out in the same order every time.
        var breakdown = lines
            .GroupBy(l => l.TaxClass)
            .OrderBy(g => g.Key)
            .Select(g => new TaxBreakdownLine(
                g.Key,
                g.Sum(l => l.NetMinor),
                g.Sum(l => l.VatMinor)))
            .ToList();

        return new SaleTotals(
            lines.Count,
            lines.Sum(l => l.Quantity),
            gross,
            discount,
            lines.Sum(l => l.VatMinor),
            0,
            gross - discount,
            breakdown);
    }
}
