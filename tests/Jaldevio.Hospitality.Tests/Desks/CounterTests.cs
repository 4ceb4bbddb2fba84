/*
 * Tests the counter path: cash and card sales, voiding, reprinting, part returns and closing a
 * shift, each on its own TestDatabase with an open shift. SellAsync builds a two-soda cart into a
 * draft with SaleBuilder and saves it through ISaleStore. Return builds a return of the first sale
 * line with ReturnRules. The close test reads what the shift holds, checks it and builds the close
 * request, queues it as an outbox entry passed to CloseAsync, then checks the summary, the report
 * and the queued payload.
 */
using System.Text.Json;
using Jaldevio.Contracts.Application;
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Outbox;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;
using Jaldevio.Hospitality.Sync;
using Jaldevio.Hospitality.Tests.Support;
using static Jaldevio.Hospitality.Tests.Support.Till;

namespace Jaldevio.Hospitality.Tests.Desks;

public class CounterTests
{
    /// <summary>Two sodas at 200.00 sold in the open shift, for cash unless told, saved as the till saves a sale.</summary>
    static async Task<SaleRecord> SellAsync(TestDatabase till, ShiftRecord shift, long cashMinor = 50_000, PaymentMethod method = PaymentMethod.Cash)
    {
        var cart = new Cart();
        // Add reports success in Ok, so the test stops here if the cart refuses the item.
        Assert.True(cart.Add(await till.ItemAsync("Soda", 200m), 2).Ok);
        // Amounts are in minor units: 2 × 200.00 is 40_000, so the default tender of 50_000 leaves
        // 10_000 change.
        var draft = SaleBuilder.Build(cart, [new PaymentEntry(method, cashMinor)], Guid.NewGuid(),
            till.Get<TimeProvider>().GetUtcNow(), Ann.Id, Ann.Name, shift.ShiftId);
        return await till.Get<ISaleStore>().SaveAsync(draft!, default);
    }

    /// <summary>
    /// Returns quantity units of the first line only, refunded in cash and approved by Boss. The
    /// earlier argument holds the returns already saved for the sale, and ReturnRules counts them
    /// against what was sold.
    /// </summary>
    static ReturnBuildResult Return(SaleRecord sale, IReadOnlyCollection<ReturnRecord> earlier, decimal quantity, ShiftRecord shift) =>
        ReturnRules.Build(sale, earlier, [new ReturnPick(sale.Lines[0].LineId, quantity)], "Quality problem", PaymentMethod.Cash,
            null, null, Ann.Id, Ann.Name, Boss, "Mary", shift.ShiftId, DateTimeOffset.UtcNow, Guid.CreateVersion7());

    [Fact]
    public async Task A_sale_is_saved_found_voided_with_a_reason_and_reprinted_as_a_copy()
    {
        using var till = new TestDatabase();
        var shift = await till.ShiftAsync();
        var sales = till.Get<ISaleStore>();

        var sale = await SellAsync(till, shift);
        Assert.Equal((40_000, 10_000), (sale.Totals.TotalMinor, sale.ChangeMinor));
        Assert.Equal(sale.ReceiptNo, Assert.Single(await sales.SearchAsync(sale.ReceiptNo, 0, 10)).ReceiptNo);
        Assert.Equal(sale.SaleId, (await sales.GetAsync(sale.ReceiptNo))!.SaleId);

        // A null Problem means the sale may be voided in this shift. After the void, the same
        // check gives the already-voided message.
        Assert.Null(VoidRules.Problem(sale, shift.ShiftId));
        var voided = await sales.VoidAsync(sale.SaleId, VoidRules.Reason("Entered twice by mistake", null)!, Boss, Ann.Name, DateTimeOffset.UtcNow);
        Assert.True(voided.IsVoided);
        Assert.Equal("This sale has already been voided.", VoidRules.Problem((await sales.GetAsync(sale.ReceiptNo))!, shift.ShiftId));
        Assert.Equal(sale.SaleId, Assert.Single(await sales.VoidedForShiftAsync(shift.ShiftId)).SaleId);

        // Only the reprint layout carries COPY, not the normal layout.
        var copy = await till.Get<ReceiptPrinting>().LayoutAsync(voided, "Till 1", reprint: true);
        Assert.Contains(copy, l => l.Text.Contains("COPY"));
        Assert.DoesNotContain(await till.Get<ReceiptPrinting>().LayoutAsync(voided, "Till 1"), l => l.Text.Contains("COPY"));
        await sales.MarkPrintedAsync(sale.SaleId);
        // After one MarkPrintedAsync call, PrintCount reads 1.
        Assert.Equal(1, (await sales.GetAsync(sale.ReceiptNo))!.PrintCount);
    }

    [Fact]
    public async Task Part_of_a_sale_is_returned_for_cash_and_no_more_than_was_sold()
    {
        using var till = new TestDatabase();
        var shift = await till.ShiftAsync();
        var sale = await SellAsync(till, shift);
        var returns = till.Get<IReturnStore>();

        var one = Return(sale, [], 1m, shift);
        var saved = await returns.SaveAsync(one.Draft!);
        // Returning one soda refunds 20_000, half of the 40_000 sale.
        Assert.Equal((20_000, PaymentMethod.Cash), (saved.TotalMinor, saved.RefundMethod));

        var earlier = await returns.ForSaleAsync(sale.SaleId);
        // With the saved return passed as earlier, only 1 of the 2 sodas can still be returned, so
        // asking for 2 gives this message.
        Assert.Equal("Soda: type a quantity up to 1 (at most 3 decimal places).", Return(sale, earlier, 2m, shift).Problem);
        var stale = Return(sale, [], 2m, shift);               // built before the first return was saved
        // The store checks again when saving. This draft was built with no earlier returns, and
        // saving it would bring back 3 sodas out of 2 sold, so it throws and only one return stays
        // saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => returns.SaveAsync(stale.Draft!));
        Assert.Single(await returns.ForShiftAsync(shift.ShiftId));
    }

    [Fact]
    public async Task Shift_closes_on_its_sales_returns_and_cash_and_queues_the_close()
    {
        using var till = new TestDatabase();
        var shift = await till.ShiftAsync(floatMinor: 100_000);
        var (shifts, sales, returns) = (till.Get<IShiftStore>(), till.Get<ISaleStore>(), till.Get<IReturnStore>());
        var now = DateTimeOffset.UtcNow;
        await shifts.AddMovementAsync(shift.ShiftId, "other_income", 5_000, "donation", now, Ann.Id);
        await shifts.AddMovementAsync(shift.ShiftId, "expense", 2_000, "fuel", now, Ann.Id);
        var sale = await SellAsync(till, shift);
        await SellAsync(till, shift, 40_000, PaymentMethod.Card);
        await returns.SaveAsync(Return(sale, [], 1m, shift).Draft!);

        // As the shift screen closes it: read what the shift holds, build the request, close with it.
        var (sold, moves, back, voided) = (await sales.SalesForShiftAsync(shift.ShiftId), await shifts.MovementsAsync(shift.ShiftId),
            await returns.ForShiftAsync(shift.ShiftId), await sales.VoidedForShiftAsync(shift.ShiftId));
        // The counted cash of 123_000 equals the expected cash, so CloseBuilder finds no problem.
        Assert.Null(CloseBuilder.Problem(shift, sold, moves, 123_000));
        var request = CloseBuilder.Build((await till.Get<IDeviceStore>().GetAsync())!, shift, sold, moves, 123_000, now, back, voided);
        // The request is serialised with BooksApi.Json, the same options used to read it back
        // below. It is queued as Pending under the kind pos-close, keyed by the shift id.
        var entry = new OutboxEntry(Guid.NewGuid(), "pos-close", shift.ShiftId, JsonSerializer.Serialize(request, BooksApi.Json),
            OutboxStatus.Pending, now, 0, now, null, null, now);
        var closed = await shifts.CloseAsync(shift.ShiftId, Ann.Id, Ann.Name, 123_000, now, entry);

        var summary = ShiftMath.Summarise(closed, sold, moves, back, voided);
        Assert.Equal((2, 80_000, 1, 20_000), (summary.SaleCount, summary.GrossMinor, summary.ReturnCount, summary.CashRefundsMinor));
        // Expected cash = float 100_000 + cash sale 40_000 − cash refund 20_000 + income 5_000 −
        // expense 2_000 = 123_000. The card sale counts in the gross but not in the drawer.
        Assert.Equal(100_000 + 40_000 - 20_000 + 5_000 - 2_000, summary.ExpectedCashMinor);
        var report = await till.Get<ReceiptPrinting>().LayoutShiftReportAsync(closed, summary, 123_000, "Till 1");
        Assert.Contains(report, l => l.Text.StartsWith("Card") && l.Text.EndsWith(MoneyText.Format(40_000)));
        Assert.Null(await shifts.GetOpenAsync());
        var queued = Assert.Single(await till.Get<IOutboxStore>().ListAsync(10));
        // Closing leaves no open shift and exactly one pending outbox entry.
        Assert.Equal(("pos-close", shift.ShiftId, 1), (queued.Kind, queued.Key, await till.Get<IOutboxStore>().CountPendingAsync(default)));
        var sent = JsonSerializer.Deserialize<PosCloseRequest>(queued.PayloadJson, BooksApi.Json)!;
        // CountedCash is sent in major units, so 123_000 minor becomes 1230.
        Assert.Equal((shift.ShiftId, 1230m, 1), (sent.ShiftId, sent.Cash!.CountedCash, sent.Returns.Count));
    }
}
