/*
 * Tests the shift summary, the close request sent to the office, and the checks made before
 * closing. Sale builds a one-line sale whose sequence is the last digit of its receipt number and
 * whose VAT comes from TaxRules. The shared shift opened with a 50,000 float.
 */
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;

namespace Jaldevio.Hospitality.Tests.Core;

public class ShiftTests
{
    static readonly ShiftRecord Shift = new("S-1", 1, new DateOnly(2026, 12, 1), DateTimeOffset.UnixEpoch, Guid.NewGuid(), "Ann", 50_000);

    /// <summary>
    /// The sequence is parsed from the final character, so a receipt number here must end in a
    /// digit.
    /// </summary>
    static SaleRecord Sale(string no, long total, long change, params SalePaymentRecord[] pays) =>
        new(Guid.NewGuid(), no, long.Parse(no[^1..]), DateTimeOffset.UnixEpoch, Guid.NewGuid(), "Ann",
            [new SaleLineRecord(Guid.NewGuid(), Guid.Empty, "Soda", "S", "each", total, 1, TaxClassification.Standard, 0, 0, total, TaxRules.VatIncluded(total, TaxClassification.Standard), null)],
            new SaleTotals(1, 1, total, 0, TaxRules.VatIncluded(total, TaxClassification.Standard), 0, total, []), pays, change, 0);

    [Fact]
    public void X_Z_summary_and_close_request()
    {
        var sales = new[]
        {
            Sale("001-000002", 11_800, 200, new SalePaymentRecord(PaymentMethod.Cash, 12_000, null!, null!)),
            Sale("001-000001", 23_600, 0, new SalePaymentRecord(PaymentMethod.MobileMoney, 20_000, "Airtel", "X1"),
                new SalePaymentRecord(PaymentMethod.Card, 3_600, null!, "C1")),
        };
        var moves = new[]
        {
            new CashMovementRecord("S-1", 1, "expense", 1_000, "fuel", DateTimeOffset.UnixEpoch, Guid.Empty),
            new CashMovementRecord("S-1", 2, "other_income", 500, "", DateTimeOffset.UnixEpoch, Guid.Empty),
        };
        var summary = ShiftMath.Summarise(Shift, sales, moves);
        // Gross is 11,800 + 23,600 = 35,400. Cash takings are the 11,800 kept, not the 12,000
        // tendered, because 200 went back as change. Mobile money is also totalled under its
        // provider.
        Assert.Equal((35_400, 11_800, 20_000, 20_000, 3_600), (summary.GrossMinor, summary.CashTakingsMinor, summary.MobileTakingsMinor, summary.AirtelMinor, summary.CardTakingsMinor));
        // Expected cash is the float plus cash takings plus other income, less expenses.
        Assert.Equal(50_000 + 11_800 + 500 - 1_000, summary.ExpectedCashMinor);

        var device = new DeviceInfo(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Till 1", Guid.NewGuid(), "Main", "pc", "001", "http://x", default);
        var close = CloseBuilder.Build(device, Shift, sales, moves, 61_000, DateTimeOffset.UnixEpoch.AddHours(8));
        Assert.Equal(("hospitality", device.OutletId, "S-1"), (close.AppCode, close.OutletId, close.ShiftId));
        // Tender totals are in major units, so 11,800 minor shows as 118.
        Assert.Equal(["cash:118", "mobile_money:200", "card:36"], close.Tenders.Select(t => $"{t.Method}:{t.Takings:0}"));
        // First and last receipt come out in number order even though the sales were passed newest
        // first.
        Assert.Equal(("001-000001", "001-000002", 2), (close.Control!.FirstReceipt, close.Control.LastReceipt, close.Control.ReceiptCount));
        Assert.Equal(610m, close.Cash!.CountedCash);
        Assert.Equal(354m, close.Sales.Sum(l => l.LineTotal));

        // Problem returns null when the close may go ahead, and a counted cash of zero is allowed.
        Assert.Null(CloseBuilder.Problem(Shift, sales, moves, 0));
        Assert.Equal("The counted cash cannot be negative.", CloseBuilder.Problem(Shift, sales, moves, -1));
        Assert.Equal("This shift is already closed.", CloseBuilder.Problem(Shift with { ClosedAt = DateTimeOffset.UnixEpoch }, sales, moves, 0));
    }

    [Fact]
    public void Tips_and_refunds_move_the_expected_cash()
    {
        // The 11,000 cash covers the 10,000 sale plus a 1,000 cash tip.
        var tipped = Sale("001-000001", 10_000, 0, new SalePaymentRecord(PaymentMethod.Cash, 11_000, null!, null!)) with { TipCashMinor = 1_000 };
        var refund = new ReturnRecord(Guid.NewGuid(), "R1", 1, default, Guid.Empty, "", Guid.Empty, "", "S-1", tipped.SaleId, "001-000001", 0,
            "Other", PaymentMethod.Cash, null, null, [new ReturnLineRecord(Guid.Empty, Guid.Empty, "Soda", "S", "each", 4_000, 1, TaxClassification.Standard, 0, 4_000, 610)], 0);
        // The 4,000 cash refund lowers the expected cash and brings net sales down to 6,000. The
        // tip adds to the expected cash but not to net sales.
        var s = ShiftMath.Summarise(Shift, [tipped], [], [refund]);
        Assert.Equal((10_000, 1_000, 4_000), (s.CashTakingsMinor, s.TipCashMinor, s.CashRefundsMinor));
        Assert.Equal(50_000 + 10_000 + 1_000 - 4_000, s.ExpectedCashMinor);
        Assert.Equal(6_000, s.NetSalesMinor);
    }
}
