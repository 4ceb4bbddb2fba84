using System.Collections.Generic;
using Jaldevio.Hospitality.Core.Dining;

namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>
/// Each value equals the paper width in millimetres, so it can be used as a number directly.
/// </summary>
public enum PaperWidth { Mm58 = 58, Mm80 = 80 }
public enum LineAlign { Left, Center, Right }

/// <summary>Persistence for till settings. Keys used: printer, receipt (schema v7).</summary>
public interface ISettingsStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);
    Task SetAsync(string key, string value, CancellationToken ct);
}

/// <summary>Delivers ESC/POS bytes to a physical printer.</summary>
public interface IPrintTransport
{
    /// <exception cref="PrintException">Delivery failed — the caller decides skip-and-keep (§15).</exception>
    Task SendAsync(PrintPayload payload, CancellationToken ct);
}

/// <summary>
/// One transport per profile, so changing the printer settings means creating a new transport.
/// </summary>
public interface IPrintTransportFactory
{
    IPrintTransport Create(PrinterProfile profile);
}

/// <summary>Lists connected printers for the setup screen so the user picks rather than types.</summary>
public interface IPrinterDiscovery
{
    IReadOnlyList<string> WindowsPrinters();
    IReadOnlyList<string> SerialPorts();
}

/// <summary>
/// These strings are stored keys; changing one orphans the value already saved under the old key.
/// </summary>
public static class SettingKeys
{
    public const string Printer = "printer";
    public const string Receipt = "receipt";
    public const string ServiceCharge = "service_charge";

    // ── Hotel settings ──
    public const string RequireGuestDetails = "front_desk_require_details";
    /// <summary>
    /// Check-out time is kept as a setting string, read back by key.
    /// </summary>
    public const string CheckOutTime = "front_desk_checkout_time";
    public const string AutoAudit = "front_desk_auto_audit";

    /// <summary>Restaurant setting: does this site collect tips?
    /// Site-scoped, not role-scoped (d3).</summary>
    public const string TipsEnabled = "tips_enabled";
}

/// <summary>What is attached, if anything. Matches the server's printer anchor set exactly.</summary>
public enum PrinterKind
{
    /// <summary>
    /// None is first, so a default PrinterKind is None.
    /// </summary>
    None,
    Network,
    WindowsPrinter,
    Serial,

    /// <summary>No printer, printer is off, or printing is failing — the sale and the document still
    /// go out through the in-app receipt page. Optional printing is a mode, not an error path
    /// (d53-hotel-pos-microsite-frontdesk.md §4): a site with no printer runs its till paperless.</summary>
    WindowsPage,
}
