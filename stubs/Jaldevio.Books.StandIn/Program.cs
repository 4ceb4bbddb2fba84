// A stand-in for the office service (Jaldevio Books), not the real one. The real server cannot be
// had on this machine, so this small one serves exactly the calls the till's BooksApi makes, and
// does their work from what seed.json beside it holds: pairing codes used once, device tokens that
// expire, a catalogue change feed with its hash, the roster, stock hints, the release and the
// shift closes it is sent. Nothing it holds is kept past a restart.
//
//   dotnet run --project stubs/Jaldevio.Books.StandIn --urls http://127.0.0.1:5080
//
// The admin/ routes are not the office's: a small surface for tests only, to change a catalogue
// item (POST admin/items) and to remove a paired device (POST admin/devices/{id}/remove).
using System.Text.Json.Serialization;
using Jaldevio.Contracts.Application;

namespace Jaldevio.Books.StandIn;

public static class Program
{
    public static void Main(string[] args) =>
        Build(args, Path.Combine(AppContext.BaseDirectory, "seed.json")).Run();

    /// <summary>The stand-in over a seed file; <paramref name="args"/> take --urls as any ASP.NET app does.</summary>
    public static WebApplication Build(string[] args, string seedPath)
    {
        var builder = WebApplication.CreateBuilder(args);
        // The till's BooksApi.Json: web defaults, enums as their names.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();
        var books = new BooksState(BooksSeed.Load(seedPath), TimeProvider.System);

        app.MapPost("devices/pair", (PairDeviceRequest request) => books.Pair(request));
        app.MapPost("devices/token", (DeviceTokenRequest request) => books.Token(request));
        app.MapGet("catalogue/changes", (HttpRequest http, long since) => books.Signed(http, _ => books.Changes(since)));
        app.MapGet("devices/roster", (HttpRequest http) => books.Signed(http, _ => books.Roster()));
        app.MapGet("stock/hints", (HttpRequest http, Guid outletId) => books.Signed(http, _ => books.StockHints(outletId)));
        app.MapGet("hospitality/release", (HttpRequest http) => books.Signed(http, _ => books.Release()));
        app.MapPost("posting/pos-closes", (HttpRequest http, PosCloseRequest close) => books.Signed(http, device => books.Close(device, close)));

        app.MapPost("admin/items", (CatalogueItemDto item) => books.Upsert(item));
        app.MapPost("admin/devices/{id:guid}/remove", (Guid id) => books.Remove(id));
        return app;
    }
}
