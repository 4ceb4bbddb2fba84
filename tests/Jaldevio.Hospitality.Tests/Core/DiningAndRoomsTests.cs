/*
 * Exercises the dine-in order rules and two room helpers. Each order test starts from Table and
 * then drives discounts, comps, voids, sends, part settlement and quantity changes. It asserts the
 * Ok flag or the exact Problem text the till shows. The last tests cover a rate plan priced above
 * the catalogue and the expansion of typed room numbers.
 */
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Rooms;

namespace Jaldevio.Hospitality.Tests.Core;

public class DiningAndRoomsTests
{
    /// <summary>
    /// Builds a dine-in order with one soup line priced at 100 for the kitchen. Open reports an
    /// error rather than throwing, so the error is asserted null before the line is added.
    /// </summary>
    static Order Table()
    {
        var (order, error) = Order.Open(Guid.NewGuid(), 1, OrderKind.DineIn, Guid.NewGuid(), "T1", 2, Guid.NewGuid(), "Ann", DateTimeOffset.UnixEpoch);
        Assert.Null(error);
        Assert.True(order.Add(SaleTests.Item("Soup", 100m), 1, Station.Kitchen, DateTimeOffset.UnixEpoch).Ok);
        return order;
    }

    [Fact]
    public void Discount_above_the_threshold_and_a_comp_need_an_approver()
    {
        var order = Table();
        var line = order.Lines[0].LineId;
        var boss = Guid.NewGuid();
        // A line can take 5% without an approver. 6% is refused until an approver id is passed.
        Assert.True(order.SetDiscount(line, 5m, null).Ok);
        Assert.Equal("A discount above 5% needs a supervisor or manager.", order.SetDiscount(line, 6m, null).Problem);
        Assert.True(order.SetDiscount(line, 6m, boss).Ok);
        // The comp reason is checked before the approver. Once the comp is granted the whole line
        // is free, so this single-line order totals zero.
        Assert.Equal("Choose why the item is on the house.", order.Comp(line, "", boss).Problem);
        Assert.Equal("Putting an item on the house needs a supervisor or manager.", order.Comp(line, "birthday", null).Problem);
        Assert.True(order.Comp(line, "birthday", boss).Ok);
        Assert.Equal(0, order.Totals().TotalMinor);
    }

    [Fact]
    public void Only_a_sent_unpaid_line_is_voided_with_reason_and_approver()
    {
        var order = Table();
        var line = order.Lines[0].LineId;
        var boss = Guid.NewGuid();
        // A void needs the line to have been sent, and Send returns the lines it sent, one here.
        // After that a blank reason is refused before a missing approver, and a second void of the
        // same line is refused too.
        Assert.Equal("That item has not been sent yet. Just remove it.", order.Void(line, "cold", boss).Problem);
        Assert.Single(order.Send(DateTimeOffset.UnixEpoch));
        Assert.Equal("Choose why the item is being voided.", order.Void(line, " ", boss).Problem);
        Assert.Equal("Voiding a sent item needs a supervisor or manager.", order.Void(line, "cold", null).Problem);
        Assert.True(order.Void(line, "cold", boss).Ok);
        Assert.Equal("That item is already voided.", order.Void(line, "cold", boss).Problem);
        Assert.Empty(order.Owing);
    }

    [Fact]
    public void Part_settled_order_stays_on_the_floor()
    {
        var order = Table();
        order.Add(SaleTests.Item("Tea", 20m), 1, Station.Bar, DateTimeOffset.UnixEpoch);
        order.Send(DateTimeOffset.UnixEpoch);
        // Settle pays only the listed lines, so the order stays open while any line is unpaid.
        Assert.True(order.Settle([order.Lines[0].LineId], Guid.NewGuid()).Ok);
        Assert.Equal(OrderStatus.Open, order.Status);
        Assert.True(order.Settle([order.Lines[1].LineId], Guid.NewGuid()).Ok);
        Assert.Equal(OrderStatus.Settled, order.Status);
    }

    [Fact]
    public void Voiding_or_removing_the_last_unpaid_line_of_a_part_paid_order_settles_it()
    {
        var order = Table();
        order.Add(SaleTests.Item("Tea", 20m), 1, Station.Bar, DateTimeOffset.UnixEpoch);
        order.Send(DateTimeOffset.UnixEpoch);
        Assert.True(order.Settle([order.Lines[0].LineId], Guid.NewGuid()).Ok);
        // Voiding the only unpaid line leaves nothing to pay, so the order moves to Settled
        // without another Settle call.
        Assert.True(order.Void(order.Lines[1].LineId, "spilt", Guid.NewGuid()).Ok);
        Assert.Equal(OrderStatus.Settled, order.Status);

        var added = Table();
        added.Send(DateTimeOffset.UnixEpoch);
        added.Add(SaleTests.Item("Tea", 20m), 1, Station.Bar, DateTimeOffset.UnixEpoch);
        Assert.True(added.Settle([added.Lines[0].LineId], Guid.NewGuid()).Ok);
        // The same happens when a line added after the send is removed by setting its quantity to
        // zero.
        Assert.True(added.SetQuantity(added.Lines[1].LineId, 0).Ok);
        Assert.Equal(OrderStatus.Settled, added.Status);
    }

    [Fact]
    public void A_rate_plan_above_the_catalogue_price_charges_the_price()
    {
        // The catalogue price of 1,000 is 100,000 minor, two decimal places. A plan at 120,000
        // minor is capped at that price, and no discount is recorded.
        var plan = new RatePlan(Guid.NewGuid(), Guid.NewGuid(), "Rack", 120_000, null, null);
        var (rate, _) = RateRules.For(SaleTests.Item("Room night", 1_000m), plan, new DateOnly(2026, 3, 10));
        Assert.Equal((100_000L, 0L), (rate.UnitPriceMinor, rate.DiscountMinor));
    }

    /// <summary>
    /// Items may be separated by commas or semicolons, and leading zeros keep their width across a
    /// range. Duplicates are found regardless of case, and a range may hold at most 300 rooms.
    /// Whenever there is a problem, the list comes back empty.
    /// </summary>
    [Theory]
    [InlineData("101-103, 105", "101,102,103,105", null)]
    [InlineData("0098-0100; A1", "0098,0099,0100,A1", null)]
    [InlineData("110-101", "", "\"110-101\" runs backwards. Write the smaller number first.")]
    [InlineData("1-301", "", "A range can have up to 300 rooms. Add the rest in a second step.")]
    [InlineData("a1, A1", "", "Room a1 is in the list twice.")]
    [InlineData(" , ", "", "Type a room number, a list (101, 102) or a range (101-110).")]
    public void Room_number_ranges(string text, string numbers, string? message)
    {
        var (list, problem) = RoomNumbers.Expand(text);
        Assert.Equal(numbers, string.Join(",", list));
        Assert.Equal(message, problem);
    }
}
