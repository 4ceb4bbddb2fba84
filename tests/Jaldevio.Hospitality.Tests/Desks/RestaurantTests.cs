/*
 * Tests the dining desk on a floor with one section and tables T1 and T2, where soup goes to the
 * kitchen and beer to the bar. FloorAsync sets up the floor and menu through DiningSetup.
 * SentAsync then opens a dine-in order on T1, adds one soup and two beers, and sends it;
 * RoomsTests reuses it to charge a table to a room. Each test drives DiningDesk, the ticket store
 * or the settings from that state: billing and settling, ticket progress, part settling, voids and
 * comps, moving tables, tabs and the service charge.
 */
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Tests.Support;
using static Jaldevio.Hospitality.Tests.Support.Till;

namespace Jaldevio.Hospitality.Tests.Desks;

public class RestaurantTests
{
    /// <summary>A section with tables T1 and T2, soup for the kitchen and beer routed to the bar.</summary>
    static async Task<(Guid T1, Guid T2, CatalogueEntry Soup, CatalogueEntry Beer)> FloorAsync(TestDatabase till)
    {
        var setup = till.Get<DiningSetup>();
        // A null answer means the save passed, and the same holds for each Save call below.
        Assert.Null(await setup.SaveSectionAsync(null, "Terrace", 1));
        // The section id is read back through LoadAsync because the save returns only a problem
        // text or null.
        var section = Assert.Single((await setup.LoadAsync()).Sections).SectionId;
        Assert.Null(await setup.SaveTableAsync(null, section, "T1", 4));
        Assert.Null(await setup.SaveTableAsync(null, section, "T2", 2));
        var tables = (await setup.LoadAsync()).Tables;
        var (soup, beer) = (await till.ItemAsync("Soup", 100m), await till.ItemAsync("Beer", 50m));
        // Only beer is routed to the bar. Soup keeps its default station, which the tests later
        // find on the kitchen screen.
        await setup.SetStationAsync([beer.ItemId], Station.Bar);
        Assert.Equal(Station.Bar, Assert.Single(await setup.MenuAsync("Beer", 10)).Station);
        // Tables are taken in load order, and the tests rely on the first one being T1.
        return (tables[0].TableId, tables[1].TableId, soup, beer);
    }

    /// <summary>T1 with a soup and a beer, sent.</summary>
    internal static async Task<(Order Order, CatalogueEntry Soup, CatalogueEntry Beer, Guid T2)> SentAsync(TestDatabase till)
    {
        var (t1, t2, soup, beer) = await FloorAsync(till);
        var desk = till.Get<DiningDesk>();
        var order = (await desk.OpenAsync(OrderKind.DineIn, t1, null!, 2, Ann)).Order!;
        // Soup 1 × 100.00 plus beer 2 × 50.00 makes the 20_000 total that later tests expect.
        Assert.True((await desk.AddAsync(order.OrderId, soup, 1m, 1, null!, 0)).Ok);
        Assert.True((await desk.AddAsync(order.OrderId, beer, 2m, 1, null!, 0)).Ok);
        // Sending puts the soup on a kitchen ticket and the beer on a bar ticket.
        var sent = await desk.SendAsync(order.OrderId);
        Assert.True(sent.Ok, sent.Problem);
        return (sent.Order!, soup, beer, t2);
    }

    [Fact]
    public async Task Table_is_opened_sent_billed_and_settled_in_cash_with_change_and_a_tip()
    {
        using var till = new TestDatabase();
        var shift = await till.ShiftAsync();
        var (order, _, _, _) = await SentAsync(till);
        var tickets = till.Get<ITicketStore>();
        Assert.Equal(["Soup"], (await tickets.ActiveAsync(Station.Kitchen)).SelectMany(t => t.Ticket.Lines).Select(l => l.Name));
        Assert.Equal(["Beer"], (await tickets.ActiveAsync(Station.Bar)).SelectMany(t => t.Ticket.Lines).Select(l => l.Name));

        var desk = till.Get<DiningDesk>();
        // Requesting the bill moves the order to Billed, and the board then shows T1 as Billed.
        Assert.Equal(OrderStatus.Billed, (await desk.RequestBillAsync(order.OrderId)).Order!.Status);
        Assert.Equal(TableState.Billed, (await desk.BoardAsync(default)).Tables.Single(t => t.Table.Name == "T1").State);
        // With a 1_000 tip and 30_000 cash against the 20_000 bill, change is 30_000 − 20_000 −
        // 1_000 = 9_000. Passing null for the lines settles the whole order, after which T1 is
        // Free again.
        var outcome = await desk.SettleAsync(order.OrderId, null!, ServiceChargePolicy.None, 1_000,
            [new PaymentEntry(PaymentMethod.Cash, 30_000)], shift.ShiftId, 0, Ann, default);

        Assert.True(outcome.Ok, outcome.Problem);
        var sale = await till.Get<ISaleStore>().GetAsync(outcome.Sale!.ReceiptNo);
        Assert.Equal((20_000, 1_000, 9_000), (sale!.Totals.TotalMinor, sale.TipMinor, sale.ChangeMinor));
        Assert.Equal(TableState.Free, (await desk.BoardAsync(default)).Tables.Single(t => t.Table.Name == "T1").State);
    }

    [Fact]
    public async Task The_kitchen_screen_marks_a_sent_ticket_ready_then_done()
    {
        using var till = new TestDatabase();
        await SentAsync(till);
        var tickets = till.Get<ITicketStore>();
        var beer = (await tickets.ActiveAsync(null)).Single(t => t.Ticket.Station == Station.Bar).Ticket.TicketId;

        await tickets.SetStatusAsync(beer, TicketStatus.Ready, DateTimeOffset.UtcNow);
        // Sorted by station, the kitchen ticket comes first and is still New, while the bar ticket
        // is Ready.
        Assert.Equal([TicketStatus.New, TicketStatus.Ready], (await tickets.ActiveAsync(null)).OrderBy(t => t.Ticket.Station).Select(t => t.Status));
        await tickets.SetStatusAsync(beer, TicketStatus.Done, DateTimeOffset.UtcNow);

        // Done takes the bar ticket off the screens, leaving only the kitchen one.
        Assert.Equal(Station.Kitchen, Assert.Single(await tickets.ActiveAsync(null)).Ticket.Station);
    }

    [Fact]
    public async Task Only_the_chosen_lines_are_settled_and_the_rest_stays_owing()
    {
        using var till = new TestDatabase();
        var shift = await till.ShiftAsync();
        var (order, _, _, _) = await SentAsync(till);
        var desk = till.Get<DiningDesk>();
        var beer = order.Lines.Single(l => l.Name == "Beer").LineId;

        // Only the beer line is settled: 2 × 50.00 is exactly the 10_000 paid. The order stays
        // Open with the soup still owing.
        var outcome = await desk.SettleAsync(order.OrderId, [beer], ServiceChargePolicy.None, 0,
            [new PaymentEntry(PaymentMethod.Cash, 10_000)], shift.ShiftId, 0, Ann, default);

        Assert.True(outcome.Ok, outcome.Problem);
        Assert.Equal(["Beer"], outcome.Sale!.Lines.Select(l => l.Name));
        var left = (await desk.GetAsync(order.OrderId)).Order!;
        Assert.Equal((OrderStatus.Open, "Soup"), (left.Status, Assert.Single(left.Owing).Name));
    }

    [Fact]
    public async Task Voiding_a_sent_line_and_comping_a_line_need_an_approver()
    {
        using var till = new TestDatabase();
        var (order, _, _, _) = await SentAsync(till);
        var desk = till.Get<DiningDesk>();
        var (soup, beer) = (order.Lines.Single(l => l.Name == "Soup").LineId, order.Lines.Single(l => l.Name == "Beer").LineId);

        // Without an approver the void is refused. With Boss it succeeds, and because the soup was
        // already sent it issues a Cancel ticket to the kitchen.
        Assert.False((await desk.VoidAsync(order.OrderId, soup, "cold", null)).Ok);
        var voided = await desk.VoidAsync(order.OrderId, soup, "cold", Boss);
        Assert.True(voided.Ok, voided.Problem);
        Assert.Equal(TicketKind.Cancel, Assert.Single(voided.Tickets!).Kind);
        Assert.Contains((await till.Get<ITicketStore>().ActiveAsync(Station.Kitchen)), t => t.Ticket.Kind == TicketKind.Cancel);

        Assert.False((await desk.CompAsync(order.OrderId, beer, "birthday", null)).Ok);
        Assert.True((await desk.CompAsync(order.OrderId, beer, "birthday", Boss)).Ok);
        // The soup is voided and the beer comped, so nothing is left to pay.
        Assert.Equal(0, (await desk.GetAsync(order.OrderId)).Order!.Totals().TotalMinor);
    }

    [Fact]
    public async Task An_order_moves_to_a_free_table()
    {
        using var till = new TestDatabase();
        var (order, _, _, t2) = await SentAsync(till);
        var desk = till.Get<DiningDesk>();

        // Moving the order frees T1 and marks T2 Occupied with the same order.
        var moved = await desk.MoveToTableAsync(order.OrderId, t2);

        Assert.True(moved.Ok, moved.Problem);
        var board = await desk.BoardAsync(default);
        Assert.Equal((TableState.Free, TableState.Occupied), (board.Tables.Single(t => t.Table.Name == "T1").State, board.Tables.Single(t => t.Table.Name == "T2").State));
        Assert.Equal(order.OrderId, board.Tables.Single(t => t.Table.Name == "T2").Order!.OrderId);
    }

    [Fact]
    public async Task A_bar_tab_and_a_takeaway_are_shown_beside_the_tables()
    {
        using var till = new TestDatabase();
        var desk = till.Get<DiningDesk>();
        var tea = await till.ItemAsync("Tea", 2m);
        foreach (var (kind, label) in new[] { (OrderKind.BarTab, "Joe"), (OrderKind.Takeaway, "Mary") })
        {
            // These orders have no table, only a label, so the board shows them under Tabs.
            var opened = await desk.OpenAsync(kind, null, label, 0, Ann);
            Assert.True(opened.Ok, opened.Problem);
            Assert.True((await desk.AddAsync(opened.Order!.OrderId, tea, 1m, 1, null!, 0)).Ok);
        }

        Assert.Equal(["Joe", "Mary"], (await desk.BoardAsync(default)).Tabs.Select(t => t.Label));
    }

    [Fact]
    public async Task The_service_charge_goes_on_the_bill_as_staff_money()
    {
        using var till = new TestDatabase();
        var shift = await till.ShiftAsync();
        var settings = till.Get<DiningSettings>();
        // A policy of 10 adds 2_000 to the 20_000 bill, so 22_000 is payable.
        Assert.Null(await settings.SaveServiceChargeAsync(new ServiceChargePolicy(10)));
        var (order, _, _, _) = await SentAsync(till);
        var policy = await settings.GetServiceChargeAsync();

        var bill = Billing.Quote(order.Owing, policy, 0);
        Assert.Equal((20_000, 2_000, 22_000), (bill.Goods.TotalMinor, bill.ServiceChargeMinor, bill.PayableMinor));
        var outcome = await till.Get<DiningDesk>().SettleAsync(order.OrderId, null!, policy, 0,
            [new PaymentEntry(PaymentMethod.Cash, 22_000)], shift.ShiftId, 0, Ann, default);
        // The sale keeps the goods total at 20_000 and books the 2_000 service charge as
        // TipCashMinor.
        Assert.Equal((20_000, 2_000), (outcome.Sale!.Totals.TotalMinor, outcome.Sale.TipCashMinor));
    }
}
