using System.Drawing.Printing;
using System.IO.Ports;

using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Hardware;

/// <summary>
/// Lists what Windows already knows about: installed printers and the COM ports they might be on.
/// </summary>
public sealed class PrinterDiscovery : IPrinterDiscovery
{
    public IReadOnlyList<string> WindowsPrinters()
    {
        // Any failure to enumerate yields an empty list, so a settings screen shows no choices
        // rather than crashing.
        try { return PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    public IReadOnlyList<string> SerialPorts()
    {
        // Sorting by length first keeps COM2 ahead of COM10, which a plain string sort would
        // reverse.
        try { return SerialPort.GetPortNames().OrderBy(x => x.Length).ThenBy(x => x, StringComparer.OrdinalIgnoreCase).ToList(); }
        catch (Exception) { return Array.Empty<string>(); }
    }
}
