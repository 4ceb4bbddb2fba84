using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Hardware;

/// <summary>
/// Turns a printer profile into a transport. This is the only place outside the printing service that
/// has to know there are four kinds of printer.
/// </summary>
public sealed class PrintTransportFactory : IPrintTransportFactory
{
    public IPrintTransport Create(PrinterProfile profile)
    {
        // Validate runs first so the parse calls below can assume a well-formed target; the
        // null-forgiving Value relies on that.
        var problem = profile.Validate();
        if (problem is not null) throw new PrintException(problem, null);

        switch (profile.Kind)
        {
            case PrinterKind.Network:
                var (host, port) = PrinterTarget.ParseNetwork(profile.Target)!.Value;
                return new NetworkTransport(host, port);

            // Serial profiles serve Bluetooth printers too, since paired printers appear as COM
            // ports.
            case PrinterKind.Serial:
                var serial = PrinterTarget.ParseSerial(profile.Target)!.Value;
                return new SerialTransport(serial.Port, serial.Baud);

            case PrinterKind.WindowsPrinter:
                // The raw name is trimmed here but the page name is not; OpenPrinter needs an
                // exact match.
                return new WindowsRawTransport(profile.Target.Trim());

            case PrinterKind.WindowsPage:
                return new WindowsPageTransport(profile.Target);

            default:
                throw new PrintException("No printer is set up yet. A manager can choose one in Settings.", null);
        }
    }
}
