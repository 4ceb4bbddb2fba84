/*
 * Drives pairing, sync passes, the outbox and the update check. They run through the till's own
 * Sync classes over a TestDatabase, against a Books server started in-process on a loopback port
 * from seed.json. IAsyncLifetime gives each test a fresh server and database. Office-side changes
 * come through the server's /admin endpoints, and StopAsync makes the office unreachable. One
 * DeviceTokenProvider is shared by pairing, the sync service, the outbox sender and the update
 * check, so what pairing stores is what every later call authenticates with.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Jaldevio.Contracts.Application;
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Outbox;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;
using Jaldevio.Hospitality.Sync;
using Jaldevio.Hospitality.Tests.Support;
using Microsoft.AspNetCore.Builder;
using StandIn = Jaldevio.Books.StandIn.Program;

namespace Jaldevio.Hospitality.Tests.Sync;

/// <summary>
/// The till's office jobs through its own Sync classes and stores, against the stand-in for
/// Jaldevio Books (stubs/, its seed.json) on a free loopback port.
/// </summary>
public sealed class BooksSyncTests : IAsyncLifetime
{
    /// <summary>
    /// The pairing code the seeded server accepts once. Pairing with it succeeds, and a second try
    /// is refused.
    /// </summary>
    const string Code = "BARX-7K3M";
    /// <summary>
    /// These ids must match items in seed.json, since the tests look them up after a sync.
    /// </summary>
    static readonly Guid Espresso = Guid.Parse("f58c4f0f-2906-4fda-bf63-5206f59390e1");
    static readonly Guid Water = Guid.Parse("8014ba2e-c1b5-4dcb-ae9a-ccca072c39a1");
    static readonly Guid Beans = Guid.Parse("a9bdd92a-cf65-460a-8d17-469cedd13263");
    // A cashier on the office's roster.
    static readonly (Guid Id, string Name) Ann = (Guid.Parse("e53eccc6-7286-4b68-b061-8f4feecb85b2"), "Ann Akello");

    readonly TestDatabase _db = new();
    readonly HttpClient _http = new();
    WebApplication _books = null!;
    string _url = null!;
    BooksApi _api = null!;
    DeviceTokenProvider _tokens = null!;
    TillSyncService _sync = null!;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose the port, and the real address is read back from
        // Urls.
        _books = StandIn.Build(["--urls", "http://127.0.0.1:0"], Path.Combine(AppContext.BaseDirectory, "seed.json"));
        await _books.StartAsync();
        _url = _books.Urls.Single();
        _api = new BooksApi(_http);
        // The token provider reads the device store, so it has a device to use only after pairing.
        _tokens = new DeviceTokenProvider(_db.Get<IDeviceStore>(), _api, TimeProvider.System);
        _sync = new TillSyncService(_tokens, _api, _db.Get<ICatalogueStore>(), _db.Get<ICashierStore>(),
            _db.Get<IStockHintStore>(), _db.Get<ISyncStateStore>(), _db.Get<IAuditLog>(), TimeProvider.System);
    }

    public async Task DisposeAsync()
    {
        await _books.DisposeAsync();
        _http.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// A new PairingService is made on each call, but it writes to the same device store and token
    /// provider as the rest of the test.
    /// </summary>
    Task<PairingResult> PairAsync(string code) =>
        new PairingService(_api, _db.Get<IDeviceStore>(), _db.Get<IAuditLog>(), _tokens, TimeProvider.System)
            .PairAsync(_url, code, "Bar PC", null, default);

    /// <summary>
    /// Assert.Single fails the test if the item is missing or duplicated.
    /// </summary>
    async Task<CatalogueEntry> ItemAsync(Guid id) => Assert.Single(await _db.Get<ICatalogueStore>().FindByIdsAsync([id], default));

    /// <summary>A shift with one espresso sold for cash, closed and queued as ShiftViewModel does it.</summary>
    async Task<OutboxEntry> QueueCloseAsync()
    {
        var shifts = _db.Get<IShiftStore>();
        var sales = _db.Get<ISaleStore>();
        var now = DateTimeOffset.UtcNow;
        // The shift's business date is the current UTC date.
        var shift = await shifts.OpenAsync(Ann.Id, Ann.Name, 0, now, DateOnly.FromDateTime(now.UtcDateTime));
        var cart = new Cart();
        cart.Add(await ItemAsync(Espresso));
        // The cash payment of 500_000 comes back from the office as a TendersTotal of 5000. The !
        // is there because SaleBuilder.Build can return null.
        await sales.SaveAsync(SaleBuilder.Build(cart, [new PaymentEntry(PaymentMethod.Cash, 500_000)], Guid.NewGuid(), now,
            Ann.Id, Ann.Name, shift.ShiftId)!, default);
        var request = CloseBuilder.Build((await _db.Get<IDeviceStore>().GetAsync())!, shift,
            await sales.SalesForShiftAsync(shift.ShiftId), [], 500_000, now);
        // The payload is serialized with BooksApi.Json, which the test also uses to read it back.
        // The entry starts Pending with no attempts and is due at once.
        var entry = new OutboxEntry(Guid.NewGuid(), "pos-close", shift.ShiftId, JsonSerializer.Serialize(request, BooksApi.Json),
            OutboxStatus.Pending, now, 0, now, ResultJson: null, LastError: null, UpdatedAt: now);
        // Closing the shift is handed the outbox entry along with the counted cash.
        await shifts.CloseAsync(shift.ShiftId, Ann.Id, Ann.Name, 500_000, now, entry);
        return entry;
    }

    [Fact]
    public async Task A_wrong_code_is_refused_and_a_right_one_pairs_the_till_once()
    {
        var devices = _db.Get<IDeviceStore>();
        Assert.Equal(PairingStatus.Refused, (await PairAsync("ZZZZ-ZZZZ")).Status);
        // A refused code must leave no device behind.
        Assert.Null(await devices.GetAsync());

        // Spaces and lower case are normalised, so this matches the seeded code.
        var paired = await PairAsync(" barx 7k3m ");
        Assert.Equal(PairingStatus.Ok, paired.Status);
        var device = await devices.GetAsync();
        Assert.Equal((paired.Device!.DeviceId, "Bar till", "Lakeside Restaurant", _url),
            (device!.DeviceId, device.TillName, device.OutletName, device.BooksBaseUrl));
        Assert.NotNull(await devices.GetSecretAsync());

        // The same code is refused once the till has paired, so codes are single use.
        Assert.Equal(PairingStatus.Refused, (await PairAsync(Code)).Status);
    }

    [Fact]
    public async Task A_pass_brings_roster_catalogue_and_stock_and_the_next_takes_only_what_changed()
    {
        await PairAsync(Code);
        var first = await _sync.SyncAsync(default);
        // The first pass brings four catalogue changes and three cashiers from the seed.
        Assert.Equal((SyncHealth.Ok, 4), (first.State, first.CatalogueChanges));
        Assert.Equal(3, (await _db.Get<ICashierStore>().ListAsync()).Count);
        var water = await ItemAsync(Water);
        Assert.Equal((2500m, 48m, false), (water.Price, water.OnHand, water.LowStock));
        Assert.True((await ItemAsync(Beans)).LowStock);

        // Raising the espresso price on the office side makes the second pass carry only that one
        // change.
        var dearer = new CatalogueItemDto(Espresso, "Espresso", "BAR-ESP", [], false, true, "cup", "cup", 1, 5500m,
            TaxClassification.Standard, "{}");
        (await _http.PostAsJsonAsync(_url + "/admin/items", dearer, BooksApi.Json)).EnsureSuccessStatusCode();
        var second = await _sync.SyncAsync(default);
        Assert.Equal((SyncHealth.Ok, 1), (second.State, second.CatalogueChanges));
        Assert.Equal(5500m, (await ItemAsync(Espresso)).Price);
        var state = await _db.Get<ISyncStateStore>().GetAsync();
        // Version 5 is the four seeded changes plus this one. The stored hash must equal a fresh
        // hash of the local catalogue.
        Assert.Equal((5L, await _db.Get<ICatalogueStore>().ComputeHashAsync(default)), (state.CatalogueVersion, state.CatalogueHash));
    }

    [Fact]
    public async Task A_catalogue_whose_hash_disagrees_is_reloaded()
    {
        await PairAsync(Code);
        await _sync.SyncAsync(default);
        // The till's copy drifts from the office's: an item renamed on this till alone.
        var drifted = new CatalogueItemDto(Espresso, "Espreso", "BAR-ESP", [], false, true, "cup", "cup", 1, 5000m,
            TaxClassification.Standard, "{}");
        // Applying at version 4 keeps the version number but changes the content, so only the hash
        // can reveal the drift. The next pass then reloads all four items and audits a
        // catalogue-resync.
        await _db.Get<ICatalogueStore>().ApplyAsync(new(4, false, [new(4, Espresso, "upsert", drifted)], ""), default);

        var pass = await _sync.SyncAsync(default);
        Assert.Equal((SyncHealth.Ok, 4), (pass.State, pass.CatalogueChanges));
        Assert.Equal("Espresso", (await ItemAsync(Espresso)).Name);
        Assert.Contains(await _db.Get<IAuditLog>().LatestAsync(10, default), a => a.Kind == "catalogue-resync");
    }

    [Fact]
    public async Task A_queued_close_is_posted_with_the_answer_kept_and_waits_while_the_office_is_away()
    {
        await PairAsync(Code);
        await _sync.SyncAsync(default);
        var outbox = _db.Get<IOutboxStore>();
        var sender = new OutboxSender(outbox, _tokens, _api, TimeProvider.System);
        var queued = await QueueCloseAsync();

        // One heartbeat of the loop the App runs: the sync pass, then the outbox.
        using var stop = new CancellationTokenSource();
        // The delay callback cancels the token, so RunAsync stops after one sync pass and one
        // outbox round.
        await new SyncLoop(_sync, delay: (_, _) => { stop.Cancel(); return Task.CompletedTask; }, outbox: sender).RunAsync(stop.Token);
        var sent = (await outbox.ListAsync(10)).Single(e => e.Id == queued.Id);
        Assert.Equal(OutboxStatus.Sent, sent.Status);
        var close = JsonSerializer.Deserialize<PosCloseRequest>(queued.PayloadJson, BooksApi.Json)!;
        var answer = JsonSerializer.Deserialize<PosCloseResultDto>(sent.ResultJson!, BooksApi.Json)!;
        // The office posts the close, and its figures must match the control totals the till sent.
        Assert.Equal((PosCloseStatus.Posted, close.Control!.GrossSales, close.Control.Vat, 5000m),
            (answer.Status, answer.NetSales, (decimal?)answer.Vat, answer.TendersTotal));

        var later = await QueueCloseAsync();
        // With the office stopped, the round sends nothing, leaves one waiting and reports a
        // problem. The entry stays Pending with one attempt and a NextAttemptAt in the future.
        await _books.StopAsync();
        var round = await sender.SendDueAsync(default);
        Assert.Equal((0, 1), (round.Sent, round.Waiting));
        Assert.NotNull(round.Problem);
        var waiting = (await outbox.ListAsync(10)).Single(e => e.Id == later.Id);
        Assert.Equal((OutboxStatus.Pending, 1), (waiting.Status, waiting.Attempts));
        Assert.True(waiting.NextAttemptAt > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task A_device_the_office_removed_is_reported_as_rejected()
    {
        var paired = await PairAsync(Code);
        Assert.Equal(SyncHealth.Ok, (await _sync.SyncAsync(default)).State);

        (await _http.PostAsync($"{_url}/admin/devices/{paired.Device!.DeviceId}/remove", null)).EnsureSuccessStatusCode();
        // After the office removes the device, the next pass reports Rejected rather than Offline.
        Assert.Equal(SyncHealth.Rejected, (await _sync.SyncAsync(default)).State);
    }

    /// <summary>
    /// Reports whatever version string it is given as the running version.
    /// </summary>
    sealed class Running(string current) : IAppVersion
    {
        public string Current => current;
    }

    [Fact]
    public async Task The_update_check_reads_the_release()
    {
        await PairAsync(Code);
        // Running 1.0.0 against the seeded release gives Required, with version 1.2.0 and the
        // release's download URL.
        var status = await new UpdateCheckService(_tokens, _api, _sync, new Running("1.0.0"), TimeProvider.System).CheckAsync(default);
        Assert.Equal((UpdateState.Required, "1.2.0", "https://books.example.com/downloads/hospitality-1.2.0.exe"),
            (status.State, status.LatestVersion, status.DownloadUrl));
    }
}
