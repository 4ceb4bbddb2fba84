/*
 * Registers the EF data layer with dependency injection: the caller's options, one shared
 * HospitalityDatabase, that same object exposed as the context factory, a maintenance service
 * built over it, and an EF store for each Core store contract. Every registration is a singleton.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Data.Stores;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Hospitality.Data;

/// <summary>DI wiring for the EF data layer.</summary>
public static class DataServiceCollectionExtensions
{
    /// <summary>
    /// Registers the database, its context factory, the maintenance service and every EF
    /// store against the Core contracts.
    /// </summary>
    public static IServiceCollection AddHospitalityData(this IServiceCollection services, HospitalityDatabaseOptions options)
    {
        services.AddSingleton(options);
        services.AddSingleton<HospitalityDatabase>();
        // Resolves the already-registered HospitalityDatabase instead of creating a second one, so
        // anything that asks for the factory uses the same key and connection settings.
        services.AddSingleton<IDbContextFactory<HospitalityDbContext>>(sp => sp.GetRequiredService<HospitalityDatabase>());
        // GetService returns null when no TimeProvider is registered, so the clock is optional
        // here and DatabaseMaintenance receives null in that case.
        services.AddSingleton(sp => new DatabaseMaintenance(
            sp.GetRequiredService<HospitalityDatabase>(),
            sp.GetService<TimeProvider>()));

        // Each store is a singleton, so one instance serves the container's whole lifetime.
        services.AddSingleton<IDeviceStore, DeviceStore>();
        services.AddSingleton<ICashierStore, CashierStore>();
        services.AddSingleton<ICatalogueStore, CatalogueStore>();
        services.AddSingleton<IStockHintStore, StockHintStore>();
        services.AddSingleton<ISyncStateStore, SyncStateStore>();
        services.AddSingleton<IAuditLog, AuditLogStore>();
        services.AddSingleton<ISaleStore, SaleStore>();
        services.AddSingleton<ISettingsStore, SettingsStore>();
        services.AddSingleton<IReturnStore, ReturnStore>();
        services.AddSingleton<IShiftStore, ShiftStore>();
        services.AddSingleton<IOutboxStore, OutboxStore>();
        services.AddSingleton<IFloorStore, FloorStore>();
        services.AddSingleton<IOrderStore, OrderStore>();
        services.AddSingleton<ITicketStore, TicketStore>();
        services.AddSingleton<IRoomSetupStore, RoomSetupStore>();
        services.AddSingleton<IBookingStore, BookingStore>();
        services.AddSingleton<IFolioStore, FolioStore>();
        services.AddSingleton<IBusinessDayStore, BusinessDayStore>();
        services.AddSingleton<IFrontDeskStore, FrontDeskStore>();
        services.AddSingleton<IStationRegistry, StationRegistryStore>();

        // Returns the same collection so further registrations can be chained.
        return services;
    }
}
