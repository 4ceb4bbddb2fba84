using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Rooms;
using Jaldevio.Hospitality.Core.Staff;
using Jaldevio.Hospitality.Data;
using Jaldevio.Hospitality.Hardware;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Hospitality.Tests.Support;

/// <summary>
/// A till's encrypted database in a temp folder, opened as the App opens it: the data layer
/// registered with AddHospitalityData and the desks beside it as BuildHost registers them, then
/// Initialize. The folder goes on Dispose.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public string Folder { get; }
    public HospitalityDatabaseOptions Options { get; }
    public ServiceProvider Services { get; }
    public HospitalityDatabase Database => Get<HospitalityDatabase>();

    /// <param name="folder">An existing till folder to open; a new temp folder when null.</param>
    /// <param name="time">The till's clock; the system clock when null.</param>
    public TestDatabase(string? folder = null, TimeProvider? time = null)
    {
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "jaldevio-tests-" + Guid.NewGuid().ToString("N"));
        Options = new HospitalityDatabaseOptions(Path.Combine(Folder, "till.db"), Path.Combine(Folder, "till.key"));
        Services = new ServiceCollection()
            .AddSingleton(time ?? TimeProvider.System)
            .AddSingleton<ISecretProtector, TestSecretProtector>()
            .AddHospitalityData(Options)
            .AddSingleton<SignInService>()
            .AddSingleton<IPrintTransportFactory, PrintTransportFactory>()
            .AddSingleton<ReceiptPrinting>()
            .AddSingleton<DiningDesk>()
            .AddSingleton<FrontDeskDesk>()
            .AddSingleton<FolioDesk>()
            .AddSingleton<RoomChargeDesk>()
            .AddSingleton<HousekeepingDesk>()
            .AddSingleton<NightAuditDesk>()
            .AddSingleton<RoomSetupDesk>()
            .AddSingleton<DiningSettings>()
            .AddSingleton<FrontDeskSettings>()
            .AddSingleton<DiningSetup>()
            .AddSingleton<TicketPrinting>()
            .BuildServiceProvider();
        Database.Initialize();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Pairs the till as "Till 1" with prefix MS5, which sales, shifts and returns need.</summary>
    public Task PairAsync(string secret = "device-secret") => Get<IDeviceStore>().SaveAsync(
        new DeviceInfo(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "Till 1", Guid.NewGuid(), "Lakeside",
            "TILL-PC", "MS5", "https://books.test", DateTimeOffset.UnixEpoch), secret, default);

    public void Dispose()
    {
        Services.Dispose();
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
    }
}
