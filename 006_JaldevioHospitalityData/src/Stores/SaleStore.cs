/*
 * Persists till sales and reads them back, opening a short-lived EF Core context from the injected
 * factory on each call. SaveAsync first requires a paired device. AddAsync then stages the receipt
 * counter increment, the sale row and its numbered lines and payments on one context, so a single
 * SaveChangesAsync writes them together. Every read that returns full records maps rows through
 * ToRecord, which restores line and payment order and parses the stored tax breakdown. Voiding
 * never removes a sale: it stamps void fields on the existing row, but only after checks on shift
 * state and on returns.
 */
using System.Text.Json;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Jaldevio.Hospitality.Data.Stores;

public sealed class SaleStore : ISaleStore
{
    /// <summary>
    /// Holds a factory rather than a context, so each method creates and disposes its own context
    /// and no tracked state carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<HospitalityDbContext> _factory;
    /// <summary>
    /// Read only by SaveAsync, for the pairing check and the device prefix used in receipt numbers.
    /// </summary>
    private readonly IDeviceStore _devices;

    public SaleStore(IDbContextFactory<HospitalityDbContext> factory, IDeviceStore devices) { _factory = factory; _devices = devices; }

    /// <summary>
    /// Throws before any context is opened if the device lookup yields null, and it writes nothing
    /// in that case.
    /// </summary>
    public async Task<SaleRecord> SaveAsync(SaleDraft draft, CancellationToken ct)
    {
        var device = await _devices.GetAsync(ct) ?? throw new InvalidOperationException("This till has not been paired yet, so it cannot make sales.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        // AddAsync only stages changes. The counter advance and the sale reach the database
        // together in the one SaveChangesAsync below, so a failed save leaves neither behind.
        var row = await AddAsync(db, device, draft, ct);
        await db.SaveChangesAsync(ct);
        return ToRecord(row);
    }

    /// <summary>Stages a draft's counter advance + sale + lines + payments onto an open context (caller saves).</summary>
    internal static async Task<SaleRow> AddAsync(HospitalityDbContext db, DeviceInfo device, SaleDraft draft, CancellationToken ct)
    {
        // Refuse to record a sale against a shift that is no longer open.
        if (draft.ShiftId is { } sid && !await db.Shifts.AnyAsync(x => x.ShiftId == sid && x.OpenFlag == 1, ct))
        {
            // A draft with a null ShiftId skips this check entirely and is accepted without a
            // shift.
            throw new InvalidOperationException("That shift is closed. Open a new shift to keep selling.");
        }

        // The counter is fetched here rather than trusted from the caller.
        var counter = await db.ReceiptCounters.FirstAsync(ct);
        // FirstAsync throws if the counter table is empty. For example, LastSequence 41 becomes
        // 42, and 42 becomes both the row's Sequence and the number inside the receipt number.
        counter.LastSequence++;
        // The receipt number is built from the device prefix and the sequence just assigned.
        var receiptNo = ReceiptNumber.Format(device.DevicePrefix, counter.LastSequence);

        // The totals are copied as given and not recomputed here. The tax breakdown is stored as
        // JSON in TaxJson, which ToRecord parses back.
        var t = draft.Totals;
        var row = new SaleRow
        {
            SaleId = draft.SaleId, ReceiptNo = receiptNo, Sequence = counter.LastSequence, At = draft.At,
            CashierId = draft.CashierId, CashierName = draft.CashierName,
            LineCount = t.LineCount, ItemQuantity = t.ItemQuantity,
            SubtotalMinor = t.SubtotalMinor, DiscountMinor = t.DiscountMinor, VatMinor = t.VatMinor,
            RoundingMinor = t.RoundingMinor, TotalMinor = t.TotalMinor,
            ChangeMinor = draft.ChangeMinor, TaxJson = JsonSerializer.Serialize(t.Tax),
            ShiftId = draft.ShiftId, CatalogueVersion = draft.CatalogueVersion,
            // Tip split by channel.
            TipCashMinor = draft.TipCashMinor, TipMobileMinor = draft.TipMobileMinor
        };

        // LineNo starts at 1 and follows draft order. For three lines it assigns 1, 2, 3, and
        // ToRecord sorts by it when reading back.
        int n = 0;
        foreach (var l in draft.Lines)
        {
            row.Lines.Add(new SaleLineRow
            {
                SaleId = draft.SaleId, LineNo = ++n, LineId = l.LineId, ItemId = l.ItemId,
                Name = l.Name, Sku = l.Sku, Unit = l.Unit, UnitPriceMinor = l.UnitPriceMinor,
                Quantity = l.Quantity, TaxClass = (int)l.TaxClass, DiscountPercent = l.DiscountPercent,
                DiscountMinor = l.DiscountMinor, NetMinor = l.NetMinor, VatMinor = l.VatMinor,
                DiscountApprovedBy = l.DiscountApprovedBy
            });
        }

        // The counter is reset so payments are numbered from 1 on their own, independently of the
        // lines.
        n = 0;
        foreach (var p in draft.Payments)
        {
            row.Payments.Add(new SalePaymentRow
            {
                SaleId = draft.SaleId, PayNo = ++n, Method = (int)p.Method, AmountMinor = p.AmountMinor,
                Provider = p.Provider, Reference = p.Reference
            });
        }

        // Adding the root row also adds the line and payment rows attached through its
        // collections.
        db.Sales.Add(row);
        return row;
    }

    /// <summary>
    /// Returns null when no sale carries that receipt number. Lines and payments are included
    /// because ToRecord maps them.
    /// </summary>
    public async Task<SaleRecord?> GetAsync(string receiptNo, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var row = await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.ReceiptNo == receiptNo, ct);
        return row is null ? null : ToRecord(row);
    }

    /// <summary>
    /// The last N sales, newest first. Aggregates only (no lines or payments): this feeds the
    /// sales list, which never needs them.
    /// </summary>
    public async Task<IReadOnlyList<SaleSummary>> RecentAsync(int take, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Ordering by Sequence rather than At gives newest first. The take value is clamped, so 0
        // becomes 1 and 1000 becomes 500.
        var rows = await db.Sales.AsNoTracking()
            .OrderByDescending(s => s.Sequence)
            .Take(Math.Clamp(take, 1, 500))
            .ToListAsync(ct);
        // Voided sales stay in the list, flagged through VoidedAt.
        return rows.Select(s => new SaleSummary(s.SaleId, s.ReceiptNo, s.At, s.CashierName,
            s.TotalMinor, s.VoidedAt.HasValue)).ToList();
    }

    /// <summary>
    /// A page of sales matching the search text against the receipt number and cashier name,
    /// newest first.
    /// </summary>
    public async Task<IReadOnlyList<SaleSummary>> SearchAsync(string text, int skip, int take, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        IQueryable<SaleRow> q = db.Sales.AsNoTracking();
        // A null or blank search text adds no filter, so the call pages through all sales.
        var needle = (text ?? "").Trim();
        if (needle.Length > 0)
        {
            // Literal match, not a pattern: escape the LIKE wildcards the text may contain.
            var like = "%" + needle.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
            q = q.Where(s => EF.Functions.Like(s.ReceiptNo, like, @"\") || EF.Functions.Like(s.CashierName, like, @"\"));
        }
        // A negative skip is treated as 0, and take is clamped to the range 1 to 200.
        var rows = await q.OrderByDescending(s => s.Sequence).Skip(Math.Max(0, skip)).Take(Math.Clamp(take, 1, 200)).ToListAsync(ct);
        return rows.Select(s => new SaleSummary(s.SaleId, s.ReceiptNo, s.At, s.CashierName,
            s.TotalMinor, s.VoidedAt.HasValue)).ToList();
    }

    /// <summary>Counts a (re)print. Never edits the sale itself — the receipt is immutable.</summary>
    public async Task MarkPrintedAsync(Guid saleId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Runs a single UPDATE in the database without loading the row. The increment is computed
        // in that statement rather than from a value read earlier. An unknown id updates zero rows
        // and does not throw.
        await db.Sales.Where(s => s.SaleId == saleId)
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.PrintCount, s => s.PrintCount + 1), ct);
    }

    /// <summary>
    /// Returns the shift's sales in ascending receipt sequence.
    /// </summary>
    public async Task<IReadOnlyList<SaleRecord>> SalesForShiftAsync(string shiftId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
            .Where(s => s.ShiftId == shiftId && s.VoidedAt == null)  // voids are not sales volume
            .OrderBy(s => s.Sequence).ToListAsync(ct);
        return rows.Select(ToRecord).ToList();
    }

    /// <summary>
    /// The counterpart of SalesForShiftAsync: the same shift, but only the voided sales.
    /// </summary>
    public async Task<IReadOnlyList<SaleRecord>> VoidedForShiftAsync(string shiftId, CancellationToken ct)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var rows = await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
            .Where(s => s.ShiftId == shiftId && s.VoidedAt != null)
            .OrderBy(s => s.Sequence).ToListAsync(ct);
        return rows.Select(ToRecord).ToList();
    }

    /// <summary>
    /// Checks run in a fixed order: reason, existence, not already voided, shift open, no returns.
    /// Any failure throws before anything is changed.
    /// </summary>
    public async Task<SaleRecord> VoidAsync(Guid saleId, string reason, Guid approvedBy, string voidedByName,
        DateTimeOffset at, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(reason)) throw new InvalidOperationException("Choose a reason for voiding this sale.");
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The row is loaded tracked, unlike the reads, so the field changes below are saved by
        // SaveChangesAsync.
        var row = await db.Sales.Include(s => s.Lines).Include(s => s.Payments).FirstOrDefaultAsync(s => s.SaleId == saleId, ct)
            ?? throw new InvalidOperationException("That sale was not found on this till.");
        if (row.VoidedAt is not null) throw new InvalidOperationException("This sale has already been voided.");
        // A sale can only be voided while its shift is still open.
        if (row.ShiftId is null || !await db.Shifts.AnyAsync(x => x.ShiftId == row.ShiftId && x.OpenFlag == 1, ct))
            throw new InvalidOperationException("This sale belongs to a shift that is already closed, so it can no longer be voided. Use Return goods to refund it.");
        // If goods from this sale have already been returned, voiding the sale on top of the returns
        // would double-count. Make the cashier resolve the returns first.
        if (await db.Returns.AnyAsync(r => r.SaleId == saleId, ct))
            throw new InvalidOperationException("Goods from this sale have already been returned, so it cannot be voided.");

        // Only the void fields change. Totals, lines and payments stay as recorded.
        row.VoidedAt = at;
        row.VoidReason = reason.Trim();
        row.VoidedByName = voidedByName;
        row.VoidApprovedBy = approvedBy;
        await db.SaveChangesAsync(ct);
        return ToRecord(row);
    }

    /// <summary>
    /// A JSON null in TaxJson gives an empty tax list, while malformed JSON makes Deserialize
    /// throw.
    /// </summary>
    internal static SaleRecord ToRecord(SaleRow r)
    {
        var tax = JsonSerializer.Deserialize<List<TaxBreakdownLine>>(r.TaxJson) ?? new List<TaxBreakdownLine>();
        var totals = new SaleTotals(r.LineCount, r.ItemQuantity, r.SubtotalMinor, r.DiscountMinor,
            r.VatMinor, r.RoundingMinor, r.TotalMinor, tax);
        // Sorting by LineNo and PayNo restores the order AddAsync assigned, whatever order the
        // database returns rows in. Stored integers are cast back to their enums.
        var lines = r.Lines.OrderBy(l => l.LineNo).Select(l => new SaleLineRecord(l.LineId, l.ItemId, l.Name, l.Sku,
            l.Unit, l.UnitPriceMinor, l.Quantity, (Jaldevio.Contracts.Domain.TaxClassification)l.TaxClass,
            l.DiscountPercent, l.DiscountMinor, l.NetMinor, l.VatMinor, l.DiscountApprovedBy)).ToList();
        var payments = r.Payments.OrderBy(p => p.PayNo).Select(p => new SalePaymentRecord(
            (PaymentMethod)p.Method, p.AmountMinor, p.Provider, p.Reference)).ToList();
        return new SaleRecord(r.SaleId, r.ReceiptNo, r.Sequence, r.At, r.CashierId, r.CashierName,
            lines, totals, payments, r.ChangeMinor, r.PrintCount, r.ShiftId, r.CatalogueVersion,
            r.TipCashMinor, r.TipMobileMinor, r.VoidedAt, r.VoidReason, r.VoidedByName, r.VoidApprovedBy);
    }
}
