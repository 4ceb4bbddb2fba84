/*
 * Writes returns after checking them again and numbering them, and reads them back. SaveAsync
 * needs a paired device, an open shift and the original sale on this till. It loads the returns
 * already committed for that sale in sequence order and lets ReturnRules.Check accept or reject
 * the draft. Only after that does it advance the shared return counter and build the row with its
 * lines, all committed in one SaveChanges. Reads are untracked and go through ToRecord, while
 * MarkPrintedAsync bumps the print count directly in the database.
 */
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;
using Microsoft.EntityFrameworkCore;

namespace Jaldevio.Hospitality.Data.Stores;

/// <summary>
/// Returns and refunds. Before a return is written it is checked again against the sale and the
/// returns already committed for it, and it gets the next return number for this device.
/// </summary>
public sealed class ReturnStore(IDbContextFactory<HospitalityDbContext> factory, IDeviceStore devices) : IReturnStore
{
    public async Task<ReturnRecord> SaveAsync(ReturnDraft draft, CancellationToken ct)
    {
        var device = await devices.GetAsync(ct)
            ?? throw new InvalidOperationException("This till has not been paired yet, so it cannot make returns.");
        await using var db = await factory.CreateDbContextAsync(ct);

        // The shift must exist and have OpenFlag 1; an unknown shift id gets the same closed-shift
        // message.
        if (!await db.Shifts.AnyAsync(x => x.ShiftId == draft.ShiftId && x.OpenFlag == 1, ct))
            throw new InvalidOperationException("That shift is closed. Open a new shift to make a return.");

        // Lines and payments are included because SaleStore.ToRecord builds the sale record from
        // them.
        var sale = await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.SaleId == draft.SaleId, ct)
            ?? throw new InvalidOperationException("That sale is not on this till.");

        // The rules see every return already committed for this sale, each with its lines, in
        // sequence order.
        var earlier = await db.Returns.AsNoTracking().Include(r => r.Lines)
            .Where(r => r.SaleId == draft.SaleId).OrderBy(r => r.Sequence)
            .ToListAsync(ct);
        var saleRecord = SaleStore.ToRecord(sale);
        var prior = earlier.Select(ToRecord).ToList();

        // A null result means the draft is acceptable; otherwise the returned text becomes the
        // exception message as is.
        var problem = ReturnRules.Check(saleRecord, prior, draft);
        if (problem is not null) throw new InvalidOperationException(problem);

        // FirstAsync throws if the counter table is empty. The increment is only a tracked change
        // until the SaveChangesAsync below, so a rejected draft never advances the counter and a
        // failed save leaves it unchanged. For example, LastSequence 41 becomes 42, and
        // ReturnNumber.Format gets the device prefix and 42.
        var counter = await db.ReturnCounters.FirstAsync(ct);
        counter.LastSequence++;
        var returnNo = ReturnNumber.Format(device.DevicePrefix, counter.LastSequence);

        var row = new ReturnRow
        {
            ReturnId = draft.ReturnId, ReturnNo = returnNo, Sequence = counter.LastSequence,
            At = draft.At, CashierId = draft.CashierId, CashierName = draft.CashierName,
            ApprovedBy = draft.ApprovedBy, ApprovedByName = draft.ApprovedByName,
            ShiftId = draft.ShiftId, SaleId = draft.SaleId, OriginalReceiptNo = draft.OriginalReceiptNo,
            CatalogueVersion = draft.CatalogueVersion, Reason = draft.Reason,
            RefundMethod = (int)draft.RefundMethod, Provider = draft.Provider, Reference = draft.Reference,
            TotalMinor = draft.TotalMinor, VatMinor = draft.VatMinor,
        };
        // Line numbers start at 1 and follow the draft's order, so three lines get 1, 2 and 3.
        var lineNo = 0;
        foreach (var line in draft.Lines)
        {
            row.Lines.Add(new ReturnLineRow
            {
                ReturnId = draft.ReturnId, LineNo = ++lineNo, SaleLineId = line.SaleLineId, ItemId = line.ItemId,
                Name = line.Name, Sku = line.Sku, Unit = line.Unit, UnitPriceMinor = line.UnitPriceMinor,
                Quantity = line.Quantity, TaxClass = (int)line.TaxClass, DiscountMinor = line.DiscountMinor,
                NetMinor = line.NetMinor, VatMinor = line.VatMinor,
            });
        }
        db.Returns.Add(row);
        await db.SaveChangesAsync(ct);
        // The record is built from the row just saved, whose Lines collection already holds the
        // lines added above.
        return ToRecord(row);
    }

    public async Task<ReturnRecord?> GetAsync(string returnNo, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var row = await db.Returns.AsNoTracking().Include(r => r.Lines)
            .FirstOrDefaultAsync(r => r.ReturnNo == returnNo, ct);
        return row is null ? null : ToRecord(row);
    }

    public async Task<IReadOnlyList<ReturnRecord>> ForSaleAsync(Guid saleId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var rows = await db.Returns.AsNoTracking().Include(r => r.Lines)
            .Where(r => r.SaleId == saleId).OrderBy(r => r.Sequence).ToListAsync(ct);
        return rows.Select(ToRecord).ToList();
    }

    public async Task<IReadOnlyList<ReturnRecord>> ForShiftAsync(string shiftId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var rows = await db.Returns.AsNoTracking().Include(r => r.Lines)
            .Where(r => r.ShiftId == shiftId).OrderBy(r => r.Sequence).ToListAsync(ct);
        return rows.Select(ToRecord).ToList();
    }

    public async Task<IReadOnlyList<ReturnSummary>> RecentAsync(int take, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // The summaries carry no lines and come newest sequence first; take is clamped to 1..500.
        var rows = await db.Returns.AsNoTracking().OrderByDescending(r => r.Sequence)
            .Take(Math.Clamp(take, 1, 500)).ToListAsync(ct);
        return rows.Select(r => new ReturnSummary(r.ReturnId, r.ReturnNo, r.OriginalReceiptNo, r.At, r.CashierName, r.TotalMinor)).ToList();
    }

    public async Task MarkPrintedAsync(Guid returnId, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // ExecuteUpdateAsync runs one UPDATE in the database without loading the row, adding 1 to
        // whatever is stored. An id with no matching row updates nothing and does not throw.
        await db.Returns.Where(r => r.ReturnId == returnId)
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.PrintCount, r => r.PrintCount + 1), ct);
    }

    /// <summary>
    /// The stored integers are cast back to PaymentMethod and TaxClassification, and lines are
    /// ordered by LineNo whatever order the query returned them in.
    /// </summary>
    private static ReturnRecord ToRecord(ReturnRow r) => new(
        r.ReturnId, r.ReturnNo, r.Sequence, r.At, r.CashierId, r.CashierName, r.ApprovedBy, r.ApprovedByName,
        r.ShiftId, r.SaleId, r.OriginalReceiptNo, r.CatalogueVersion, r.Reason, (PaymentMethod)r.RefundMethod,
        r.Provider, r.Reference,
        r.Lines.OrderBy(l => l.LineNo).Select(l => new ReturnLineRecord(
            l.SaleLineId, l.ItemId, l.Name, l.Sku, l.Unit, l.UnitPriceMinor, l.Quantity,
            (Jaldevio.Contracts.Domain.TaxClassification)l.TaxClass, l.DiscountMinor, l.NetMinor, l.VatMinor)).ToList(),
        r.PrintCount);
}
