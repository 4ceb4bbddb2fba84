using Jaldevio.Contracts.Domain;

namespace Jaldevio.Hospitality.Core.Sales;

/// <summary>
/// The sale being rung up. All money is kept in integer minor units; tax is carried on each line.
/// </summary>
public sealed class Cart
{
    /// <summary>The largest quantity on a single line.</summary>
    public const decimal MaxQuantity = 99_999.999m;

    /// <summary>The most lines one sale can have. Past this the sale has to be completed and another started.</summary>
    public const int MaxLines = 200;

    private readonly List<CartLine> _lines = new();

    public IReadOnlyList<CartLine> Lines => _lines;
    public bool IsEmpty => _lines.Count == 0;

    /// <summary>
    /// Add a catalogue item. Selling it again while its line has no discount adds to that line's
    /// quantity; after a discount the next sale of that item is a new line, because the two were priced
    /// differently.
    /// </summary>
    public CartResult Add(CatalogueEntry item, decimal quantity = 1m)
    {
        if (!item.IsActive)
            return CartResult.Fail($"{item.Name} is switched off in Jaldevio Books and cannot be sold.");

        var price = MinorUnits.ToMinor(item.Price);
        if (price <= 0)
            return CartResult.Fail($"{item.Name} has no price. Set it in Jaldevio Books.");

        var qtyProblem = CheckQuantity(quantity);
        if (qtyProblem is not null) return CartResult.Fail(qtyProblem);

        // Only an undiscounted line at the same minor-unit price is merged, so a price change or a
        // discounted line leads to a new line.
        var i = _lines.FindIndex(l => l.ItemId == item.ItemId && l.DiscountPercent == 0 && l.UnitPriceMinor == price);
        if (i >= 0)
        {
            var q = _lines[i].Quantity + quantity;
            // The merged quantity is checked against the limit again, since each part alone can
            // pass CheckQuantity and the sum can still go over.
            if (q > MaxQuantity) return CartResult.Fail("That quantity is too large.");
            _lines[i] = _lines[i] with { Quantity = q };
            return CartResult.Success;
        }

        // The line limit applies only when a new line is needed; adding to an existing line still
        // works at 200 lines.
        if (_lines.Count >= MaxLines)
            return CartResult.Fail($"A sale can have up to {MaxLines} lines. Complete this one first.");

        _lines.Add(new CartLine(
            Guid.CreateVersion7(), item.ItemId, item.Name, item.Sku, item.RetailUnit,
            price, quantity, item.TaxClass, 0, null));
        return CartResult.Success;
    }

    public CartResult SetQuantity(Guid lineId, decimal quantity)
    {
        var i = _lines.FindIndex(l => l.LineId == lineId);
        if (i < 0) return CartResult.Fail("That line is no longer in the sale.");

        // Zero or a negative quantity removes the line rather than failing, so the quantity can be
        // cleared by setting it to zero.
        if (quantity <= 0)
        {
            _lines.RemoveAt(i);
            return CartResult.Success;
        }

        var qtyProblem = CheckQuantity(quantity);
        if (qtyProblem is not null) return CartResult.Fail(qtyProblem);

        _lines[i] = _lines[i] with { Quantity = quantity };
        return CartResult.Success;
    }

    public void Remove(Guid lineId) => _lines.RemoveAll(l => l.LineId == lineId);

    public void Clear() => _lines.Clear();

    /// <summary>
    /// Apply a discount to a line. Over the policy threshold this needs who approved it
    /// (<see cref="DiscountPolicy.NeedsApproval"/>).
    /// </summary>
    public CartResult SetDiscount(Guid lineId, decimal percent, Guid? approvedBy)
    {
        var i = _lines.FindIndex(l => l.LineId == lineId);
        if (i < 0) return CartResult.Fail("That line is no longer in the sale.");

        if (percent is < 0 or > DiscountPolicy.MaxPercent)
            return CartResult.Fail("A discount is between 0% and 100%.");

        // The policy check below sees the rounded percent, so 5.004 becomes 5.00 and is judged as
        // 5.00.
        percent = decimal.Round(percent, 2);

        if (DiscountPolicy.NeedsApproval(percent) && approvedBy is null)
            return CartResult.Fail($"A discount above {DiscountPolicy.CashierLimitPercent:0.##}% needs a supervisor or manager.");

        _lines[i] = _lines[i] with
        {
            DiscountPercent = percent,
            DiscountApprovedBy = percent == 0 || !DiscountPolicy.NeedsApproval(percent) ? null : approvedBy,
        };
        return CartResult.Success;
    }

    /// <summary>
    /// Totals across the sale. Discounts were set per line and applied in <see cref="CartLine"/> so rounding
    /// has already happened there; this only sums.
    /// </summary>
    public SaleTotals Totals()
    {
        if (_lines.Count == 0) return SaleTotals.Empty;

        var gross = _lines.Sum(l => l.GrossMinor);
        var disc = _lines.Sum(l => l.DiscountMinor);
        // Total is gross less discount with no tax added, so VAT is taken to be inside the line
        // prices.
        var exact = gross - disc;

        // Ordered by tax class so the breakdown comes out in the same order whatever order the
        // lines were added.
        var breakdown = _lines
            .GroupBy(l => l.TaxClass)
            .OrderBy(g => g.Key)
            .Select(g => new TaxBreakdownLine(g.Key, g.Sum(l => l.NetMinor), g.Sum(l => l.VatMinor)))
            .ToList();

        return new SaleTotals(
            LineCount: _lines.Count,
            ItemQuantity: _lines.Sum(l => l.Quantity),
            SubtotalMinor: gross,
            DiscountMinor: disc,
            VatMinor: _lines.Sum(l => l.VatMinor),
            RoundingMinor: 0,
            TotalMinor: exact,
            Tax: breakdown);
    }

    /// <summary>
    /// Round an amount to the whole unit of the currency, away from zero.
    /// </summary>
    public static long RoundToWholeUnit(long minor)
    {
        // Example: 1250 gives 12.50, which rounds to 13 and returns 1300; -1250 returns -1300.
        var whole = decimal.Round((decimal)minor / 100m, 0, MidpointRounding.AwayFromZero);
        return (long)whole * 100L;
    }

    private static string? CheckQuantity(decimal q)
    {
        if (q <= 0) return "The quantity must be more than zero.";
        if (q > MaxQuantity) return "That quantity is too large.";
        // Example: 1.2345 rounds to 1.235, which differs, so it is refused; 1.235 passes.
        if (decimal.Round(q, 3) != q) return "The quantity can have up to 3 decimal places.";
        return null;
    }
}

public sealed record CartResult(bool Ok, string? Problem = null)
{
    public static readonly CartResult Success = new(true);
    public static CartResult Fail(string problem) => new(false, problem);
}
