/*
 * Runs a real HubServer on loopback over its own TestDatabase. IAsyncLifetime starts it before
 * each test and tears it down after. Stations pair with tokens from NewPairingToken and talk over
 * HubChannel. An IOrderStore from AddHubStation must write into the hub's own database. The tests
 * also check refusals: a reused pairing token, a save with a stale version, and a revoked station.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Hub;
using Jaldevio.Hospitality.Tests.Support;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Hospitality.Tests.Hub;

/// <summary>A hub on a free loopback port, over its own database, started as the App's HubHost starts it.</summary>
public sealed class HubTests : IAsyncLifetime
{
    /// <summary>
    /// The database owns the temp folder that also holds the hub certificate, so it is disposed
    /// after the server.
    /// </summary>
    readonly TestDatabase _db = new();
    HubServer _server = null!;

    public async Task InitializeAsync()
    {
        var protector = _db.Get<ISecretProtector>();
        // The certificate file sits in the database's temp folder, is protected with the test
        // protector, and is created on first use.
        var certificate = HubCertificate.LoadOrCreate(Path.Combine(_db.Folder, "hub.pfx"), protector, DateTimeOffset.UtcNow);
        _server = new HubServer(_db.Services, _db.Get<IStationRegistry>(), protector, certificate,
            new HubServerOptions(0), TimeProvider.System, null, audit: null);
        await _server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The server is stopped first because it was built on the database's services.
        await _server.DisposeAsync();
        _db.Dispose();
    }

    static Order NewOrder(int number) =>
        Order.Open(Guid.NewGuid(), number, OrderKind.BarTab, null, "Tab 1", 0, Guid.NewGuid(), "Ann", DateTimeOffset.UtcNow).Order;

    [Fact]
    public async Task A_paired_station_is_greeted_and_its_store_calls_land_in_the_hubs_database()
    {
        // The hub trims the station name, so " Bar till " is greeted back as "Bar till".
        var link = await HubChannel.PairAsync(_server.NewPairingToken("127.0.0.1"), " Bar till ", null, default);
        using var channel = new HubChannel(link);
        Assert.Equal("Bar till", await channel.HelloAsync(default));

        // This IOrderStore is the station's, built only from the channel. The order data lands in
        // the hub's database, which is checked directly below.
        var orders = new ServiceCollection().AddHubStation(channel).BuildServiceProvider().GetRequiredService<IOrderStore>();
        var order = NewOrder(await orders.NextNumberAsync(default));
        await orders.CreateAsync(order, default);
        // CreateAsync leaves the order at version 1, and saving with expected version 1 returns
        // the new version, 2.
        Assert.Equal(2, await orders.SaveAsync(order, 1, [], default));

        // Reading straight from the hub's own store confirms that the number, label and version 2
        // were written there.
        var stored = await _db.Get<IOrderStore>().GetAsync(order.OrderId, default);
        Assert.Equal((order.Number, "Tab 1", 2L), (stored!.Item.Number, stored.Item.Label, stored.Version));
        // Reading back through the channel returns the same order.
        Assert.Equal(order.OrderId, (await orders.GetAsync(order.OrderId, default))!.Item.OrderId);
    }

    [Fact]
    public async Task A_used_code_a_revoked_station_and_a_stale_save_are_refused()
    {
        var token = _server.NewPairingToken("127.0.0.1");
        var link = await HubChannel.PairAsync(token, "Bar till", null, default);
        // A pairing token works once, so a second station presenting it is rejected.
        await Assert.ThrowsAsync<HubRejectedException>(() => HubChannel.PairAsync(token, "Second till", null, default));

        using var channel = new HubChannel(link);
        var orders = new ServiceCollection().AddHubStation(channel).BuildServiceProvider().GetRequiredService<IOrderStore>();
        var order = NewOrder(1);
        await orders.CreateAsync(order, default);
        await orders.SaveAsync(order, 1, [], default);
        // The first save moved the order to version 2, so saving again with expected version 1 is
        // a conflict, and What names the order.
        var conflict = await Assert.ThrowsAsync<ConcurrencyConflictException>(() => orders.SaveAsync(order, 1, [], default));
        Assert.Equal("order", conflict.What);

        var revoked = await HubChannel.PairAsync(_server.NewPairingToken("127.0.0.1"), "Old till", null, default);
        await _db.Get<IStationRegistry>().RevokeAsync(revoked.StationId, default);
        using var old = new HubChannel(revoked);
        // Revoking in the hub's registry refuses a link that had already paired, starting with its
        // next Hello.
        await Assert.ThrowsAsync<HubRejectedException>(() => old.HelloAsync(default));
    }
}
