/*
 * Tests the return rules against a sale of three sodas at 1,000 each with 10% off, so 2,700 was
 * paid. Return builds a one-line return with fixed cashier, approver and shift values. Earlier
 * returns are passed in as stored records, and the remaining quantity and refund share follow from
 * them.
 */
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Tests.Core;

public class ReturnRulesTests
{
    static readonly Guid Boss = Guid.NewGuid();

    static SaleRecord Sale(params SalePaymentRecord[] pays)
    {
        // 3 sodas at 1,000 with 10% off: 2,700 paid.
        var line = new SaleLineRecord(Guid.NewGuid(), Guid.NewGuid(), "Soda", "S", "each", 1_000, 3, TaxClassification.Standard, 10, 300, 2_700, 412, Boss);
        return new SaleRecord(Guid.NewGuid(), "001-000001", 1, default, Guid.NewGuid(), "Ann", [line],
            new SaleTotals(1, 3, 3_000, 300, 412, 0, 2_700, []), pays, 0, 0);
    }

    static ReturnBuildResult Return(SaleRecord sale, IReadOnlyCollection<ReturnRecord> earlier, decimal qty,
        PaymentMethod method = PaymentMethod.Cash, string? provider = null, string? reference = null) =>
        ReturnRules.Build(sale, earlier, [new ReturnPick(sale.Lines[0].LineId, qty)], "wrong item", method, provider, reference,
            Guid.NewGuid(), "Ann", Boss, "Boss", "S-1", default, Guid.NewGuid());

    [Fact]
    public void Part_return_refunds_what_was_paid_and_the_last_slice_takes_the_rest()
    {
        var sale = Sale(new SalePaymentRecord(PaymentMethod.Cash, 2_700, null!, null!));
        // Each soda was paid 900 of the 2,700, so returning one refunds 900. The reason comes back
        // capitalised.
        var first = Return(sale, [], 1);
        Assert.Null(first.Problem);
        Assert.Equal(("Wrong item", 900L), (first.Draft!.Reason, first.Draft.TotalMinor));

        // ToRecord turns the draft into a stored return, so Returnable can subtract it: 3 - 1
        // leaves 2, worth the remaining 1,800. Asking for 3 is then refused.
        var earlier = new[] { first.Draft.ToRecord("R1", 1) };
        Assert.Equal(2, ReturnRules.Returnable(sale, earlier)[0].RemainingQuantity);
        Assert.Equal(1_800, Return(sale, earlier, 2).Draft!.TotalMinor);
        Assert.Equal("Soda: type a quantity up to 2 (at most 3 decimal places).", Return(sale, earlier, 3).Problem);
    }

    [Fact]
    public void Refusals_reason_approver_and_mobile_wallet_limit()
    {
        var sale = Sale(new SalePaymentRecord(PaymentMethod.MobileMoney, 1_000, "MTN", "M1"),
                        new SalePaymentRecord(PaymentMethod.Cash, 1_700, null!, null!));
        // An unrecognised reason such as dunno is refused.
        Assert.Equal("Choose why the goods are being returned.",
            ReturnRules.Build(sale, [], [new ReturnPick(sale.Lines[0].LineId, 1)], "dunno", PaymentMethod.Cash, null, null,
                Guid.NewGuid(), "Ann", Boss, "Boss", "S-1", default, Guid.NewGuid()).Problem);
        // Check validates a finished draft again, and an empty approver id counts as none.
        Assert.Equal("A supervisor or manager must approve a return.",
            ReturnRules.Check(sale, [], Return(sale, [], 1).Draft! with { ApprovedBy = Guid.Empty }));
        // Mobile money can refund at most the 1,000 paid that way, and the provider name matches
        // regardless of case. One soda at 900 passes, but two at 1,800 go over.
        Assert.Null(Return(sale, [], 1, PaymentMethod.MobileMoney, "mtn", "refund1").Problem);
        Assert.StartsWith("Mobile money can only be refunded up to",
            Return(sale, [], 2, PaymentMethod.MobileMoney, "MTN", "refund1").Problem);
    }
}
