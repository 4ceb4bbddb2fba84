
namespace Jaldevio.Hospitality.Core.Rooms;

/// <summary>What running the night audit would do, shown before any button is pressed.</summary>
public sealed record AuditPreview(BusinessDay Day, string? Problem, NightAuditResult? Result)
{
    /// <summary>Whether <see cref="NightAuditDesk.RunAsync"/> would do anything.</summary>
    public bool CanRun => Problem is null && Result is not null;
}

/// <summary>What running the audit left behind.</summary>
public sealed record AuditOutcome(NightAuditResult? Result, string? Problem)
{
    public bool Ok => Result is not null;
}

/// <summary>One automatic run, possibly several when the desk was left idle for more than one night.</summary>
public sealed record AutoAuditOutcome(
    IReadOnlyList<NightAuditResult> Ran,
    string? StoppedBecause);

/// <summary>
/// Runs the night audit for the desk's current business date: a preview that writes nothing, a run
/// that writes, and an automatic catch-up over missed nights.
/// </summary>
public sealed class NightAuditDesk
{
    readonly IBusinessDayStore days;
    readonly IBookingStore bookings;
    readonly IFolioStore folios;
    readonly IRoomSetupStore setup;
    readonly ICatalogueStore catalogue;
    readonly ISyncStateStore state;
    readonly IFrontDeskStore desk;
    readonly TimeProvider time;

    public NightAuditDesk(IBusinessDayStore days, IBookingStore bookings, IFolioStore folios,
        IRoomSetupStore setup, ICatalogueStore catalogue, ISyncStateStore state,
        IFrontDeskStore desk, TimeProvider time)
    {
        this.days = days;
        this.bookings = bookings;
        this.folios = folios;
        this.setup = setup;
        this.catalogue = catalogue;
        this.state = state;
        this.desk = desk;
        this.time = time;
    }

    async Task<BusinessDay> DayAsync(CancellationToken ct)
    {
        var day = await days.GetAsync(ct);
        if (day is not null) return day;
        // With no business date stored yet, the desk starts on today's local date and reads it
        // back, so every caller gets a stored day and never null.
        await days.StartAsync(DateOnly.FromDateTime(time.GetLocalNow().DateTime), ct);
        return (await days.GetAsync(ct))!;
    }

    async Task<RateBook> RatesAsync(CancellationToken ct)
    {
        var types = await setup.RoomTypesAsync(true, ct);
        var plans = await setup.RatePlansAsync(true, ct);
        // Only the night items named by room types are fetched, so the rate book holds just what
        // pricing a night needs.
        var items = await catalogue.FindByIdsAsync(types.Select(t => t.NightItemId).ToArray(), ct);
        return new RateBook(types, plans, items);
    }

    /// <summary>The date the desk is currently on.</summary>
    public async Task<BusinessDay> TodayAsync(CancellationToken ct) => await DayAsync(ct);

    /// <summary>
    /// Whether the audit of the current business date is overdue: the check-out time of the
    /// following day has been reached.
    /// </summary>
    public static bool IsDue(BusinessDay day, TimeOnly checkOut, DateTime nowLocal)
        => nowLocal >= day.Current.AddDays(1).ToDateTime(checkOut);

    /// <summary>
    /// Runs every audit that is due and stops where a person has to decide.
    ///
    /// A desk left alone for a weekend finds several nights still open; each of them is run in
    /// turn, up to a month of them.
    ///
    /// It stops, and says what stopped it, when a night has rooms that cannot be priced or a
    /// rate sheet that does not price one. It leaves nothing silently uncharged.
    /// </summary>
    public async Task<AutoAuditOutcome> RunIfForgottenAsync(TimeOnly checkOut, DateTime nowLocal, CancellationToken ct = default)
    {
        var ran = new List<NightAuditResult>();
        // Each pass audits one night and moves the date forward by one; 31 passes caps the
        // catch-up, so a desk idle since 40 nights ago runs 31 and then asks for a person.
        for (var pass = 0; pass < 31; pass++)
        {
            // The day is re-read on every pass because the previous run moved it forward.
            var day = await DayAsync(ct);
            if (!IsDue(day, checkOut, nowLocal)) return new AutoAuditOutcome(ran, null);

            var preview = await PreviewAsync(ct);
            if (!preview.CanRun)
                return new AutoAuditOutcome(ran, preview.Problem ?? "The audit cannot run.");
            // A night with any unpriced room is left for a person rather than posted partly, and
            // only the first such room is named in the message.
            if (preview.Result!.NotPosted.Count > 0)
                return new AutoAuditOutcome(ran,
                    $"The night of {day.Current:dd MMM} has rooms that cannot be priced: {preview.Result.NotPosted[0]}");

            // A successful run advances the date, so the next pass checks the following night
            // against the same clock reading.
            var outcome = await RunAsync(Automatic, ct);
            if (!outcome.Ok)
                return new AutoAuditOutcome(ran, outcome.Problem);
            ran.Add(outcome.Result!);
        }
        return new AutoAuditOutcome(ran, "More than a month of nights were overdue; run the rest by hand.");
    }

    /// <summary>The runs already made, newest first, for the page that lists them.</summary>
    public async Task<IReadOnlyList<NightAuditRecord>> HistoryAsync(int take, CancellationToken ct = default)
        => await days.AuditsAsync(take, ct);

    /// <summary>
    /// The thing the button asks about, without pressing it. Its wording is settled in Core,
    /// so every edition says the same about the same night.
    /// </summary>
    public async Task<AuditPreview> PreviewAsync(CancellationToken ct = default)
    {
        var day = await DayAsync(ct);
        var booked = await bookings.HoldingAsync(ct);
        var problem = NightAudit.Problem(day, day.Current, booked);
        if (problem is not null) return new AuditPreview(day, problem, null);

        // The preview prices copies rebuilt from snapshots, so pricing cannot alter the folios the
        // stores handed back.
        var open = (await folios.OpenAsync(ct)).Select(f => Folio.FromSnapshot(f.Item.Snapshot())).ToList();
        // The preview runs under an empty actor id with the name "preview", and the next day it
        // returns is dropped since nothing is written.
        var (result, _, prob) = NightAudit.Run(day, booked, open, await RatesAsync(ct),
            Guid.Empty, "preview", time.GetUtcNow(), (await state.GetAsync(ct)).CatalogueVersion);
        return new AuditPreview(day, prob, result);
    }

    /// <summary>
    /// Runs the night, as <paramref name="by"/>. The write is the store's one transaction.
    /// </summary>
    public async Task<AuditOutcome> RunAsync(Jaldevio.Hospitality.Core.Dining.Actor by, CancellationToken ct = default)
    {
        var day = await DayAsync(ct);
        var booked = await bookings.HoldingAsync(ct);
        var open = await folios.OpenAsync(ct);
        var now = time.GetUtcNow();

        // Unlike the preview, the run prices the store's own folio objects, whose changed state is
        // what gets written.
        var (result, next, problem) = NightAudit.Run(day, booked, open.Select(f => f.Item).ToList(), await RatesAsync(ct),
            by.Id, by.Name, now, (await state.GetAsync(ct)).CatalogueVersion);
        if (result is null) return new AuditOutcome(null, problem);

        // Only folios that received a charge are passed to the write, so untouched folios are not
        // saved.
        var posted = result.Posted.Select(p => p.FolioId).ToHashSet();
        try
        {
            // The new business day, the charged folios and the result go through as one write, so
            // either all of them land or none do.
            await desk.RunNightAuditAsync(next, open.Where(f => posted.Contains(f.Item.FolioId)).ToList(),
                result, by.Name, now, ct);
        }
        catch (ConcurrencyConflictException)
        {
            // The priced snapshot no longer matches the folio, or another desk audited this
            // night first. Nothing was written; the desk says so and the page re-prices.
            return new AuditOutcome(null, "Another desk audited this night, or a folio changed while the audit ran. Nothing was saved. Look again.");
        }
        return new AuditOutcome(result, null);
    }

    /// <summary>The actor an automatic run is made under.</summary>
    public static readonly Jaldevio.Hospitality.Core.Dining.Actor Automatic =
        new(Guid.Empty, "Automatic audit");
}
