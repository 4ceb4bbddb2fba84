using System;
using System.Collections.Generic;
using System.Linq;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Dining;

// ServiceChargePolicy is the building's answer to whether the bill
// carries a service charge, and how much. It is administrative — the
// manager sets it once and every till in the building applies the same
// rate — so it belongs with the rest of the building's policies
// (JaldevioHospitality/CLAUDE.md invariant 13). Like those, the server's
// building catalogue is the source of truth and each till's copy is a
// cache of it: when the endpoint does not exist yet the till runs on the
// policy below — off — and nothing changes on the till.
public sealed record ServiceChargePolicy(int Percent)
{
    // 0 is the default: a till often serves takeaway, where no charge is
    // owed. 30 is a cap we chose ourselves; whether to allow higher
    // belongs to whoever owns the building, so it is centralised here.
    public const int MaxPercent = 30;

    /// <summary>
    /// Zero turns the charge off. A negative Percent also reads as disabled, even though Validate
    /// rejects it.
    /// </summary>
    public bool Enabled => Percent > 0;

    // The one place the allowed range is stated: the settings
    // panel's inline error, and the receiving till's confinement of a
    // building charge both use this check, so the two cannot
    // drift apart.
    public string? Validate() =>
        Percent is < 0 or > MaxPercent
            ? $"Service charge must be between 0% and {MaxPercent}%."
            : null;

    public static readonly ServiceChargePolicy None = new(0);
}

// Bill is what one order totals to at the table once staff money is
// included: the goods (what jaldevio_sales records, what feeds revenue), the
// service charge, and any extra tip the guest wants to leave. The service
// charge and the tip are pay for the team, not sales — the one place that
// distinction lives in this codebase (see TipRules and Invariant 20).
public sealed record Bill(
    SaleTotals Goods,
    long ServiceChargeMinor,
    long ExtraTipMinor)
{
    /// <summary>
    /// Service charge and tip are added on top of the goods total but never count as goods. Revenue
    /// comes only from Goods.
    /// </summary>
    public long StaffMoneyMinor => ServiceChargeMinor + ExtraTipMinor;

    public long PayableMinor => Goods.TotalMinor + StaffMoneyMinor;
}

public static class Billing
{
    // Quote prices a table's owing lines (orders nobody has paid for, OR
    // a part of them) exactly as the till will at payment: totals by the
    // same algebra (invariant 21), the charge from the policy, the tip
    // supplied (zero until the table asks for a bigger one).
    public static Bill Quote(
        IEnumerable<OrderLine> lines, ServiceChargePolicy policy, long extraTipMinor = 0)
    {
        var goods = OrderTotals.Of(lines);
        // The charge is worked out on the goods total after discounts and VAT, using the same
        // TipRules rounding that tips use.
        var serviceCharge = policy.Enabled
            ? TipRules.FromPercent(goods.TotalMinor, policy.Percent)
            : 0;
        // A negative tip becomes zero here. Build rejects a negative tip outright instead, before
        // it reaches this clamp.
        return new Bill(goods, serviceCharge, Math.Max(0, extraTipMinor));
    }

    // Equally sizes parts of a whole: every part gets the rounded-down
    // share, and the first parts take one more each until the remainder is
    // used up, so the parts always add to the whole.
    public static IReadOnlyList<long> Equally(long totalMinor, int ways)
    {
        // An empty list means the split is not possible. Callers must handle this case, since a
        // zero-part result would otherwise add up to 0.
        if (ways < 1 || totalMinor < 0)
            return Array.Empty<long>();
        var each = totalMinor / ways;
        // For example, 1000 split 3 ways gives each = 333 and extra = 1, so the parts are 334,
        // 333, 333 and add up to 1000.
        var extra = totalMinor % ways;
        return Enumerable.Range(0, ways)
            .Select(i => each + (i < extra ? 1 : 0))
            .ToList();
    }

    // CheckGroups looks at how groups of owing lines (table or tab) would tile an order: at
    // least two groups, none empty, every owing line in exactly one group, no
    // line from paid rounds. null means the partition is usable.
    public static string? CheckGroups(
        Order order, IReadOnlyList<IReadOnlyCollection<Guid>> groups)
    {
        if (groups.Count < 2)
            return "A split needs at least two parts.";

        if (groups.Any(g => g.Count == 0))
            return "Every part needs at least one item.";

        var owing = order.Owing.Select(l => l.LineId).ToHashSet();
        var seen = new HashSet<Guid>();
        // Each line ID is checked against the owing lines before duplicates are checked. A paid
        // line is therefore reported as "not owing" even if it also appears twice.
        foreach (var lineId in groups.SelectMany(g => g))
        {
            if (!owing.Contains(lineId))
                return "One of the items is not owing on this order.";
            if (!seen.Add(lineId))
                return "An item is in two parts. Each item can be paid only once.";
        }

        // Every ID in seen is owing, so a smaller count means some owing line was left out of
        // every part.
        if (seen.Count != owing.Count)
            return "Some items are not in any part.";

        return null;
    }
}

// BillSettlement is the bridge between a guest's Order and the till's sale: it builds the
// SaleDraft for what is owing — the whole of it (spec 10.7), or one part of
// it (spec 10.8). It lives in Core because the arithmetic — the bill, the
// change, the tip split — must be provably identical to the proofs that
// already exist; how it is WRITTEN to disk is the shell's job.
public static class BillSettlement
{
    // Problem names why a bill cannot be settled from the lines that are
    // still owing. null means the group can be paid now.
    //
    // lineIds selects WHICH owing lines are being paid: null means all of
    // them; the server names the groups of a split explicitly, so a partial
    // payment just excludes lines, and what it leaves behind stays owing on
    // the open order.
    public static string? Problem(Order order, IReadOnlyCollection<Guid>? lineIds)
    {
        if (order.IsFinished)
            return "This order is already closed.";
        if (order.HasPending)
            return "Send the new items to the kitchen or bar before taking payment.";

        var owing = order.Owing.ToDictionary(l => l.LineId);
        if (owing.Count == 0)
            return "There is nothing owing on this order.";

        var group = new List<OrderLine>();
        // With null, every owing line is in the group. Duplicate IDs are collapsed first, so one
        // line cannot be charged twice within a group.
        foreach (var id in lineIds?.Distinct() ?? owing.Keys)
        {
            if (!owing.TryGetValue(id, out var line))
                return "One of those items is not owing any more.";
            group.Add(line);
        }
        // Only an explicitly empty lineIds collection reaches this check. owing was already shown
        // to be non-empty, so null always selects something.
        if (group.Count == 0)
            return "Choose what is being paid.";
        // A group whose total is zero or less, such as all-comped items, cannot become a sale.
        // Voiding the items is the route offered instead.
        if (OrderTotals.Of(group).TotalMinor <= 0)
            return "Nothing to pay: these items are all on the house. " +
                   "Cancel the order or void the items instead.";
        return null;
    }

    // Build returns null exactly when Problem would, or when the payments do
    // not cover the group's bill: the SQL circuit stays as the backstop, and
    // the shell shows [Problem]. All money stays integer minor units.
    public static SaleDraft? Build(
        Order order,
        IReadOnlyCollection<Guid>? lineIds,
        ServiceChargePolicy policy,
        long extraTipMinor,
        IEnumerable<PaymentEntry> payments,
        Guid saleId,
        DateTimeOffset at,
        Guid cashierId,
        string cashierName,
        string? shiftId = null,
        long catalogueVersion = 0)
    {
        if (Problem(order, lineIds) is not null || extraTipMinor < 0)
            return null;
        var ids = lineIds?.ToHashSet();
        // The lines are taken from Owing in the order's own order, not in the order of lineIds.
        // Duplicates in lineIds have no effect.
        var lines = order.Owing.Where(l => ids is null || ids.Contains(l.LineId)).ToList();

        var bill = Billing.Quote(lines, policy, extraTipMinor);
        // The tidied entries are used both for the status check and for the recorded payments, so
        // the record matches what was checked.
        var entries = payments.Select(Tender.Tidy).ToList();
        var status = Tender.Status(bill.PayableMinor, entries);
        if (!status.IsComplete)
            return null;

        var saleLines = lines.Select(l => new SaleLineRecord(
            l.LineId, l.ItemId, l.Name, l.Sku, l.Unit, l.UnitPriceMinor, l.Quantity,
            l.TaxClass, l.DiscountPercent, l.DiscountMinor, l.NetMinor, l.VatMinor,
            l.DiscountApprovedBy)).ToList();
        var salePayments = entries
            .Select(p => new SalePaymentRecord(p.Method, p.AmountMinor, p.Provider, p.Reference))
            .ToList();

        // The cash the till keeps is what the guest paid in cash less the
        // change handed back (invariant 24); the staff money is split
        // between that cash and the digital payments.
        var cashKeptMinor = entries
            .Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.AmountMinor) - status.ChangeMinor;
        // Staff money is divided between the cash the till kept and the digital payments. Mobile
        // money is the only digital method the check below compares against.
        var (tipCash, tipMobile) = TipRules.Split(bill.StaffMoneyMinor, cashKeptMinor);
        // A digital tip entered above the digital amount leaves nothing to
        // reconcile against — refuse rather than record a nonsense report.
        if (tipMobile > entries.Where(p => p.Method == PaymentMethod.MobileMoney)
            .Sum(p => p.AmountMinor))
            return null;

        // Only Goods go into the sale totals. Service charge and tip are recorded only as tipCash
        // and tipMobile.
        return new SaleDraft(saleId, at, cashierId, cashierName, saleLines, bill.Goods,
            salePayments, status.ChangeMinor, shiftId, catalogueVersion,
            tipCash, tipMobile);
    }
}
