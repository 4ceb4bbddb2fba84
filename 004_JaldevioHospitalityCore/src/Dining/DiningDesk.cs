using Jaldevio.Hospitality.Core.Sales;

namespace Jaldevio.Hospitality.Core.Dining;

/// <summary>
/// Answering for every dining change (Dining ADR §6.4). Each one loads the
/// order under its version, asks the aggregate, and saves what came back. On a
/// version conflict it starts again from the row that won (§10.3); after a
/// short number of tries it says so, and nothing was written.
/// </summary>
public sealed class DiningDesk
{
    private readonly IFloorStore floor;
    private readonly IOrderStore orders;
    private readonly TimeProvider time;

    // Attempts against concurrency conflicts before reporting that nothing was
    // written.
    private const int Attempts = 3;

    public DiningDesk(IFloorStore floor, IOrderStore orders, TimeProvider time)
    {
        this.floor = floor;
        this.orders = orders;
        this.time = time;
    }

    // --- reading ---------------------------------------------------------

    private static OrderCard Card(Order o) => new(
        o.OrderId, o.Number, o.Label, o.Covers, o.Status, o.WaiterName, o.OpenedAt,
        o.Totals().TotalMinor, o.HasPending);

    /// <summary>The floor: every table in use with its state, and the orders at the bar.</summary>
    public async Task<FloorBoard> BoardAsync(CancellationToken ct = default)
    {
        var sections = (await floor.SectionsAsync(includeInactive: false, ct))
            .ToDictionary(s => s.SectionId);
        var tables = await floor.TablesAsync(includeInactive: false, ct);
        var open = (await orders.OpenAsync(ct)).Select(s => s.Item).ToList();
        // Bar orders always count. A table order counts only while it has a line that is not
        // voided, so an empty or all-voided order leaves its table showing as free.
        var onTables = open
            .Where(o => o.TableId is null || o.Lines.Any(l => l.Status != LineStatus.Voided))
            .ToList();

        var tiles = tables
            .OrderBy(t => t.SectionId is { } s && sections.TryGetValue(s, out var sec) ? sec.SortOrder : int.MaxValue)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .Select(t =>
            {
                var state = FloorRules.StateOf(t.TableId, onTables);
                var attached = onTables
                    .Where(o => o.TableId == t.TableId)
                    .OrderBy(o => o.OpenedAt).Select(Card).FirstOrDefault();
                // Tables without a known section get an empty section name rather than null.
                var section = t.SectionId is { } sid && sections.TryGetValue(sid, out var s) ? s.Name : "";
                return new TableTile(t, section, state, attached);
            })
            .ToList();

        var bar = onTables
            .Where(o => o.TableId is null)
            .OrderBy(o => o.OpenedAt)
            .Select(Card)
            .ToList();

        return new FloorBoard(tiles, bar);
    }

    /// <summary>The last closed bills, for reprinting.</summary>
    public Task<IReadOnlyList<Stored<Order>>> RecentClosedAsync(int take, CancellationToken ct)
        => orders.RecentClosedAsync(take, ct);

    /// <summary>One order, freshly read, with the version to save against.</summary>
    public async Task<DeskResult> GetAsync(Guid orderId, CancellationToken ct = default)
    {
        var stored = await orders.GetAsync(orderId, ct);
        return stored is null
            ? DeskResult.Fail("That order no longer exists.")
            : new DeskResult(true, null, stored.Item, stored.Version);
    }

    // --- opening ---------------------------------------------------------

    /// <summary>
    /// Open an order. A dine-in order starts on a table in use; when that table
    /// already has an open order, that order is returned instead. Any other kind
    /// starts on the bar, labelled by who it is for.
    /// </summary>
    public async Task<DeskResult> OpenAsync(OrderKind kind, Guid? tableId, string label,
        int covers, Actor by, CancellationToken ct = default)
    {
        var name = (label ?? "").Trim();
        if (kind == OrderKind.DineIn)
        {
            if (tableId is null) return DeskResult.Fail("Choose the table.");
            var tables = await floor.TablesAsync(includeInactive: false, ct);
            var table = tables.FirstOrDefault(t => t.TableId == tableId);
            if (table is null) return DeskResult.Fail("That table is not in use. Choose another.");

            // A table that already has an open order hands that order back.
            var open = (await orders.OpenAsync(ct)).FirstOrDefault(
                s => s.Item.TableId == tableId);
            if (open is not null)
                return new DeskResult(true, null, open.Item, open.Version);

            // A dine-in order is always labelled with the table name; the label passed in is
            // ignored.
            name = table.Name;
        }
        else
        {
            // Non-dine-in orders never carry a table, even if the caller passed one.
            tableId = null;
        }

        var id = Guid.NewGuid();
        var number = await orders.NextNumberAsync(ct);
        var (order, error) = Order.Open(id, number, kind, tableId, name, covers,
            by.Id, by.Name, time.GetUtcNow());
        if (order is null) return DeskResult.Fail(error ?? "The order could not be opened.");

        await orders.CreateAsync(order, ct);
        // A freshly created row is saved against version 1, the version the next change must
        // present.
        return new DeskResult(true, null, order, 1);
    }

    // --- the change helpers ---------------------------------------------

    /// <summary>
    /// Load the order, apply <paramref name="change"/>, save the result and the
    /// optional kitchen tickets together (ADR §4.6: the new state and its
    /// ticket are made together, on one predecessor).
    /// </summary>
    public async Task<DeskResult> ChangeAsync(Guid orderId,
        Func<Order, (OrderResult Result, IReadOnlyList<Ticket>? Tickets)> change,
        CancellationToken ct)
    {
        // Each pass rereads the row, so a retry applies the change to the state that won, not to
        // the copy that lost. On the third conflict the catch filter no longer matches and the
        // ConcurrencyConflictException leaves this method.
        for (var attempt = 1; ; attempt++)
        {
            var stored = await orders.GetAsync(orderId, ct);
            if (stored is null) return DeskResult.Fail("That order no longer exists.");

            var order = stored.Item;
            // The change mutates the loaded order in place. Only a successful result gets as far
            // as the save, so a refused change writes nothing.
            var (result, tickets) = change(order);
            if (!result.Ok) return DeskResult.Fail(result.Problem ?? "That change is not allowed.");

            try
            {
                // An empty ticket list is passed as null, so the store sees "no tickets" in one
                // form only. The caller still gets an empty list back from the line below.
                var version = await orders.SaveAsync(order, stored.Version, tickets is { Count: > 0 } ? tickets : null, ct);
                return new DeskResult(true, null, order, version, tickets ?? []);
            }
            catch (ConcurrencyConflictException) when (attempt < Attempts)
            {
                // Another terminal saved first. Start again from the row that won.
            }
        }
    }

    private Task<DeskResult> Simple(Guid orderId,
        Func<Order, OrderResult> change, CancellationToken ct)
        => ChangeAsync(orderId, o => (change(o), null), ct);

    // --- changes ---------------------------------------------------------

    /// <summary>Add a catalogue item, resolving its station from the kitchen map.</summary>
    public async Task<DeskResult> AddAsync(Guid orderId, CatalogueEntry item,
        decimal quantity, int course, string note, int seat, CancellationToken ct = default)
    {
        var stations = await floor.ItemStationsAsync(ct);
        var station = stations.TryGetValue(item.ItemId, out var s) ? s : DiningSetup.DefaultStation;
        // The timestamp is taken once, before the retry loop, so every attempt stamps the line
        // with the same time.
        var now = time.GetUtcNow();
        return await Simple(orderId, o => o.Add(item, quantity, station, now, course, note, seat), ct);
    }

    /// <summary>Change a line's quantity (0 voids it, with its ticket).</summary>
    public Task<DeskResult> SetQuantityAsync(Guid orderId, Guid lineId, decimal quantity, CancellationToken ct = default)
        => Simple(orderId, o => o.SetQuantity(lineId, quantity), ct);

    /// <summary>Write or clear a line's special note.</summary>
    public Task<DeskResult> SetNoteAsync(Guid orderId, Guid lineId, string? note, CancellationToken ct = default)
        => Simple(orderId, o => o.SetNote(lineId, note), ct);

    /// <summary>Change the cover count (at least one).</summary>
    public Task<DeskResult> SetCoversAsync(Guid orderId, int covers, CancellationToken ct = default)
        => Simple(orderId, o => o.SetCovers(covers), ct);

    /// <summary>A comp, or the discount the desk lets one person decide alone.</summary>
    public Task<DeskResult> SetDiscountAsync(Guid orderId, Guid lineId, decimal percent,
        Guid? approvedBy, string reason, CancellationToken ct = default)
        => Simple(orderId, o => o.SetDiscount(lineId, percent, approvedBy, reason), ct);

    /// <summary>A 100% comp, which always needs a reason and someone to say yes.</summary>
    public Task<DeskResult> CompAsync(Guid orderId, Guid lineId, string reason,
        Guid? approvedBy, CancellationToken ct = default)
        => Simple(orderId, o => o.Comp(lineId, reason, approvedBy), ct);

    /// <summary>The guest asked for the bill.</summary>
    public Task<DeskResult> RequestBillAsync(Guid orderId, CancellationToken ct = default)
        => Simple(orderId, o => o.RequestBill(), ct);

    /// <summary>Walk an order away before anything was charged or cooked.</summary>
    public Task<DeskResult> CancelAsync(Guid orderId, string? reason, Guid? approvedBy, CancellationToken ct = default)
        => Simple(orderId, o => o.Cancel(reason, approvedBy), ct);

    /// <summary>The unpaid bill was worth writing off.</summary>
    public Task<DeskResult> WriteOffAsync(Guid orderId, string? reason, Guid? approvedBy, CancellationToken ct = default)
        => Simple(orderId, o => o.WriteOff(reason, approvedBy), ct);

    /// <summary>
    /// Send the pending lines. The aggregate decides what is pending; this turns
    /// that into tickets at the time the desk's clock reads now.
    /// </summary>
    public Task<DeskResult> SendAsync(Guid orderId, CancellationToken ct = default)
    {
        // Read once outside the retries, so tickets built on a retry carry the same time as the
        // first try.
        var now = time.GetUtcNow();
        return ChangeAsync(orderId, o =>
        {
            if (o.IsFinished) return (OrderResult.Fail("That order is already closed."), (IReadOnlyList<Ticket>?)null);
            var tickets = o.Send(now);
            // Once something has been sent, a send with nothing pending still succeeds, with an
            // empty ticket list. Only an order that has never sent anything is refused.
            return tickets.Count == 0 && !o.HasSent
                ? (OrderResult.Fail("Nothing to send yet."), (IReadOnlyList<Ticket>?)null)
                : (OrderResult.Success, (IReadOnlyList<Ticket>?)tickets);
        }, ct);
    }

    /// <summary>
    /// Void a line. When it had already been sent there is a cancellation ticket
    /// to print; when it had not, there is nothing for the kitchen to do.
    /// </summary>
    public Task<DeskResult> VoidAsync(Guid orderId, Guid lineId, string reason,
        Guid? approvedBy, CancellationToken ct = default)
    {
        var now = time.GetUtcNow();
        return ChangeAsync(orderId, o =>
        {
            var result = o.Void(lineId, reason, approvedBy);
            if (!result.Ok) return (result, (IReadOnlyList<Ticket>?)null);
            // Built after the void on the already-changed order. A null here means no ticket, for
            // a line that never reached the kitchen.
            var ticket = TicketBuilder.Cancellation(o, lineId, now);
            return (result, ticket is null ? null : (IReadOnlyList<Ticket>)[ticket]);
        }, ct);
    }

    /// <summary>
    /// Move the order to another free table (Dining ADR §8.1). The bill, the
    /// lines and what is at the pass do not change. A table that already holds
    /// an order with live lines cannot take this one. Empty orders already open
    /// on the new table are cancelled first, and the move goes ahead only when
    /// every one of them went.
    /// </summary>
    public async Task<DeskResult> MoveToTableAsync(Guid orderId, Guid tableId,
        CancellationToken ct = default)
    {
        var tables = await floor.TablesAsync(includeInactive: false, ct);
        var table = tables.FirstOrDefault(t => t.TableId == tableId);
        if (table is null) return DeskResult.Fail("That table is not in use. Choose another.");

        // Other open orders already on the target table, excluding the one being moved; a move
        // onto its own table finds none.
        var shadowed = (await orders.OpenAsync(ct))
            .Where(s => s.Item.TableId == tableId && s.Item.OrderId != orderId).ToList();
        // All of these are checked before any is cancelled, so a table holding a live order leaves
        // every order untouched.
        if (shadowed.Any(s => s.Item.Lines.Any(l => l.Status != LineStatus.Voided)))
            return DeskResult.Fail(table.Name + " already has an order. Choose a free table.");

        // Each empty order is cancelled as its own save, one by one. A refusal stops the move, but
        // cancellations already made stay made.
        foreach (var s in shadowed)
            if (!(await CancelAsync(s.Item.OrderId,
                    "Empty order: the table was taken by a move.", null, ct)).Ok)
                return DeskResult.Fail(table.Name + " already has an order. Choose a free table.");

        // The table name is read before the cancellations and passed in, so the order's label
        // follows the new table.
        return await Simple(orderId, o => o.MoveToTable(tableId, table.Name), ct);
    }

    // --- settlement ------------------------------------------------------

    /// <summary>
    /// Settle an order: build and validate the sale outside the aggregate, then
    /// have the sale and the change to the order committed together.
    /// </summary>
    public async Task<SettleOutcome> SettleAsync(Guid orderId,
        IReadOnlyCollection<Guid> lineIds, ServiceChargePolicy policy,
        long extraTipMinor, IReadOnlyList<Jaldevio.Hospitality.Core.Sales.PaymentEntry> payments,
        string shiftId, long catalogueVersion, Actor by, CancellationToken ct = default)
    {
        var stored = await orders.GetAsync(orderId, ct);
        if (stored is null) return new SettleOutcome(null, "That order no longer exists.");

        var order = stored.Item;
        // Checked on the order as read, before a sale id exists or any money is built.
        var problem = BillSettlement.Problem(order, lineIds);
        if (problem is not null) return new SettleOutcome(null, problem);

        var saleId = Guid.NewGuid();
        // A null draft means the payments did not cover the bill, or a tip was taken on a method
        // that cannot carry one.
        var draft = BillSettlement.Build(order, lineIds, policy, extraTipMinor, payments,
            saleId, time.GetUtcNow(), by.Id, by.Name, shiftId, catalogueVersion);
        if (draft is null)
            return new SettleOutcome(null,
                "The payments do not cover the bill. A tip can only be paid in cash or mobile money.");

        // The billing part of the lifecycle, asked before anything is written.
        var ready = order.Settle(lineIds, saleId);
        // Settle changes the in-memory order only; it reaches storage solely through the combined
        // save below.
        if (!ready.Ok) return new SettleOutcome(null, ready.Problem);

        try
        {
            // The sale and the order change are written against the version read at the top. Any
            // save in between by another terminal makes this one conflict.
            var sale = await orders.SettleAsync(order, stored.Version, draft, ct);
            return new SettleOutcome(sale, null);
        }
        catch (ConcurrencyConflictException)
        {
            // Someone else changed the order while the bill was being paid, so
            // nothing was settled. The desk does NOT retry the settlement:
            // money is not retried, and whoever arrives second must look at
            // what the first one did (Dining ADR §10.3).
            return new SettleOutcome(null,
                "The order changed while you were taking payment. Nothing was charged. Open the bill again.");
        }
    }
}

/// <summary>
/// The settlement settings the desk reads: the service charge policy and the
/// tips toggle. Stored as settings rows; a stored service charge that is not
/// valid reads as none (Dining ADR §7.6, §10.2).
/// </summary>
public sealed class DiningSettings
{
    private readonly Printing.ISettingsStore settings;

    public DiningSettings(Printing.ISettingsStore settings) => this.settings = settings;

    public async Task<ServiceChargePolicy> GetServiceChargeAsync(CancellationToken ct = default)
    {
        var raw = await settings.GetAsync("service_charge", ct);
        // Anything missing or not an integer reads as no service charge.
        var policy = int.TryParse(raw, out var p) ? new ServiceChargePolicy(p) : ServiceChargePolicy.None;
        // A stored value that fails its own assertion means 0 (§10.2).
        return policy.Validate() is null ? policy : ServiceChargePolicy.None;
    }

    public async Task<bool> TipsEnabledAsync(CancellationToken ct = default)
        => string.Equals((await settings.GetAsync("tips_enabled", ct))?.Trim(), "1", StringComparison.Ordinal);

    public async Task SaveTipsEnabledAsync(bool on, CancellationToken ct = default)
        => await settings.SetAsync("tips_enabled", on ? "1" : "0", ct);

    /// <summary>Save the service charge percentage; null on success, else what is wrong.</summary>
    public async Task<string?> SaveServiceChargeAsync(ServiceChargePolicy policy, CancellationToken ct = default)
    {
        // Validated before writing, so the store only ever receives a percentage that reads back
        // as itself rather than as none.
        var problem = policy.Validate();
        if (problem is not null) return problem;
        await settings.SetAsync("service_charge", policy.Percent.ToString(), ct);
        return null;
    }
}
