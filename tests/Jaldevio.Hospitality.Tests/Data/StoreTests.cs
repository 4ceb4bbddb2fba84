/*
 * Integration tests that each use a fresh TestDatabase and reach its stores through till.Get,
 * checking what each store saves and returns. One test registers, finds and revokes a hub station.
 * One follows a kitchen ticket from a sent order until it is done. One applies two catalogue
 * snapshots and checks that the item missing from the second is removed along with its barcode.
 */
using Jaldevio.Contracts.Application;
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Tests.Core;
using Jaldevio.Hospitality.Tests.Support;

namespace Jaldevio.Hospitality.Tests.Data;

public class StoreTests
{
    [Fact]
    public async Task Station_is_registered_found_and_revoked_keeping_its_secret()
    {
        using var till = new TestDatabase();
        var registry = till.Get<IStationRegistry>();
        var station = new HubStation(Guid.NewGuid(), "Bar tablet", DateTimeOffset.UnixEpoch, null, false);
        await registry.AddAsync(station, "p:secret", default);
        // The stored secret comes back unchanged beside the station, and the pair is compared by
        // value as a tuple.
        Assert.Equal((station, "p:secret"), await registry.FindAsync(station.StationId, default));

        await registry.RevokeAsync(station.StationId, default);
        // Revoking only sets Revoked. The secret is still returned, and ListAsync still includes
        // the revoked station.
        Assert.Equal((station with { Revoked = true }, "p:secret"), await registry.FindAsync(station.StationId, default));
        Assert.Equal([station with { Revoked = true }], await registry.ListAsync(default));
        // An id that was never registered gives null instead of throwing.
        Assert.Null(await registry.FindAsync(Guid.NewGuid(), default));
    }

    [Fact]
    public async Task Kitchen_screen_shows_a_ticket_until_it_is_done()
    {
        using var till = new TestDatabase();
        var (order, _) = Order.Open(Guid.NewGuid(), 1, OrderKind.DineIn, Guid.NewGuid(), "T1", 2, Guid.NewGuid(), "Ann", DateTimeOffset.UnixEpoch);
        order.Add(SaleTests.Item("Soup", 100m), 1, Station.Kitchen, DateTimeOffset.UnixEpoch);
        var orders = till.Get<IOrderStore>();
        await orders.CreateAsync(order, default);
        // Send yields exactly one ticket for the single kitchen line. SaveAsync stores it with
        // version 1 so the ticket store can show it.
        var ticket = Assert.Single(order.Send(DateTimeOffset.UnixEpoch));
        await orders.SaveAsync(order, 1, [ticket], default);

        var tickets = till.Get<ITicketStore>();
        // Reads the status of the only active kitchen ticket, or null once none is active.
        async Task<TicketStatus?> Shown() => (await tickets.ActiveAsync(Station.Kitchen, default)).SingleOrDefault()?.Status;
        Assert.Equal(TicketStatus.New, await Shown());
        await tickets.SetStatusAsync(ticket.TicketId, TicketStatus.Ready, DateTimeOffset.UnixEpoch, default);
        Assert.Equal(TicketStatus.Ready, await Shown());
        await tickets.SetStatusAsync(ticket.TicketId, TicketStatus.Done, DateTimeOffset.UnixEpoch, default);
        // Done takes the ticket off the active list, while Ready keeps it there.
        Assert.Null(await Shown());
    }

    [Fact]
    public async Task Catalogue_snapshot_drops_the_items_it_no_longer_names_with_their_barcodes()
    {
        using var till = new TestDatabase();
        var catalogue = till.Get<ICatalogueStore>();
        CatalogueItemDto Item(string name, string barcode) =>
            new(Guid.NewGuid(), name, name, [barcode], false, true, "each", "each", 1, 10m, TaxClassification.Standard, "{}");
        var (tea, soda) = (Item("Tea", "111"), Item("Soda", "222"));
        await catalogue.ApplyAsync(new(1, true, [new(1, tea.ItemId, "upsert", tea), new(1, soda.ItemId, "upsert", soda)], ""), default);

        // Snapshot 2 names only tea, so soda is dropped: Removed is 1, barcode 222 finds nothing,
        // and 111 still finds Tea.
        var result = await catalogue.ApplyAsync(new(2, true, [new(2, tea.ItemId, "upsert", tea)], ""), default);
        Assert.Equal(1, result.Removed);
        Assert.Null(await catalogue.FindByBarcodeAsync("222", default));
        Assert.Equal("Tea", (await catalogue.FindByBarcodeAsync("111", default))?.Name);
    }
}
