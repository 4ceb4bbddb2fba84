using System.Text.Json;

namespace Jaldevio.Hospitality.Core.Printing;

/// <summary>Which printer the till uses.</summary>
public sealed record PrinterProfile(
    PrinterKind Kind = PrinterKind.None,
    string Target = "",
    PaperWidth Paper = PaperWidth.Mm80,
    bool CutPaper = true,
    bool OpenDrawerOnCash = false,
    int Copies = 1)
{
    /// <summary>
    /// Characters per line on the standard font: 32 for 58 mm paper, 48 for anything else.
    /// </summary>
    public int Columns => Paper == PaperWidth.Mm58 ? 32 : 48;

    /// <summary>Error text for the printer settings screen, or null.</summary>
    public string? Validate()
    {
        // Copies are checked first, so a bad copy count is reported even when the address is also
        // wrong.
        if (Copies is < 1 or > 5) return "Copies must be between 1 and 5.";
        return Kind switch
        {
            PrinterKind.None => null,
            PrinterKind.Network => PrinterTarget.ParseNetwork(Target) is null
                ? "Type the printer's address, for example 192.168.1.50." : null,
            PrinterKind.Serial => PrinterTarget.ParseSerial(Target) is null
                ? "Type the COM port, for example COM5 (or COM5@19200)." : null,
            PrinterKind.WindowsPrinter => string.IsNullOrWhiteSpace(Target) ? "Choose the printer from the list." : null,
            PrinterKind.WindowsPage => null,
            _ => "Unknown printer type.",
        };
    }

    /// <summary>
    /// Printer kind None; FromJson falls back to it on empty or unreadable settings.
    /// </summary>
    public static readonly PrinterProfile None = new();

    public static string ToJson(PrinterProfile p) => JsonSerializer.Serialize(p);
    public static PrinterProfile FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return None;
        try { return JsonSerializer.Deserialize<PrinterProfile>(json) ?? None; }
        catch (JsonException) { return None; } // a corrupt setting must not stop a sale printing
    }
}

/// <summary>Reading a network or serial printer address. Format in one place.</summary>
public static class PrinterTarget
{
    /// <summary>9100 is the port every ESC/POS network printer listens on.</summary>
    public const int DefaultNetworkPort = 9100;
    public const int DefaultBaud = 9600;

    public static (string Host, int Port)? ParseNetwork(string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0 || t.Contains(' ') || t.Contains("://")) return null; // no scheme, no spaces
        var colon = t.LastIndexOf(':');
        if (colon < 0) return (t, DefaultNetworkPort);
        if (colon == 0 || colon == t.Length - 1) return null; // bare ":9100" or "host:"
        // The port must be 1-65535; a non-numeric or out-of-range port rejects the whole address.
        return int.TryParse(t[(colon + 1)..], out var port) && port is > 0 and < 65536
            ? (t[..colon], port) : null;
    }

    public static (string Port, int Baud)? ParseSerial(string? text)
    {
        // Upper-cased so "com5" and "COM5" are the same port.
        var t = (text ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0) return null;
        var at = t.IndexOf('@');
        var port = at < 0 ? t : t[..at];
        // Windows port names run COM1-COM256. Anything else is a typo we should not trust.
        if (!port.StartsWith("COM") || port.Length < 4 || !port[3..].All(char.IsAsciiDigit)) return null;
        if (at < 0) return (port, DefaultBaud);
        // Baud must be 1200-921600; "COM5@19200" gives (COM5, 19200), and "COM5@" is rejected.
        return int.TryParse(t[(at + 1)..], out var baud) && baud is >= 1200 and <= 921600
            ? (port, baud) : null;
    }
}
