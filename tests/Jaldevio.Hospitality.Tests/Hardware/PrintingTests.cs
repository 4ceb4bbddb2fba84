/*
 * Tests receipt printing down to the wire. A loopback TCP listener acts as the network printer and
 * captures everything sent to it, and the bytes must equal EscPos.Build run over the same layout.
 * Other tests check that a port with nothing listening raises PrintException. They also check that
 * PrintTransportFactory picks a transport type from the profile's kind and target, and throws for
 * None and for an unusable serial target.
 */
using System.Net;
using System.Net.Sockets;
using Jaldevio.Contracts.Domain;
using Jaldevio.Hospitality.Core.Printing;
using Jaldevio.Hospitality.Core.Sales;
using Jaldevio.Hospitality.Hardware;
using Jaldevio.Hospitality.Tests.Support;

namespace Jaldevio.Hospitality.Tests.Hardware;

public class PrintingTests
{
    /// <summary>
    /// One sale line of two coffees at 5000 makes the 10000 total with 1525 tax, settled by a
    /// single cash payment of 10000.
    /// </summary>
    static readonly SaleRecord Sale = new(Guid.NewGuid(), "001-000001", 1, DateTimeOffset.UnixEpoch, Guid.NewGuid(), "Amina",
        [new SaleLineRecord(Guid.NewGuid(), Guid.NewGuid(), "Coffee", "COF", "cup", 5000, 2, TaxClassification.Standard, 0, 0, 10000, 1525, null)],
        new SaleTotals(1, 2, 10000, 0, 1525, 0, 10000, []),
        [new SalePaymentRecord(PaymentMethod.Cash, 10000, "", "")], 0, 0);

    [Fact]
    public async Task A_receipt_reaches_a_network_printer_byte_for_byte()
    {
        using var db = new TestDatabase();
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // to build the printer's target address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var printing = new ReceiptPrinting(db.Get<ISettingsStore>(), new PrintTransportFactory());
            // OpenDrawerOnCash is set and the sale is paid in cash, so the expected bytes are
            // built with openDrawer: true.
            var profile = new PrinterProfile(PrinterKind.Network, $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", OpenDrawerOnCash: true);
            // The profile goes through the settings store first, because PrintSaleAsync is not
            // given a profile directly.
            await printing.SaveProfileAsync(profile, default);

            // The accept starts on a background task before printing. CopyToAsync reads until the
            // sender closes the connection, so the array holds the whole payload.
            var received = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var bytes = new MemoryStream();
                await client.GetStream().CopyToAsync(bytes);
                return bytes.ToArray();
            });
            var result = await printing.PrintSaleAsync(Sale, "Till 1", reprint: false, default);

            Assert.True(result.Ok, result.Message);
            // The layout is rebuilt with the same arguments, so the expected bytes come from
            // EscPos.Build rather than from the transport.
            var lines = await printing.LayoutAsync(Sale, "Till 1", reprint: false, default);
            Assert.Equal(EscPos.Build(lines, profile, openDrawer: true), await received);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public async Task A_printer_that_is_not_listening_gives_a_PrintException()
    {
        // A free port is claimed and then released, so nothing is listening on it when the
        // transport tries to connect.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var transport = new PrintTransportFactory().Create(new PrinterProfile(PrinterKind.Network, $"127.0.0.1:{port}"));
        await Assert.ThrowsAsync<PrintException>(() => transport.SendAsync(new PrintPayload([1, 2, 3], []), default));
    }

    /// <summary>
    /// A network target is accepted as a bare IP with no port, and a serial target as a COM name
    /// with an @ suffix. A Windows printer name may carry spaces, and a page printer needs no
    /// target. None and a serial target of LPT1 both throw.
    /// </summary>
    [Theory]
    [InlineData(PrinterKind.Network, "192.168.1.50", typeof(NetworkTransport))]
    [InlineData(PrinterKind.Serial, "com5@19200", typeof(SerialTransport))]
    [InlineData(PrinterKind.WindowsPrinter, " Receipt ", typeof(WindowsRawTransport))]
    [InlineData(PrinterKind.WindowsPage, "", typeof(WindowsPageTransport))]
    [InlineData(PrinterKind.None, "", null)]
    [InlineData(PrinterKind.Serial, "LPT1", null)]
    public void The_factory_picks_the_transport_by_kind(PrinterKind kind, string target, Type? expected)
    {
        var factory = new PrintTransportFactory();
        // A null expected type means Create must throw PrintException instead of returning a
        // transport.
        if (expected is null)
            Assert.Throws<PrintException>(() => factory.Create(new PrinterProfile(kind, target)));
        else
            Assert.IsType(expected, factory.Create(new PrinterProfile(kind, target)));
    }
}
