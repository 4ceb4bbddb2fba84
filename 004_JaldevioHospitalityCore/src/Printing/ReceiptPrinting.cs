using Jaldevio.Hospitality.Core.Dining;
using Jaldevio.Hospitality.Core.Returns;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Core.Shifts;

namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>
/// Ties the pieces together: settings -> printer -> transport -> bytes.
/// This is what the till calls. It never throws for a <b>failed print</b> -
/// that is reported back as a <see cref="PrintResult"/> so that a paper or
/// connection problem is a message on screen and <b>never</b> a lost sale.
/// </summary>
public sealed class ReceiptPrinting
{
    private readonly ISettingsStore _settings;
    private readonly IPrintTransportFactory _transports;

    public ReceiptPrinting(ISettingsStore settings, IPrintTransportFactory transports)
    {
        _settings = settings;
        _transports = transports;
    }

    /// <summary>
    /// The "printer" and "receipt" keys used here must match the ones the save methods write under.
    /// </summary>
    public async Task<PrinterProfile> GetProfileAsync(CancellationToken ct = default)
        => PrinterProfile.FromJson(await _settings.GetAsync(SettingKeys.Printer, ct));

    public async Task<ReceiptSettings> GetReceiptSettingsAsync(CancellationToken ct = default)
        => ReceiptSettings.FromJson(await _settings.GetAsync(SettingKeys.Receipt, ct));

    public Task SaveProfileAsync(PrinterProfile p, CancellationToken ct = default)
        => _settings.SetAsync(SettingKeys.Printer, PrinterProfile.ToJson(p), ct);

    public Task SaveReceiptSettingsAsync(ReceiptSettings s, CancellationToken ct = default)
        => _settings.SetAsync(SettingKeys.Receipt, ReceiptSettings.ToJson(s), ct);

    /// <summary>What the receipt layout looks like - for the preview pane and tests.</summary>
    public async Task<IReadOnlyList<ReceiptLine>> LayoutAsync(
        SaleRecord sale, string tillName, bool reprint = false, CancellationToken ct = default)
    {
        var receipt = await GetReceiptSettingsAsync(ct);
        var profile = await GetProfileAsync(ct);
        return ReceiptRenderer.Render(sale, receipt, profile, tillName, reprint: reprint);
    }

    /// <summary>
    /// Print a sale. Returns whether it worked; on failure the message says why
    /// so staff and the manager can act.
    /// </summary>
    public async Task<PrintResult> PrintSaleAsync(
        SaleRecord sale, string? tillName, bool reprint = false, CancellationToken ct = default)
    {
        var profile = await GetProfileAsync(ct);
        // This check happens before the receipt settings load, so a till with no printer never
        // reads them.
        if (profile.Kind == PrinterKind.None)
            return PrintResult.Failed("No printer is set up yet. A manager can choose one in Settings.");

        var receipt = await GetReceiptSettingsAsync(ct);
        var lines = ReceiptRenderer.Render(sale, receipt, profile, tillName, reprint: reprint);
        // The drawer opens only on a first print that includes a cash payment. A reprint never
        // opens it, so a copy cannot be used to get at the cash.
        var drawer = profile.OpenDrawerOnCash && !reprint
                     && sale.Payments.Any(p => p.Method == PaymentMethod.Cash);
        return await SendAsync(profile, lines, drawer, ct);
    }

    /// <summary>What a bill looks like - for the preview and for tests. Not <b>paid</b>.</summary>
    public async Task<IReadOnlyList<ReceiptLine>> LayoutBillAsync(
        Order order, ServiceChargePolicy policy, string? tillName, CancellationToken ct = default)
    {
        var receipt = await GetReceiptSettingsAsync(ct);
        var profile = await GetProfileAsync(ct);
        return BillRenderer.Render(order, policy, receipt, profile, tillName);
    }

    /// <summary>
    /// Print a bill - the thing a waiter brings and what the guest keeps. Reports
    /// on <b>what happened</b>, which is never that the customer has paid.
    /// </summary>
    public async Task<PrintResult> PrintBillAsync(
        Order order, ServiceChargePolicy policy, string? tillName, CancellationToken ct = default)
    {
        var profile = await GetProfileAsync(ct);
        if (profile.Kind == PrinterKind.None)
            return PrintResult.Failed("No printer is set up yet. A manager can choose one in Settings.");

        var receipt = await GetReceiptSettingsAsync(ct);
        var lines = BillRenderer.Render(order, policy, receipt, profile, tillName);
        return await SendAsync(profile, lines, drawer: false, ct);
    }

    /// <summary>The refund slip - for the preview pane and for tests.</summary>
    public async Task<IReadOnlyList<ReceiptLine>> LayoutReturnAsync(
        ReturnRecord r, string? tillName, bool reprint, CancellationToken ct = default)
    {
        var receipt = await GetReceiptSettingsAsync(ct);
        var profile = await GetProfileAsync(ct);
        return ReturnRenderer.Render(r, receipt, profile, tillName, reprint: reprint);
    }

    /// <summary>Print the refund slip a manager signs and a customer keeps.</summary>
    public async Task<PrintResult> PrintReturnAsync(
        ReturnRecord r, string? tillName, bool reprint, CancellationToken ct = default)
    {
        var profile = await GetProfileAsync(ct);
        if (profile.Kind == PrinterKind.None)
            return PrintResult.Failed("No printer is set up yet. A manager can choose one in Settings.");

        var receipt = await GetReceiptSettingsAsync(ct);
        var lines = ReturnRenderer.Render(r, receipt, profile, tillName, reprint: reprint);

        // A cash refund is a drawer opening, like it is on a sale.
        return await SendAsync(profile, lines,
            drawer: profile.OpenDrawerOnCash && !reprint && r.RefundMethod == PaymentMethod.Cash,
            ct);
    }

    /// <summary>What a Z report looks like - for the preview and for tests.</summary>
    public async Task<IReadOnlyList<ReceiptLine>> LayoutShiftReportAsync(
        ShiftRecord shift, ShiftSummary summary, long? counted, string? tillName, CancellationToken ct = default)
    {
        var receipt = await GetReceiptSettingsAsync(ct);
        var profile = await GetProfileAsync(ct);
        return ShiftReport.Render(shift, summary, counted, receipt, profile, tillName);
    }

    /// <summary>
    /// Print the end-of-shift takings sheet. No drawer kick - the drawer has
    /// already been counted and taken out, that is rather the point.
    /// </summary>
    public async Task<PrintResult> PrintShiftReportAsync(
        ShiftRecord shift, ShiftSummary summary, long? counted, string? tillName,
        CancellationToken ct = default)
    {
        var profile = await GetProfileAsync(ct);
        if (profile.Kind == PrinterKind.None)
            return PrintResult.Failed("No printer is set up yet. A manager can choose one in Settings.");

        var receipt = await GetReceiptSettingsAsync(ct);
        var lines = ShiftReport.Render(shift, summary, counted, receipt, profile, tillName);
        return await SendAsync(profile, lines, drawer: false, ct);
    }

    /// <summary>A short sheet proving the printer works. For the Settings page.</summary>
    public async Task<PrintResult> PrintTestAsync(
        PrinterProfile profile, string? tillName, CancellationToken ct = default)
    {
        // The profile is checked before its kind, so a bad profile shows its own message even when
        // no printer is chosen. The profile passed in is tested without being saved.
        var problem = profile.Validate();
        if (problem is not null) return PrintResult.Failed(problem);
        if (profile.Kind == PrinterKind.None)
            return PrintResult.Failed("Choose a printer type first.");

        var lines = ReceiptRenderer.RenderTest(profile, tillName);
        return await SendAsync(profile, lines, drawer: false, ct);
    }

    /// <summary>
    /// Kick the cash drawer on its own - a cash pay-out, a till float change,
    /// a fix. Only a real receipt printer can do this; a page printer
    /// cannot, and saying so is more honest than a silent 'done'.
    /// </summary>
    public async Task<PrintResult> OpenDrawerAsync(CancellationToken ct = default)
    {
        var profile = await GetProfileAsync(ct);
        // A page printer has no drawer port, so it is refused here just like having no printer at
        // all.
        if (profile.Kind is PrinterKind.None or PrinterKind.WindowsPage)
            return PrintResult.Failed(
                "The cash drawer opens through a receipt printer. Set one up in Settings.");

        // An empty line list goes with the drawer bytes, so nothing is printed; only the kick is
        // sent, and it is sent once whatever the copy count.
        return await SendRawAsync(profile,
            new PrintPayload(EscPos.Drawer, Array.Empty<ReceiptLine>()), ct);
    }

    /// <summary>
    /// Copies are sent one after another, each with the same bytes, so a drawer kick built into
    /// them fires once per copy. With zero or fewer copies nothing is sent and "Printed." is still
    /// returned.
    /// </summary>
    private async Task<PrintResult> SendAsync(
        PrinterProfile profile, IReadOnlyList<ReceiptLine> lines, bool drawer, CancellationToken ct)
    {
        // The bytes are built once and reused for every copy. The lines travel alongside them so a
        // page printer can lay the slip out itself.
        var bytes = EscPos.Build(lines, profile, drawer);
        var result = PrintResult.Done("Printed.");

        // Copies are sequential; the first failure stops the run and is reported.
        for (var copy = 0; copy < profile.Copies; copy++)
        {
            result = await SendRawAsync(profile, new PrintPayload(bytes, lines), ct);
            if (!result.Ok) return result;
        }
        return result;
    }

    /// <summary>
    /// Only a PrintException becomes a failed result. Anything else, cancellation included, still
    /// reaches the caller as an exception.
    /// </summary>
    private async Task<PrintResult> SendRawAsync(
        PrinterProfile profile, PrintPayload payload, CancellationToken ct)
    {
        try
        {
            // A fresh transport is created for every send, so each copy and each drawer kick goes
            // through one built from the profile as it stands.
            await _transports.Create(profile).SendAsync(payload, ct);
            return PrintResult.Done("Printed.");
        }
        catch (PrintException pe)
        {
            return PrintResult.Failed(pe.Message);
        }
    }
}
