using Jaldevio.Contracts.Application;

namespace Jaldevio.Hospitality.Core;

/// <summary>The till's catalogue cache — applies deltas and serves offline search.</summary>
public interface ICatalogueStore
{
    /// <summary>Apply a server batch.</summary>
    Task<CatalogueApplyResult> ApplyAsync(CatalogueChangesResponse response, CancellationToken ct);

    /// <summary>The locally computed hash of the cached set.</summary>
    Task<string> ComputeHashAsync(CancellationToken ct);

    /// <summary>An exact barcode hit, or <see langword="null"/> when the cache does not carry it.</summary>
    Task<CatalogueEntry?> FindByBarcodeAsync(string barcode, CancellationToken ct);

    /// <summary>The cached entries for these ids.</summary>
    Task<IReadOnlyList<CatalogueEntry>> FindByIdsAsync(
        IReadOnlyCollection<Guid> itemIds, 
        CancellationToken ct);

    /// <summary>
    /// Ranked offline search over name / SKU / barcode, capped. <paramref name="sellableOnly"/>
    /// limits the result to sellable entries.
    /// </summary>
    Task<IReadOnlyList<CatalogueEntry>> SearchAsync(
        string text, 
        int take, 
        bool sellableOnly, 
        CancellationToken ct);

    /// <summary>One ranked page of <see cref="SearchAsync"/>, with the count the cashier pages on.</summary>
    Task<CataloguePage> SearchPageAsync(
        string text, 
        int skip, 
        int take,
        bool sellableOnly, 
        CancellationToken ct = default);

    /// <summary>How many entries the cache holds.</summary>
    Task<int> CountAsync(bool sellableOnly, CancellationToken ct);

    /// <summary>
    /// A page of the ranked catalogue with the items already on the bill filtered out of the
    /// result. The total stays the ranked total.
    /// </summary>
    async Task<CataloguePage> SearchPageExceptAsync(
        string text, 
        int skip, 
        int take,
        bool sellableOnly, 
        IReadOnlyCollection<Guid> exclude,
        CancellationToken ct = default)
    {
        // The filter runs after paging, so a page can hold fewer than take items while the total
        // still counts excluded items; this keeps skip offsets aligned with SearchPageAsync.
        var page = await SearchPageAsync(text, skip, take, sellableOnly, ct);
        // With nothing to exclude, the ranked page is returned unchanged instead of being copied.
        return exclude.Count == 0
            ? page
            : new CataloguePage(
                [.. page.Items.Where(i => !exclude.Contains(i.ItemId))], page.Total);
    }

    /// <summary>Sellable services only — products carry an on-hand, services do not.</summary>
    async Task<IReadOnlyList<CatalogueEntry>> SearchServicesAsync(
        string text, 
        int take, 
        CancellationToken ct)
        => [.. (await SearchAsync(text, 200, true, ct)).Where(i => i.OnHand is null).Take(Math.Clamp(take, 1, 200))];
}
