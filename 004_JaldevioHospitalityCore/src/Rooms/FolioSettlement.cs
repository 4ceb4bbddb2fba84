using System;
using System.Collections.Generic;
using System.Linq;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>
/// Everything that happens when the guest leaves and the folio is paid: the
/// total, the deposit applied, the sale recorded and the booking checked out.
///
/// This is the hotel analogue of what happens when a retail bill is settled, and
/// it produces exactly the same kind of record: a <see cref="SaleDraft"/>.
/// A folio is NOT a new kind of receipt.
///
/// What this deliberately does not do: post the deposit as revenue. The deposit
/// was recorded as <see cref="BookingDeposit"/> at the time; when the guest
/// leaves it is <em>applied</em> as a payment. Recording its application as
/// revenue would count it twice.
/// </summary>
public static class FolioSettlement
{
    /// <summary>
    /// The total and what the deposit covers, without recording a sale. For the
    /// screen, so the cashier can see the amount to take.
    /// </summary>
    public static FolioQuote Quote(Folio folio, IEnumerable<BookingDeposit> deposits)
    {
        var totals = folio.Totals();
        var held = DepositRules.Held(deposits);
        // Never more than the bill: a hotel does not get the deposit back on top.
        var applied = Math.Min(held, Math.Max(0, totals.TotalMinor));
        // Example: a bill of 12,000 with 15,000 held applies 12,000, leaves 0 to pay and 3,000 of
        // deposit unapplied. A negative total applies nothing.
        return new FolioQuote(totals, applied, totals.TotalMinor - applied, held - applied);
    }

    /// <summary>
    /// A reason the stay cannot be settled now, or null when it can.
    ///
    /// It cannot be settled when the folio is already closed, when the guest is
    /// not in-house, when there is nothing to pay, or when a nightly room charge
    /// has not been posted. Refusing names the gap and what to do about it.
    /// </summary>
    public static string? Problem(Folio folio, Booking booking, DateOnly businessDate)
    {
        if (!folio.IsOpen)
        {
            return "This folio is already closed.";
        }
        if (booking.Status != BookingStatus.CheckedIn)
        {
            return "This guest is not checked in.";
        }
        if (folio.Totals().TotalMinor <= 0)
        {
            return "There is nothing to pay. Post the night first (or reverse the charges and cancel the stay).";
        }
        // The nights that should exist: arrival up to the night before departure,
        // or before the business date when departure is still ahead. At least the
        // first night is always required.
        var lastNight = booking.Departure <= businessDate
            ? booking.Departure.AddDays(-1)
            : businessDate.AddDays(-1);
        // A guest checking out on the arrival business date still has that first night required,
        // so a same-day departure cannot be settled with no room charge.
        if (lastNight < booking.Arrival)
        {
            lastNight = booking.Arrival;
        }
        // The d < Departure bound keeps the departure date itself out of the required nights.
        for (var d = booking.Arrival; d <= lastNight && d < booking.Departure; d = d.AddDays(1))
        {
            if (!folio.HasNight(d))
            {
                return $"The night of {d:dd MMM yyyy} is not charged yet. Run the night audit, or post it from the folio.";
            }
        }
        return null;
    }

    /// <summary>
    /// The settlement sale: folio lines as invoice lines (room nights summed per
    /// item and rate), any extra payments, the deposit applied, and change.
    /// </summary>
    public static SaleDraft? Build(
        Folio folio,
        Booking booking,
        IReadOnlyList<BookingDeposit> deposits,
        IEnumerable<PaymentEntry> payments,
        DateOnly businessDate,
        Guid saleId,
        DateTimeOffset at,
        Guid cashierId,
        string? cashierName,
        string? shiftId,
        long catalogueVersion,
        out string? problem)
        => BuildCore(folio, booking, deposits, payments, businessDate, saleId, at,
            cashierId, cashierName, shiftId, catalogueVersion, writeOff: false, out problem);

    /// <summary>
    /// The same sale, for a folio the guest will not pay in full. It is only
    /// built when the payments fall short and no deposit is left unapplied.
    /// </summary>
    public static SaleDraft? BuildWriteOff(
        Folio folio,
        Booking booking,
        IReadOnlyList<BookingDeposit> deposits,
        IEnumerable<PaymentEntry> payments,
        DateOnly businessDate,
        Guid saleId,
        DateTimeOffset at,
        Guid cashierId,
        string? cashierName,
        string? shiftId,
        long catalogueVersion,
        out string? problem)
        => BuildCore(folio, booking, deposits, payments, businessDate, saleId, at,
            cashierId, cashierName, shiftId, catalogueVersion, writeOff: true, out problem);

    private static SaleDraft? BuildCore(
        Folio folio,
        Booking booking,
        IReadOnlyList<BookingDeposit> deposits,
        IEnumerable<PaymentEntry> payments,
        DateOnly businessDate,
        Guid saleId,
        DateTimeOffset at,
        Guid cashierId,
        string? cashierName,
        string? shiftId,
        long catalogueVersion,
        bool writeOff,
        out string? problem)
    {
        problem = Problem(folio, booking, businessDate);
        if (problem != null)
        {
            return null;
        }

        var quote = Quote(folio, deposits);

        // Held deposits are applied oldest first, up to the amount the quote
        // allows; deposit payments passed in by the caller are ignored.
        var entries = payments.Select(Tender.Tidy).Where(p => p.Method != PaymentMethod.Deposit).ToList();
        // Only the amount the quote allows is spread across deposits, so the sum of deposit
        // payments never exceeds DepositAppliedMinor.
        var depositLeft = quote.DepositAppliedMinor;
        var applied = new List<PaymentEntry>();
        foreach (var d in deposits.Where(d => d.Status == DepositStatus.Held).OrderBy(d => d.TakenAt))
        {
            var use = Math.Min(depositLeft, d.AmountMinor);
            // Once the allowance is used up, later deposits get no entry rather than a zero-amount
            // one.
            if (use <= 0)
            {
                break;
            }
            // The reference is the first 12 characters of the deposit id; Complete matches on this
            // same slice to find which deposit was used, so both places must change together.
            applied.Add(new PaymentEntry(PaymentMethod.Deposit, use, null,
                d.DepositId.ToString("N")[..12]));
            depositLeft -= use;
        }
        entries.AddRange(applied);

        // Status is computed with the deposit entries included, so a deposit that covers the whole
        // bill makes the folio complete with no other payment.
        var status = Tender.Status(quote.TotalMinor, entries);
        if (!writeOff && !status.IsComplete)
        {
            problem = "The payments do not cover the folio.";
            return null;
        }
        if (writeOff && status.IsComplete)
        {
            problem = "The folio is fully paid. Settle it normally.";
            return null;
        }
        // The quote applies deposits only up to the bill, so any deposit still left over here
        // would be unapplied money that a write-off must not ignore.
        if (writeOff && quote.DepositLeftMinor > 0)
        {
            problem = "A deposit is still held and covers part of this bill. It is applied automatically; check the payments.";
            return null;
        }

        var lines = SaleLines(folio);

        var salePayments = entries
            .Select(p => new SalePaymentRecord(p.Method, p.AmountMinor, p.Provider, p.Reference))
            .ToList();

        // Problem is reset because earlier checks may have assigned it; a non-null draft always
        // comes with a null problem.
        problem = null;
        return new SaleDraft(
            saleId, at, cashierId, cashierName, lines, quote.Totals,
            salePayments, status.ChangeMinor, shiftId, catalogueVersion);
    }

    /// <summary>
    /// Checks the booking out and closes the folio, settled or written off. Returns
    /// the deposits with any used ones applied to this folio.
    /// </summary>
    public static (FrontResult Result, IReadOnlyList<BookingDeposit> Deposits) Complete(
        Folio folio,
        Booking booking,
        IReadOnlyList<BookingDeposit> deposits,
        SaleDraft sale,
        DateTimeOffset at,
        string? writeOffReason = null,
        Guid? writeOffApprovedBy = null)
    {
        var writeOff = writeOffReason != null;
        // A non-null but blank reason counts as a write-off and is refused, not treated as a
        // normal settlement.
        if (writeOff && (string.IsNullOrWhiteSpace(writeOffReason) || writeOffApprovedBy == null))
        {
            return (FrontResult.Fail("A write-off needs a reason and a supervisor or manager."), deposits);
        }

        // Checking out comes first; if it fails, the folio stays open and the deposits are
        // returned unchanged.
        var outcome = booking.CheckOut(at);
        if (!outcome.Ok)
        {
            return (outcome, deposits);
        }
        var result = writeOff
            ? folio.MarkWrittenOff(sale.SaleId, writeOffReason!, writeOffApprovedBy!.Value)
            : folio.MarkSettled(sale.SaleId);
        // If marking the folio fails after check-out has succeeded, the booking remains checked
        // out while the deposits are returned unchanged.
        if (!result.Ok)
        {
            return (result, deposits);
        }

        // Whatever deposit cash the settlement used is now consumed.
        var applied = sale.Payments.Where(p => p.Method == PaymentMethod.Deposit).ToList();
        var updated = deposits.Select(d =>
        {
            var use = applied.FirstOrDefault(
                p => p.Reference == d.DepositId.ToString("N")[..12]);
            // Only held deposits are touched, so running this again on already-applied deposits
            // does not reduce them a second time.
            if (use is not null && d.Status == DepositStatus.Held)
            {
                // A fully used deposit becomes Applied and is tied to this folio. A partly used
                // one stays Held with its remaining amount, for example 5,000 held with 3,000 used
                // leaves 2,000 held.
                return use.AmountMinor == d.AmountMinor
                    ? d with { Status = DepositStatus.Applied, AppliedToFolioId = folio.FolioId }
                    : d with { AmountMinor = d.AmountMinor - use.AmountMinor };
            }
            return d;
        }).ToList();

        return (FrontResult.Success, updated);
    }

    /// <summary>
    /// Folio charge lines as the invoice lines a sale carries: room nights grouped
    /// by item, rate, discount and tax class with their quantities summed, and
    /// every other charge kept as its own line.
    /// </summary>
    internal static IReadOnlyList<SaleLineRecord> SaleLines(Folio folio)
    {
        var lines = folio.Effective.ToList();
        var rows = new List<SaleLineRecord>();

        // Room nights: one line per item, rate, discount and tax class.
        foreach (var group in lines.Where(l => l.Source == ChargeSource.RoomNight)
            .GroupBy(l => new { l.ItemId, l.UnitPriceMinor, l.DiscountMinor, l.TaxClass }))
        {
            var first = group.First();
            var qty = group.Sum(l => l.Quantity);
            var gross = group.Sum(l => l.GrossMinor);
            var disc = group.Sum(l => l.DiscountMinor);
            var net = gross - disc;
            // Fields other than the summed amounts come from the first line of the group,
            // including its line id and discount approver.
            rows.Add(ToSaleLine(first, qty, disc, net, group.Sum(l => l.VatMinor), first.DiscountApprovedBy));
        }

        // Everything else: one sale line per folio line.
        foreach (var l in lines.Where(l => l.Source != ChargeSource.RoomNight))
        {
            rows.Add(ToSaleLine(l, l.Quantity, l.DiscountMinor, l.NetMinor, l.VatMinor, l.DiscountApprovedBy));
        }
        return rows;
    }

    internal static SaleLineRecord ToSaleLine(
        FolioLine l, decimal qty, long discountMinor, long netMinor, long vatMinor, Guid? approver)
    {
        var gross = netMinor + discountMinor;
        // The percentage is derived from amounts, not stored: a discount of 1,000 on a gross of
        // 8,000 gives 12.50. A zero gross gives 0 and avoids dividing by zero.
        var pct = gross == 0 ? 0 : decimal.Round((decimal)discountMinor * 100m / gross, 2);
        return new SaleLineRecord(
            l.LineId, l.ItemId, l.Name, l.Sku, l.Unit, l.UnitPriceMinor, qty,
            l.TaxClass, pct, discountMinor, netMinor, vatMinor, approver);
    }
}
