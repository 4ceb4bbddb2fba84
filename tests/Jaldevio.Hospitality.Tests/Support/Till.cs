using Jaldevio.Contracts.Application;
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Shifts;

namespace Jaldevio.Hospitality.Tests.Support;

/// <summary>Setup the desk tests share, done the way the sync and the screens do it.</summary>
public static class Till
{
    /// <summary>The person signed in at the till.</summary>
    public static readonly Actor Ann = new(Guid.NewGuid(), "Ann");

    /// <summary>Whoever said yes to an override.</summary>
    public static readonly Guid Boss = Guid.NewGuid();

    static long catalogueVersion;

    /// <summary>An item merged into the catalogue as the sync merges it, read back as the desks see it.</summary>
    public static async Task<CatalogueEntry> ItemAsync(this TestDatabase till, string name, decimal price, bool service = false)
    {
        var version = Interlocked.Increment(ref catalogueVersion);
        var item = new CatalogueItemDto(Guid.NewGuid(), name, "SKU-" + name, [], false, true, "each", "each", 1, price,
            TaxClassification.Standard, "{}", service);
        var catalogue = till.Get<ICatalogueStore>();
        await catalogue.ApplyAsync(new(version, false, [new(version, item.ItemId, "upsert", item)], ""), default);
        return Assert.Single(await catalogue.FindByIdsAsync([item.ItemId], default));
    }

    /// <summary>A paired till with a shift open on Ann, as sales, returns and settling need.</summary>
    public static async Task<ShiftRecord> ShiftAsync(this TestDatabase till, long floatMinor = 0)
    {
        await till.PairAsync();
        return await till.Get<IShiftStore>().OpenAsync(Ann.Id, Ann.Name, floatMinor, till.Get<TimeProvider>().GetUtcNow(),
            new DateOnly(2026, 3, 1), default);
    }
}
