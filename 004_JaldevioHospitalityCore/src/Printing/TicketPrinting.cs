namespace Jaldevio.Hospitality.Core.Printing;

using Jaldevio.Hospitality.Core.Dining;

/// <summary>
/// Coordinates printing an order ticket to the kitchen or bar printer, and of the rest
/// of the unprinted queue behind it.
/// </summary>
/// <remarks>
/// <para>If printing a ticket fails — printer off, out of paper — the queue still holds it,
/// and <see cref="PrintPendingAsync"/> comes back for it.</para>
///
/// <para>One at a time, always. Several stations may have unprinted tickets; they go out
/// in order, and an error at one station does not stop the others.</para>
/// </remarks>
public sealed class TicketPrinting(ISettingsStore settings, IPrintTransportFactory transports,
    ITicketStore tickets, TimeProvider time)
{
    public const string KitchenKey = "printer.kitchen";
    public const string BarKey = "printer.bar";
    /// <summary>
    /// Only Kitchen and Bar have a printer key; any other station maps to null and so has no
    /// printer of its own.
    /// </summary>
    private static string? KeyFor(Station s) => s switch
    {
        Station.Kitchen => KitchenKey,
        Station.Bar => BarKey,
        _ => null,
    };
    /// <summary>
    /// Holds PrintPendingAsync to a single run at a time, so two runs cannot print the same queued
    /// ticket twice.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>This station's own printer — possibly <c>None</c>, and never falls back.</summary>
    public async Task<PrinterProfile> GetOwnProfileAsync(Station station, CancellationToken ct = default)
    {
        var key = KeyFor(station);
        return key is null
            ? PrinterProfile.None
            : PrinterProfile.FromJson(await settings.GetAsync(key, ct));
    }

    public async Task<PrinterProfile> GetProfileAsync(Station station, CancellationToken ct)
    {
        // A station with no printer of its own prints a ticket to the shared one — a small
        // venue has a single printer.
        var own = await GetOwnProfileAsync(station, ct);
        // Only an own printer of kind None falls back to the shared "printer" setting; any other
        // kind is used even if the shared one is also set.
        return own.Kind != PrinterKind.None ? own
            : PrinterProfile.FromJson(await settings.GetAsync(SettingKeys.Printer, ct));
    }

    /// <summary>
    /// Saving a station's printer deliberately saves that station's own — if it is None, it
    /// stays None and the station goes on borrowing the shared printer.
    /// </summary>
    public Task SaveProfileAsync(Station station, PrinterProfile profile, CancellationToken ct = default)
    {
        // Only Kitchen and Bar have a key; saving for any other station throws, since it has
        // nowhere to be stored.
        var key = KeyFor(station) ?? throw new ArgumentException(
            "Counter items have no ticket printer.", nameof(station));
        return settings.SetAsync(key, PrinterProfile.ToJson(profile), ct);
    }

    /// <summary>Print one ticket to its station's printer.</summary>
    public async Task<PrintResult> PrintAsync(Ticket ticket, CancellationToken ct)
    {
        var profile = await GetProfileAsync(ticket.Station, ct);
        if (profile.Kind == PrinterKind.None)
            return PrintResult.Failed(
                $"No printer is set up for the {TicketRenderer.StationName(ticket.Station).ToLowerInvariant()}. " +
                "A manager can choose one in Settings.");

        var lines = TicketRenderer.Render(ticket, profile);
        var bytes = EscPos.Build(lines, profile, openDrawer: false);

        // A ticket goes out once per copy the station is set up for.
        PrintResult result = PrintResult.Done("Printed.");
        // Each copy is sent on a fresh transport. If a later copy fails, the earlier copies have
        // already printed, but the whole ticket is reported as failed and stays queued, so a retry
        // prints all copies again.
        for (var copy = 0; copy < profile.Copies; copy++)
        {
            try { await transports.Create(profile).SendAsync(new PrintPayload(bytes, lines), ct); result = PrintResult.Done("Printed."); }
            catch (PrintException ex) { return PrintResult.Failed(ex.Message); }
        }
        // With zero copies the loop never runs, and the ticket still counts as printed.
        return result;
    }

    /// <summary>Print a test ticket to the given printer.</summary>
    public async Task<PrintResult> PrintTestAsync(Station station, PrinterProfile profile, CancellationToken ct = default)
    {
        if (profile.Kind == PrinterKind.None) return PrintResult.Failed("Choose a printer type first.");
        var ticket = new Ticket(Guid.NewGuid(), Guid.NewGuid(), 0, "TEST", "Jaldevio Hospitality",
            station, 1, TicketKind.New, time.GetUtcNow(),
            [new TicketLine("Test item", 1, "If you can read this, the printer works", 0)]);
        var lines = TicketRenderer.Render(ticket, profile);
        try { await transports.Create(profile).SendAsync(new PrintPayload(EscPos.Build(lines, profile, openDrawer: false), lines), ct); return PrintResult.Done("Printed."); }
        catch (PrintException ex) { return PrintResult.Failed(ex.Message); }
    }

    /// <summary>
    /// Print every unprinted ticket, kitchen and bar alike.
    /// </summary>
    /// <remarks>
    /// Runs one at a time. If a station's printer fails on a ticket, everything else it holds
    /// is left queued rather than tried one by one.
    /// </remarks>
    public async Task<TicketPrintReport> PrintPendingAsync(CancellationToken ct)
    {
        // Waits for any run already going before starting, so runs never overlap.
        await _one.WaitAsync(ct);
        try
        {
            var problems = new List<string>();
            var failed = new HashSet<Station>();
            var printed = 0;

            foreach (var stored in await tickets.UnprintedAsync(ct))
            {
                var station = stored.Ticket.Station;
                // Once a station has failed, its later tickets are skipped for this run, so they
                // stay behind the failed one in order.
                if (failed.Contains(station)) continue;

                var result = await PrintAsync(stored.Ticket, ct);
                if (!result.Ok)
                {
                    failed.Add(station);
                    problems.Add($"{TicketRenderer.StationName(station)}: {result.Message}");
                    continue;
                }
                // A ticket is marked printed only after every copy has gone out; a failed one
                // stays unprinted for the next run.
                await tickets.MarkPrintedAsync(stored.Ticket.TicketId, time.GetUtcNow(), ct);
                printed++;
            }
            return new TicketPrintReport(printed, problems);
        }
        finally { _one.Release(); }
    }
}

/// <summary>How many queued tickets printed, and what went wrong.</summary>
public sealed record TicketPrintReport(int Printed, IReadOnlyList<string> Problems);
