using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Returns;

/// <summary>
/// A return, separated from the till — so its rules are provable without a till, a screen or a
/// device. Nothing here touches storage, the clock, or a network.
/// </summary>
public sealed record ReturnableLine(SaleLineRecord Line, decimal ReturnedQuantity, long ReturnedNetMinor)
{
    /// <summary>How many of this line can still go back.</summary>
    public decimal RemainingQuantity => Line.Quantity - ReturnedQuantity;

    /// <summary>The most that can be refunded for this line — what the customer paid, not its list price.</summary>
    public long RemainingNetMinor => Line.NetMinor - ReturnedNetMinor;

    public bool CanReturn => RemainingQuantity > 0;
}

public sealed record ReturnPick(Guid SaleLineId, decimal Quantity);

/// <summary>The outcome of building a return — a draft, or a plain-language refusal.</summary>
public sealed record ReturnBuildResult(ReturnDraft? Draft, string? Problem)
{
    public static ReturnBuildResult Fail(string problem) => new(null, problem);
}

public static class ReturnRules
{
    public const decimal MaxQuantity = 99999.999m;

    /// <summary>
    /// What was sold on this receipt, less everything already given back against it. A sale returned
    /// in two goes is the common case, and the second return must see the first.
    /// </summary>
    public static IReadOnlyList<ReturnableLine> Returnable(SaleRecord sale, IEnumerable<ReturnRecord> earlier)
    {
        // Quantities and amounts already returned, summed per sale line across every earlier
        // return on this sale.
        var back = earlier
            .Where(r => r.SaleId == sale.SaleId)
            .SelectMany(r => r.Lines)
            .GroupBy(l => l.SaleLineId)
            .ToDictionary(g => g.Key, g => (Quantity: g.Sum(l => l.Quantity), Net: g.Sum(l => l.NetMinor)));

        // Lines with no earlier return start from zero returned.
        return sale.Lines.Select(l => back.TryGetValue(l.LineId, out var done)
            ? new ReturnableLine(l, done.Quantity, done.Net)
            : new ReturnableLine(l, 0, 0)
        ).ToList();
    }

    /// <summary>
    /// The most that can go back to a customer's wallet on this sale: what they paid it with, less
    /// every mobile-money refund already made on it. Any more has to come back in cash.
    /// </summary>
    public static long MobileRefundable(SaleRecord sale, IEnumerable<ReturnRecord> earlier)
    {
        long paid = sale.Payments.Where(p => p.Method == PaymentMethod.MobileMoney).Sum(p => p.AmountMinor);
        long refunded = earlier.Where(r => r.SaleId == sale.SaleId && r.RefundMethod == PaymentMethod.MobileMoney).Sum(r => r.TotalMinor);
        // Floored at zero so an over-refunded wallet never yields a negative limit.
        return Math.Max(0, paid - refunded);
    }

    /// <summary>
    /// What to give back when taking <paramref name="quantity"/> of a line. It is not the list price:
    /// it is the customer's share of what they paid, and the last slice takes whatever is left, to
    /// the cent.
    /// </summary>
    public static ReturnLineRecord? Price(ReturnableLine r, decimal quantity)
    {
        if (quantity <= 0 || quantity > r.RemainingQuantity) return null;
        // Quantities are limited to three decimal places; anything finer is refused rather than
        // rounded.
        if (decimal.Round(quantity, 3) != quantity) return null;

        var sold = r.Line;
        // Slicing proportionally can leave a cent stranded through rounding; the last slice takes
        // the exact remainder so the line's refunds sum to its net.
        var net = quantity == r.RemainingQuantity // the last slice clears the line, to the cent
            ? r.RemainingNetMinor
            : Math.Min(r.RemainingNetMinor, (long)decimal.Round(sold.NetMinor * quantity / sold.Quantity, 0, MidpointRounding.AwayFromZero));
        long total = (long)decimal.Round(sold.UnitPriceMinor * quantity, 0, MidpointRounding.AwayFromZero);
        // Discount is whatever list price exceeds the refund, never negative.
        long discount = Math.Max(0, total - net);
        return new ReturnLineRecord(sold.LineId, sold.ItemId, sold.Name, sold.Sku, sold.Unit, sold.UnitPriceMinor, quantity, sold.TaxClass, discount, net, TaxRules.VatIncluded(net, sold.TaxClass));
    }

    /// <summary>The reason a return is refused, or null when it may go ahead.</summary>
    public static string? Check(SaleRecord sale, IReadOnlyCollection<ReturnRecord> earlier, ReturnDraft d)
    {
        if (d.SaleId != sale.SaleId) return "That return is for a different sale.";
        if (d.Lines.Count == 0) return "Choose at least one item to return.";
        if (ReturnReasons.Match(d.Reason) is null) return "Choose why the goods are being returned.";
        if (d.ApprovedBy == Guid.Empty) return "A supervisor or manager must approve a return.";

        var owed = Returnable(sale, earlier).ToDictionary(x => x.Line.LineId);

        // Lines are grouped so two entries for the same sale line are checked together against
        // what remains.
        foreach (var group in d.Lines.GroupBy(l => l.SaleLineId))
        {
            if (!owed.TryGetValue(group.Key, out var x))
                return "One of the items is not on that receipt.";
            // The sum is compared both ways, so a group netting to zero or less is refused too.
            if (group.Sum(l => l.Quantity) <= 0 || group.Sum(l => l.Quantity) > x.RemainingQuantity)
                return $"{x.Line.Name}: only {MoneyText.Quantity(x.RemainingQuantity)} can still be returned.";
            if (group.Sum(l => l.NetMinor) > x.RemainingNetMinor)
                return $"{x.Line.Name}: that is more than the customer paid for it.";
        }

        if (d.RefundMethod == PaymentMethod.MobileMoney)
        {
            string? provider = d.Provider?.Trim();
            // A missing provider becomes empty and fails the lookup.
            if (!MobileProviders.All.Contains(provider ?? "", StringComparer.OrdinalIgnoreCase)) return "Choose MTN, Airtel or Other.";

            string reference = (d.Reference ?? "").Trim();
            // Length is judged after trimming, so padding cannot satisfy the minimum.
            if (reference.Length < MobileProviders.MinReference) return "Type the transaction ID of the mobile money refund.";
            if (reference.Length > MobileProviders.MaxReference) return "That transaction ID is too long.";

            // The whole return total counts against the wallet limit, not just this line.
            if (d.TotalMinor > MobileRefundable(sale, earlier))
                return "Mobile money can only be refunded up to what the customer paid by mobile money on this sale. Refund the rest in cash.";
        }

        return null;
    }

    /// <summary>
    /// Build a return from what the cashier typed, against the sale on the receipt. Quantities are
    /// taken at face value once they pass <see cref="Price"/>: a quantity can only name what is
    /// returnable, so the arithmetic cannot err in the customer's favour.
    /// </summary>
    public static ReturnBuildResult Build(SaleRecord sale, IReadOnlyCollection<ReturnRecord> earlier,
        IEnumerable<ReturnPick> picks, string reason, PaymentMethod method, string? provider, string? reference,
        Guid cashierId, string cashierName, Guid approvedBy, string approvedByName, string shiftId,
        DateTimeOffset at, Guid returnId)
    {
        // Remaining quantities come from the same Returnable view that Check uses, so both see
        // earlier returns.
        var owed = Returnable(sale, earlier).ToDictionary(x => x.Line.LineId);
        var lines = new List<ReturnLineRecord>();

        // Zero picks are skipped silently, so an untouched row on the screen is not an error.
        foreach (var pick in picks.Where(p => p.Quantity != 0))
        {
            if (!owed.TryGetValue(pick.SaleLineId, out var x))
                return ReturnBuildResult.Fail("One of the items is not on that receipt.");
            // Checked before pricing so an out-of-range quantity gets its own message.
            if (pick.Quantity < 0 || pick.Quantity > MaxQuantity)
                return ReturnBuildResult.Fail("That quantity is not allowed.");

            var line = Price(x, pick.Quantity);
            if (line is null)
                return ReturnBuildResult.Fail(x.RemainingQuantity <= 0
                    ? $"{x.Line.Name} has already been returned."
                    : $"{x.Line.Name}: type a quantity up to {MoneyText.Quantity(x.RemainingQuantity)} (at most 3 decimal places).");
            lines.Add(line);
        }

        // An unknown reason becomes empty here and is then refused by Check.
        var d = new ReturnDraft(returnId, at, cashierId, cashierName, approvedBy, approvedByName, shiftId,
            sale.SaleId, sale.ReceiptNo, sale.CatalogueVersion, ReturnReasons.Match(reason) ?? "",
            method, method == PaymentMethod.MobileMoney ? (MobileProviders.All.FirstOrDefault(x => x.Equals((provider ?? "").Trim(), StringComparison.OrdinalIgnoreCase))) : null,
            method == PaymentMethod.MobileMoney ? (reference ?? "").Trim().ToUpperInvariant() : null, lines);

        // Check runs on the finished draft, so a hand-built draft and a built one meet the same
        // rules.
        string? problem = Check(sale, earlier, d);
        return problem is null ? new ReturnBuildResult(d, null) : ReturnBuildResult.Fail(problem);
    }
}
