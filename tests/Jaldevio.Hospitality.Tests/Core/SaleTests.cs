/*
 * Tests a counter sale from Cart through Tender and SaleBuilder to the printed receipt. It also
 * covers the cashier discount limit and the tender refusals. Catalogue prices are decimals in
 * major units, and everything after them is a long in minor units, a hundred to one. Item is
 * shared with the other test classes.
 */
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Tests.Core;

public class SaleTests
{
    /// <summary>
    /// Every call makes a new item id, so two calls with the same name give different items.
    /// </summary>
    internal static CatalogueEntry Item(string name, decimal price, TaxClassification tax = TaxClassification.Standard) =>
        new(Guid.NewGuid(), name, "SKU-" + name, null, price, tax, true, "each", null, false);

    [Fact]
    public void Counter_sale_totals_tax_discount_change_and_receipt()
    {
        var cart = new Cart();
        var soda = Item("Soda", 118m);
        Assert.True(cart.Add(soda, 2).Ok);
        Assert.True(cart.Add(soda).Ok);                                  // merges into one line
        Assert.True(cart.Add(Item("Bread", 50m, TaxClassification.Exempt)).Ok);
        Assert.Equal(2, cart.Lines.Count);
        Assert.True(cart.SetDiscount(cart.Lines[0].LineId, 5m, null).Ok);

        var t = cart.Totals();
        Assert.Equal(40_400, t.SubtotalMinor);                           // 3 x 11,800 + 5,000
        // The 5% comes off the soda line only: 35,400 x 5% = 1,770, which leaves 33,630 taxable
        // for the VAT below.
        Assert.Equal(1_770, t.DiscountMinor);
        Assert.Equal(38_630, t.TotalMinor);
        Assert.Equal(5_130, t.VatMinor);                                 // 33,630 x 18/118
        // Tax groups appear in the order their lines were added.
        Assert.Equal([TaxClassification.Standard, TaxClassification.Exempt], t.Tax.Select(x => x.TaxClass));

        // 40,000 is tendered against 38,630, which gives 1,370 change. The provider and the
        // reference are trimmed and upper-cased.
        var paid = new[] { new PaymentEntry(PaymentMethod.MobileMoney, 30_000, "mtn", " ab12cd "), new PaymentEntry(PaymentMethod.Cash, 10_000) };
        var draft = SaleBuilder.Build(cart, paid, Guid.NewGuid(), DateTimeOffset.UnixEpoch, Guid.NewGuid(), "Ann");
        Assert.NotNull(draft);
        Assert.Equal(1_370, draft.ChangeMinor);
        Assert.Equal(("MTN", "AB12CD"), (draft.Payments[0].Provider, draft.Payments[0].Reference));

        // The stored record adds a receipt number and a sequence to the draft.
        var sale = new SaleRecord(draft.SaleId, "001-000001", 1, draft.At, draft.CashierId, draft.CashierName,
            draft.Lines, draft.Totals, draft.Payments, draft.ChangeMinor, 0);
        var text = ReceiptRenderer.Render(sale, new ReceiptSettings("Lakeside"), new PrinterProfile(), "Till 1", TimeZoneInfo.Utc)
            .Select(l => l.Text).ToList();
        // The receipt shows amounts in major units, the total with its currency code. The width
        // argument is 24 for the total line and 48 for the others.
        Assert.Contains(ReceiptRenderer.TwoColumns("TOTAL", "UGX 386.30", 24), text);
        Assert.Contains(ReceiptRenderer.TwoColumns("Change", "13.70", 48), text);
        Assert.Contains(ReceiptRenderer.TwoColumns("  Discount 5%", "-17.70", 48), text);
        Assert.Contains("Ref: AB12CD", text);
    }

    [Fact]
    public void Discount_over_the_cashier_limit_needs_an_approver()
    {
        var cart = new Cart();
        cart.Add(Item("Soda", 100m));
        var line = cart.Lines[0].LineId;
        // 5.01% is just over what a cashier may give alone. With an approver 10% passes, and the
        // approver is stored on the line.
        Assert.False(cart.SetDiscount(line, 5.01m, null).Ok);
        var boss = Guid.NewGuid();
        Assert.True(cart.SetDiscount(line, 10m, boss).Ok);
        Assert.Equal(boss, cart.Lines[0].DiscountApprovedBy);
    }

    [Fact]
    public void Tender_refuses_what_would_lose_or_double_count_money()
    {
        var first = new PaymentEntry(PaymentMethod.MobileMoney, 1_000, "MTN", "REF1");
        Assert.Equal("Mobile money cannot be more than what is still owed. Take the rest in cash.",
            Tender.Check(5_000, [], first with { AmountMinor = 6_000 }));
        // References are compared after trimming and without regard to case, so " ref1" clashes
        // with REF1.
        Assert.Equal("That transaction ID was already entered on this sale.",
            Tender.Check(5_000, [first], first with { Reference = " ref1" }));
        Assert.Equal("This sale is already fully paid.",
            Tender.Check(5_000, [new PaymentEntry(PaymentMethod.Cash, 5_000)], new PaymentEntry(PaymentMethod.Cash, 1)));
        // Change comes only from cash: card alone over the total gives none.
        Assert.Equal(0, Tender.Status(5_000, [new PaymentEntry(PaymentMethod.Card, 6_000)]).ChangeMinor);

        var cart = new Cart();
        cart.Add(Item("Soda", 100m));
        // Build returns null when the payments fall short, as 9,999 does against 10,000, and also
        // when the tip is negative.
        Assert.Null(SaleBuilder.Build(cart, [new PaymentEntry(PaymentMethod.Cash, 9_999)], Guid.NewGuid(), default, Guid.NewGuid(), "A"));
        Assert.Null(SaleBuilder.Build(cart, [new PaymentEntry(PaymentMethod.Cash, 20_000)], Guid.NewGuid(), default, Guid.NewGuid(), "A", tipMinor: -1));
    }
}
