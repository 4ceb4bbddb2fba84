using Microsoft.EntityFrameworkCore;
using Jaldevio.Hospitality.Core;
using Jaldevio.Hospitality.Core.Dining;

namespace Jaldevio.Hospitality.Data.Stores;

public sealed class TicketStore : ITicketStore
{
    IDbContextFactory<HospitalityDbContext> factory;
    public TicketStore(IDbContextFactory<HospitalityDbContext> factory) => this.factory = factory;

    public async Task<IReadOnlyList<StoredTicket>> ActiveAsync(Station? station, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // a ticket still belongs on a screen only while the kitchen is not finished with it: New or
        // Ready (1 New → 2 Ready), with Done the way out.
        int? st = (int?)station;   // the station as the int EF compares with
        const int settled = (int)OrderStatus.Settled, writtenOff = (int)OrderStatus.WrittenOff, cancelled = (int)OrderStatus.Cancelled;
        const int kindNew = (int)TicketKind.New;
        var over = db.Orders.Where(o => o.Status == settled || o.Status == writtenOff || o.Status == cancelled).Select(o => new { o.OrderId, o.Status });
        // Drops tickets whose order is settled, written off or cancelled. A cancelled order hides only
        // its New tickets, so other kinds stay listed. The status filter keeps just New and Ready.
        var rows = await db.Tickets.AsNoTracking()
            .Where(t => (t.Status == (int)TicketStatus.New || t.Status == (int)TicketStatus.Ready)
                        && (st == null || t.Station == st))
            .Where(t => !over.Any(o => o.OrderId == t.OrderId && (o.Status != cancelled || t.Kind == kindNew)))   // a refire keeps its ticket even across a session cancellation (see cancellation = remake)
            .ToListAsync(ct);
        // Sorting runs in memory after the query. Tickets sort by time and then by order number,
        // so tickets at the same time keep a stable order.
        return rows.OrderBy(r => r.At).ThenBy(r => r.OrderNumber).Select(Map.ToStored).ToList();
    }

    public async Task<IReadOnlyList<StoredTicket>> UnprintedAsync(CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // A ticket that has not been printed stays listed even after it moves past New. Only a
        // done ticket is dropped.
        var rows = await db.Tickets.AsNoTracking().Where(t => t.PrintedAt == null && t.Status != (int)TicketStatus.Done).ToListAsync(ct);
        return rows.OrderBy(r => r.At).Select(Map.ToStored).ToList();
    }

    public async Task MarkPrintedAsync(Guid ticketId, DateTimeOffset at, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        // A missing id throws rather than doing nothing, so callers learn the ticket is gone.
        var row = await db.Tickets.FirstOrDefaultAsync(t => t.TicketId == ticketId, ct) ?? throw new InvalidOperationException("That ticket was not found.");
        // Only the first print time is kept, so calling this again for a reprint leaves the stamp
        // as it was.
        row.PrintedAt ??= at;
        await db.SaveChangesAsync(ct);
    }

    public async Task SetStatusAsync(Guid ticketId, TicketStatus status, DateTimeOffset at, CancellationToken ct)   // the console's ready / done marks — stamped server-side
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        var row = await db.Tickets.FirstOrDefaultAsync(t => t.TicketId == ticketId, ct) ?? throw new InvalidOperationException("That ticket was not found.");
        row.Status = (int)status;
        // The first ready time is kept. Moving on to another status, or marking ready again,
        // leaves ReadyAt as it was.
        if (status == TicketStatus.Ready) row.ReadyAt ??= at;
        await db.SaveChangesAsync(ct);
    }
}
