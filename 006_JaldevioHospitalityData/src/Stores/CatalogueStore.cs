/*
 * Keeps a local SQLite copy of the catalogue in step with change batches and answers lookups and
 * searches against it. ApplyAsync takes a response, optionally prunes local items a snapshot no
 * longer lists, loads the touched rows once, and applies the changes in version order inside one
 * transaction. The read methods each open their own short-lived context, build an item query
 * (Matching supplies the shared text and sellable filters), and hand it to EntriesAsync.
 * EntriesAsync turns the rows into entries and adjusts any stock hint by local sales and returns
 * that the advice does not yet cover.
 */
using Jaldevio.Contracts.Application;
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Catalogue;
using Jaldevio.Hospitality.Core.Outbox;
using Jaldevio.Hospitality.Core.Sales;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>Local SQLite cache of the application-owned catalogue.</summary>
public sealed class CatalogueStore(IDbContextFactory<HospitalityDbContext> factory) : ICatalogueStore
{
    /// <summary>Ids bound per IN clause or ExecuteDelete, kept well under SQLite's
    /// bind-parameter limit.</summary>
    private const int ChunkSize = 500;

    public async Task<CatalogueApplyResult> ApplyAsync(CatalogueChangesResponse response, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        var upserted = 0;
        var deactivated = 0;
        var removed = 0;
        // Sorting by version means that when one item appears twice in a batch, the higher version
        // is written last.
        var changes = response.Changes.OrderBy(c => c.Version).ToList();

        if (response.Snapshot)
        {
            // Local prune: anything the snapshot no longer names is removed. The keep set is
            // built in memory and only entries carrying an item count as keep instructions.
            var keep = changes.Where(c => c.Item is not null).Select(c => c.Item!.ItemId).ToHashSet();
            var local = await db.Items.AsNoTracking().Select(x => x.ItemId).ToListAsync(ct);
            var removeIds = local.Where(id => !keep.Contains(id)).ToList();
            foreach (var chunk in removeIds.Chunk(ChunkSize))
            {
                var batch = chunk.ToList();
                // ExecuteDeleteAsync runs immediately inside the open transaction rather than
                // waiting for SaveChanges, so the removed count is known at this point.
                removed += await db.Items.Where(x => batch.Contains(x.ItemId)).ExecuteDeleteAsync(ct);
            }
        }

        // Resolve every changed row once (no per-change queries), apply in version order.
        var ids = changes.Select(c => c.Item?.ItemId ?? c.ItemId).Distinct().ToList();
        var rows = new Dictionary<Guid, ItemRow>();
        foreach (var idBatch in ids.Chunk(ChunkSize))
        {
            var batch = idBatch.ToList();
            // Barcodes are included because Fill compares the tracked row's barcode collection
            // against the incoming codes.
            foreach (var row in await db.Items.Include(x => x.Barcodes).Where(x => batch.Contains(x.ItemId)).ToListAsync(ct))
                rows[row.ItemId] = row;
        }

        foreach (var change in changes)
        {
            var action = CatalogueMerge.Decide(change);
            if (action == MergeAction.Store)
            {
                var dto = change.Item!;
                if (!rows.TryGetValue(dto.ItemId, out var row))
                {
                    row = new ItemRow { ItemId = dto.ItemId };
                    db.Items.Add(row);
                    // Registering the new row lets a later change for the same id in this batch
                    // update it instead of adding a duplicate.
                    rows[dto.ItemId] = row;
                }
                Fill(row, dto, change.Version);
                // The counts are per change, not per distinct item, so an item stored twice counts
                // twice.
                if (dto.IsActive) upserted++; else deactivated++;
            }
            else if (action == MergeAction.SwitchOff)
            {
                // A switch-off for an id with no local row is ignored and not counted.
                if (rows.TryGetValue(change.ItemId, out var row))
                {
                    row.IsActive = false;
                    row.Version = change.Version;
                    deactivated++;
                }
            }
        }

        // All tracked inserts and updates are written in a single SaveChanges call. If anything
        // fails before the commit, disposing the uncommitted transaction discards the pruning
        // deletes as well.
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new CatalogueApplyResult(upserted, deactivated, removed, response.Snapshot);
    }

    private static void Fill(ItemRow row, CatalogueItemDto dto, long version)
    {
        row.Name = dto.Name;
        row.Sku = dto.Sku;
        row.IsIngredient = dto.IsIngredient;
        row.IsActive = dto.IsActive;
        row.RetailUnit = dto.RetailUnit;
        row.WholesaleUnit = dto.WholesaleUnit;
        row.UnitConversionFactor = dto.UnitConversionFactor;
        row.PriceMinor = MinorUnits.ToMinor(dto.Price);
        row.TaxClass = (int)dto.TaxClass;
        row.AttributesJson = dto.AttributesJson;
        row.IsService = dto.IsService;
        row.Version = version;

        // Bring the barcode set in line with the trimmed, distinct codes of the item.
        var want = dto.Barcodes.Select(b => b.Trim()).Where(b => b.Length > 0).Distinct(StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal);
        // ToList copies the matching barcodes first, so the collection is not modified while it is
        // being enumerated.
        foreach (var extra in row.Barcodes.Where(b => !want.Contains(b.Barcode)).ToList())
            row.Barcodes.Remove(extra);
        var have = row.Barcodes.Select(b => b.Barcode).ToHashSet(StringComparer.Ordinal);
        foreach (var code in want.Where(b => !have.Contains(b)))
            row.Barcodes.Add(new BarcodeRow { ItemId = row.ItemId, Barcode = code });
    }

    public async Task<string> ComputeHashAsync(CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // Every local item is loaded with its barcodes and rebuilt into DTOs, so
        // CatalogueRules.CatalogueHash sees the same shape that ApplyAsync receives.
        var items = await db.Items.AsNoTracking().Include(x => x.Barcodes).ToListAsync(ct);
        var dtos = items.Select(r => new CatalogueItemDto(r.ItemId, r.Name, r.Sku, r.Barcodes.Select(b => b.Barcode).ToList(),
            r.IsIngredient, r.IsActive, r.RetailUnit, r.WholesaleUnit, r.UnitConversionFactor, MinorUnits.FromMinor(r.PriceMinor), (TaxClassification)r.TaxClass, r.AttributesJson, false));
        return CatalogueRules.CatalogueHash(dtos);
    }

    public async Task<CatalogueEntry?> FindByBarcodeAsync(string barcode, CancellationToken ct)
    {
        // The input is trimmed to match the trimmed codes that Fill stores. A blank code returns
        // null without opening a context.
        var code = barcode.Trim();
        if (code.Length == 0) return null;
        await using var db = await factory.CreateDbContextAsync(ct);
        // Casting to Guid? makes "no match" come back as null rather than an empty Guid.
        var itemId = await db.Barcodes.AsNoTracking().Where(b => b.Barcode == code).Select(b => (Guid?)b.ItemId).FirstOrDefaultAsync(ct);
        if (itemId is null) return null;
        var entries = await EntriesAsync(db, db.Items.AsNoTracking().Where(i => i.ItemId == itemId), ct);
        return entries.FirstOrDefault();
    }

    public async Task<IReadOnlyList<CatalogueEntry>> FindByIdsAsync(IReadOnlyCollection<Guid> itemIds, CancellationToken ct)
    {
        if (itemIds.Count == 0) return [];
        await using var db = await factory.CreateDbContextAsync(ct);
        // Duplicates are dropped and at most 200 ids are queried; any further ids are not looked
        // up.
        var ids = itemIds.Distinct().Take(200).ToList();
        return await EntriesAsync(db, db.Items.AsNoTracking().Where(i => ids.Contains(i.ItemId)), ct);
    }

    public async Task<IReadOnlyList<CatalogueEntry>> SearchAsync(string text, int take, bool sellableOnly, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // The take is clamped to 1..200: 0 becomes 1 and 500 becomes 200.
        return await EntriesAsync(db, Matching(db, text, sellableOnly).Take(Math.Clamp(take, 1, 200)), ct);
    }

    /// <summary>Sellable rows matching the text that are services, or whose kind is unknown and
    /// that carry no stock hint.</summary>
    public async Task<IReadOnlyList<CatalogueEntry>> SearchServicesAsync(string text, int take, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var services = Matching(db, text, true)
            .Where(i => i.IsService == true || (i.IsService == null && !db.StockHints.Any(h => h.ItemId == i.ItemId)));
        return await EntriesAsync(db, services.Take(Math.Clamp(take, 1, 200)), ct);
    }

    public Task<CataloguePage> SearchPageAsync(string text, int skip, int take, bool sellableOnly, CancellationToken ct)
        => SearchPageExceptAsync(text, skip, take, sellableOnly, [], ct);

    public async Task<CataloguePage> SearchPageExceptAsync(string text, int skip, int take, bool sellableOnly, IReadOnlyCollection<Guid> exclude, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var matching = Matching(db, text, sellableOnly);
        if (exclude.Count > 0)
        {
            var skipIds = exclude.Distinct().Take(200).ToList();
            // The ordering is stated again after the exclusion filter, so Skip and Take page over
            // a defined order.
            matching = matching.Where(i => !skipIds.Contains(i.ItemId)).OrderBy(i => i.Name).ThenBy(i => i.ItemId);
        }
        // The total is counted before paging, so it is the full number of matches and not the page
        // size.
        var total = await matching.CountAsync(ct);
        var page = matching.Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 200));
        var entries = await EntriesAsync(db, page, ct);
        return new CataloguePage(entries, total);
    }

    private static IQueryable<ItemRow> Matching(HospitalityDbContext db, string text, bool sellableOnly)
    {
        var q = db.Items.AsNoTracking();
        // Sellable means active and not an ingredient.
        if (sellableOnly) q = q.Where(i => i.IsActive && !i.IsIngredient);
        // Up to five space-separated terms are used, and each one must match. A term matches when
        // the name contains it, or the SKU or any barcode starts with it. Example: "cola 33" needs
        // both "cola" and "33" to hit.
        foreach (var term in text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Take(5))
        {
            var like = EscapeLike(term);
            q = q.Where(i => EF.Functions.Like(i.Name, $"%{like}%", "\\") || EF.Functions.Like(i.Sku, $"{like}%", "\\")
                || i.Barcodes.Any(b => EF.Functions.Like(b.Barcode, $"{like}%", "\\")));
        }
        return q.OrderBy(i => i.Name).ThenBy(i => i.ItemId);
    }

    public async Task<int> CountAsync(bool sellableOnly, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        return await db.Items.AsNoTracking().CountAsync(i => !sellableOnly || (i.IsActive && !i.IsIngredient), ct);
    }

    /// <summary>
    /// The backslash is doubled first, so the escapes added for % and _ are not escaped again.
    /// Example: "50%" becomes "50\%".
    /// </summary>
    private static string EscapeLike(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    private static async Task<List<CatalogueEntry>> EntriesAsync(HospitalityDbContext db, IQueryable<ItemRow> items, CancellationToken ct)
    {
        var rows = await items.Include(i => i.Barcodes).ToListAsync(ct);
        var ids = rows.Select(r => r.ItemId).ToList();
        // Hints are keyed by ItemId, so this expects at most one hint per item; a duplicate key
        // makes ToDictionaryAsync throw.
        var hints = await db.StockHints.AsNoTracking().Where(h => ids.Contains(h.ItemId)).ToDictionaryAsync(h => h.ItemId, ct);
        // Skip the sale/return aggregation entirely when no row in scope carries a hint.
        var (sold, returned) = hints.Count == 0
            ? (new Dictionary<Guid, decimal>(), new Dictionary<Guid, decimal>())
            : await NotYetPostedAsync(db, ids, hints.Values.Max(h => h.UpdatedAt), ct);
        return rows.Select(r =>
        {
            hints.TryGetValue(r.ItemId, out var hint);
            // Local sales and returns not yet posted adjust the advisory on-hand figure.
            var estimate = hint is null ? (decimal?)null : StockRules.Adjusted(hint.OnHand, sold.GetValueOrDefault(r.ItemId), returned.GetValueOrDefault(r.ItemId));
            // The displayed barcode is the ordinal-smallest of the item's codes, or null when it
            // has none.
            return new CatalogueEntry(r.ItemId, r.Name, r.Sku, r.Barcodes.OrderBy(b => b.Barcode, StringComparer.Ordinal).Select(b => b.Barcode).FirstOrDefault(),
                MinorUnits.FromMinor(r.PriceMinor), (TaxClassification)r.TaxClass, r.IsActive, r.RetailUnit, estimate, hint?.Low == true || estimate <= 0);
        }).ToList();
    }

    /// <summary>Local activity not yet reflected in the advisory figures for the given items:
    /// unvoided sales and returns in open shifts or in closes not yet covered by the advice.</summary>
    private static async Task<(Dictionary<Guid, decimal> Sold, Dictionary<Guid, decimal> Returned)> NotYetPostedAsync(
        HospitalityDbContext db, List<Guid> itemIds, DateTimeOffset adviceAt, CancellationToken ct)
    {
        // InAdvice is evaluated in memory after loading the PosClose entries. The keys that are
        // kept are later matched against sales' shift ids, as shifts whose activity the advice
        // does not yet cover.
        var pending = (await db.Outbox.AsNoTracking().Where(o => o.Kind == OutboxKinds.PosClose)
            .Select(o => new { o.Key, o.Status, o.UpdatedAt }).ToListAsync(ct))
            .Where(c => !StockRules.InAdvice(c.Status == (int)OutboxStatus.Sent, c.UpdatedAt, adviceAt))
            .Select(c => c.Key).ToList();
        // Open shifts are always pending, because a shift that has not closed cannot have been
        // included in any advice.
        var openShifts = await db.Shifts.AsNoTracking().Where(s => s.ClosedAt == null).Select(s => s.ShiftId).ToListAsync(ct);
        pending.AddRange(openShifts);
        var sold = new Dictionary<Guid, decimal>();
        var returned = new Dictionary<Guid, decimal>();
        // With no pending shifts there is nothing to subtract, so the line queries are skipped.
        if (pending.Count == 0) return (sold, returned);

        var rowsSold = await db.SaleLines.AsNoTracking()
            .Where(l => itemIds.Contains(l.ItemId) && db.Sales.Any(s => s.SaleId == l.SaleId && s.VoidedAt == null && s.ShiftId != null && pending.Contains(s.ShiftId!)))
            .Select(l => new { l.ItemId, l.Quantity }).ToListAsync(ct);
        foreach (var r in rowsSold) sold[r.ItemId] = sold.GetValueOrDefault(r.ItemId) + r.Quantity;

        var rowsBack = await db.ReturnLines.AsNoTracking()
            .Where(l => itemIds.Contains(l.ItemId) && db.Returns.Any(r => r.ReturnId == l.ReturnId && pending.Contains(r.ShiftId)))
            .Select(l => new { l.ItemId, l.Quantity }).ToListAsync(ct);
        foreach (var r in rowsBack) returned[r.ItemId] = returned.GetValueOrDefault(r.ItemId) + r.Quantity;
        return (sold, returned);
    }
}
