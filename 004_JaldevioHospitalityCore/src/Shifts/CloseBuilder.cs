using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Jaldevio.Contracts.Application;
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Shifts;

/// <summary>
/// Assembles the end-of-shift reconciliation: the control totals (how many
/// receipts, the receipt range, and a hash of receipts and credits), the sold
/// and credited lines per (item, price, tax class, catalogue version), the
/// real tenders, the declared float and the counted cash.
/// Everything is minor units; the money crosses the wire as major decimals.
/// </summary>
public static class CloseBuilder
{
    public const string AppCode = "hospitality";

    /// <summary>The most lines a close carries before every line merges by one key.</summary>
    public const int MaxLines = 2000;

    /// <summary>The method names Hospitality posts on a close.</summary>
    public const string CashMethod = "cash";
    public const string MobileMoneyMethod = "mobile_money";
    public const string CardMethod = "card";
    public const string DepositMethod = "deposit";

    /// <summary>
    /// Builds the close request. <paramref name="countedCashMinor"/> is what
    /// the person counted at the drawer, or <c>null</c> when none was counted
    /// (a device that only declares the till's float) — the counted side is
    /// then left absent rather than guessed.
    /// </summary>
    public static PosCloseRequest Build(DeviceInfo device, ShiftRecord shift,
        IReadOnlyList<SaleRecord> sales, IReadOnlyList<CashMovementRecord> movements,
        long? countedCashMinor, DateTimeOffset closedAt, IReadOnlyList<ReturnRecord>? returns = null,
        IReadOnlyList<SaleRecord>? voided = null)
    {
        // Sorting by Sequence fixes the receipt range and the hash input, so the same shift gives
        // the same close whatever order the records arrive in.
        var ordered = sales.OrderBy(s => s.Sequence).ToList();
        var orderedReturns = (returns ?? Array.Empty<ReturnRecord>()).OrderBy(r => r.Sequence).ToList();
        (List<PosCloseLineDto> sold, List<PosCloseLineDto> credited) = Lines(ordered, orderedReturns);
        ShiftSummary summary = ShiftMath.Summarise(shift, ordered, movements, orderedReturns, voided);

        // What actually came in, over what went out: refunds reduce the float
        // the same way they reduced the takings. Only the means that moved are
        // posted; a till served purely by card posts no empty cash tender.
        var tenders = new List<PosTenderDto>();
        // Refunds are netted into the cash tender. If refunds exceed takings the amount is
        // negative and is still posted, because it is non-zero. For example, 5000 taken less 1200
        // refunded posts 3800.
        long cash = summary.CashTakingsMinor - summary.CashRefundsMinor;
        long mobile = summary.MobileTakingsMinor - summary.MobileRefundsMinor;
        // A tip alone is enough to post the tender, even when the net amount is zero.
        if (cash != 0 || summary.TipCashMinor != 0)
        {
            tenders.Add(new PosTenderDto(CashMethod, Money(cash), Money(summary.TipCashMinor)));
        }

        if (mobile != 0 || summary.TipMobileMinor != 0)
        {
            tenders.Add(new PosTenderDto(MobileMoneyMethod, Money(mobile), Money(summary.TipMobileMinor)));
        }

        if (summary.CardTakingsMinor != 0)
        {
            tenders.Add(new PosTenderDto(CardMethod, Money(summary.CardTakingsMinor), Money(0)));
        }

        // A deposit applied to a bill is posted as its own means of settlement.
        if (summary.DepositAppliedMinor != 0)
        {
            tenders.Add(new PosTenderDto(DepositMethod, Money(summary.DepositAppliedMinor), Money(0)));
        }

        decimal opening = Money(shift.OpeningFloatMinor);
        var counted = new PosCashCountDto(
            opening,
            countedCashMinor is null ? null : Money(countedCashMinor.Value),
            movements.OrderBy(m => m.No)
                .Select(m => new PosPaidMovementDto(m.EventType, Money(m.AmountMinor),
                    string.IsNullOrWhiteSpace(m.Narration) ? null : m.Narration.Trim()))
                .ToList());

        // The control totals: the receipt count and range, the hash of the
        // receipts and credits, net sales, takings and the VAT net of returns.
        var controls = new PosControlTotalsDto(
            ordered.Count + orderedReturns.Count,
            ordered.FirstOrDefault()?.ReceiptNo,
            ordered.LastOrDefault()?.ReceiptNo,
            ReceiptsHash(ordered, orderedReturns),
            Money(summary.NetSalesMinor),
            Money(summary.TakingsMinor),
            Money(summary.VatMinor - summary.ReturnsVatMinor));

        return new PosCloseRequest(
            AppCode,
            device.OutletId,           // what Hospitality calls the branch
            device.TillId,             // what Hospitality calls the till
            shift.ShiftId,
            shift.BusinessDate,
            device.DeviceId,
            shift.OpenedAt,
            closedAt < shift.OpenedAt ? shift.OpenedAt : closedAt,
            sold,
            credited,
            tenders,
            counted,
            summary.VoidCount > 0
                ? new PosVoidsDto(summary.VoidCount, Money(summary.VoidValueMinor))
                : null,
            controls);
    }

    /// <summary>
    /// Why a close cannot be recorded, or <c>null</c> when it can.
    /// </summary>
    public static string? Problem(ShiftRecord shift, IReadOnlyList<SaleRecord> sales,
        IReadOnlyList<CashMovementRecord> movements, long? countedCashMinor)
    {
        // This check comes first, so a closed shift reports that problem even when the count is
        // also invalid.
        if (!shift.IsOpen)
        {
            return "This shift is already closed.";
        }

        // Null means nothing was counted and passes this check, and zero is allowed.
        if (countedCashMinor is not null && countedCashMinor.Value < 0)
        {
            return "The counted cash cannot be negative.";
        }

        return null;
    }

    /// <summary>
    /// The sold lines per (item, price, tax class, catalogue version), in a
    /// stable order.
    /// </summary>
    public static IReadOnlyList<PosCloseLineDto> LinesOf(IReadOnlyList<SaleRecord> sales)
    {
        // No credits are passed, so the cap here weighs sold lines alone. The result can merge
        // differently from Build's sold lines for the same shift.
        return Lines(sales, Array.Empty<ReturnRecord>()).Sold;
    }

    private static (List<PosCloseLineDto> Sold, List<PosCloseLineDto> Credited) Lines(
        IReadOnlyList<SaleRecord> sales, IReadOnlyList<ReturnRecord> returns)
    {
        // ONE decision about merging, taken over both sides together: if the
        // sold and credited lines would together exceed the cap, BOTH sides
        // merge every line by (item, price, tax class, catalogue version),
        // fractional quantities included. The decision is never made per
        // side, so a sale and a credit note are always declared the same way.
        var sold = sales.SelectMany(s => s.Lines.Select(l => new Fact(l.ItemId, l.UnitPriceMinor, l.Quantity,
            l.DiscountMinor, l.NetMinor, l.TaxClass, s.CatalogueVersion))).ToList();
        var credited = returns.SelectMany(r => r.Lines.Select(l => new Fact(l.ItemId, l.UnitPriceMinor, l.Quantity,
            l.DiscountMinor, l.NetMinor, l.TaxClass, r.CatalogueVersion))).ToList();
        // The cap is checked against the line count each side would have if only whole quantities
        // merged. Crossing it on the combined total merges both sides. For example, 1500 sold plus
        // 600 credited is 2100, so both merge.
        bool mergeAll = LineCountMergingWholeOnly(sold) + LineCountMergingWholeOnly(credited) > MaxLines;
        return (Merge(sold, mergeAll), Merge(credited, mergeAll));
    }

    private static List<PosCloseLineDto> Merge(List<Fact> all, bool mergeAll)
    {
        // Lines with whole quantities merge by one key; a fractional quantity
        // goes one-for-one as written. When the cap forces it, every line
        // merges by that key.
        var merging = mergeAll ? all : all.Where(x => x.Quantity == decimal.Truncate(x.Quantity)).ToList();
        // When every line merges, nothing is left to go one-for-one.
        var single = mergeAll
            ? new List<Fact>()
            : all.Where(x => x.Quantity != decimal.Truncate(x.Quantity)).ToList();
        var lines = new List<PosCloseLineDto>();
        // Groups are ordered by item, price and version so repeated builds list the lines in the
        // same order.
        foreach (IGrouping<(Guid ItemId, long UnitPriceMinor, TaxClassification TaxClass, long Version), Fact>
            group in merging.GroupBy(x =>
                (x.ItemId, x.UnitPriceMinor, x.TaxClass, x.Version))
                .OrderBy(g => g.Key.ItemId).ThenBy(g => g.Key.UnitPriceMinor)
                .ThenBy(g => g.Key.Version))
        {
            // The unit price comes from the key, while quantity, discount and net are summed. For
            // example, two lines of one item at 350 with quantities 2 and 1 and nets 700 and 350
            // become quantity 3, net 1050.
            lines.Add(new PosCloseLineDto(group.Key.ItemId, group.Sum(x => x.Quantity),
                Money(group.Key.UnitPriceMinor),
                Money(group.Sum(x => x.DiscountMinor)),
                Money(group.Sum(x => x.NetMinor)), group.Key.TaxClass, group.Key.Version));
        }

        // Fractional lines follow the merged ones in input order, which for Build is sale or
        // return Sequence order.
        foreach (Fact fact in single)
        {
            lines.Add(new PosCloseLineDto(fact.ItemId, fact.Quantity, Money(fact.UnitPriceMinor),
                Money(fact.DiscountMinor), Money(fact.NetMinor), fact.TaxClass, fact.Version));
        }

        return lines;
    }

    /// <summary>The number of lines a close carries when only whole quantities merge.</summary>
    private static int LineCountMergingWholeOnly(List<Fact> all)
    {
        // This must count the same way Merge builds lines when not merging everything: one per
        // distinct key among whole quantities, plus one per fractional line.
        return all.Where(x => x.Quantity == decimal.Truncate(x.Quantity))
                .Select(x =>
                    (x.ItemId, x.UnitPriceMinor, x.TaxClass, x.Version))
                .Distinct().Count()
            + all.Count(x => x.Quantity != decimal.Truncate(x.Quantity));
    }

    /// <summary>
    /// The hash of what the till closed: every receipt's number and grand
    /// total and every credit note's number and credited total, in one order,
    /// as upper-case hex of a SHA-256.
    /// </summary>
    public static string ReceiptsHash(IEnumerable<SaleRecord> ordered,
        IEnumerable<ReturnRecord>? returns = null)
    {
        var text = new StringBuilder();
        foreach (SaleRecord receipt in ordered)
        {
            // Each record contributes "number:total" and a newline, so the hash depends on both
            // content and order.
            text.Append(receipt.ReceiptNo).Append(':').Append(receipt.Totals.TotalMinor).Append('\n');
        }

        foreach (ReturnRecord credit in returns ?? Array.Empty<ReturnRecord>())
        {
            // The ":-" prefix keeps a credit distinct from a receipt with the same number and
            // total. For example, credit C5 for 1200 gives "C5:-1200".
            text.Append(credit.ReturnNo).Append(":-").Append(credit.TotalMinor).Append('\n');
        }

        // This yields 64 upper-case hex characters. Any change to format, order or encoding
        // changes every hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private static decimal Money(long minor) => MinorUnits.FromMinor(minor);

    /// <summary>One sold or credited line's facts.</summary>
    private sealed record Fact(Guid ItemId, long UnitPriceMinor, decimal Quantity, long DiscountMinor,
        long NetMinor, TaxClassification TaxClass, long Version);
}
