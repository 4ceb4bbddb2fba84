using System.IO.Ports;

using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Hardware;

/// <summary>
/// Thermal printers reached over a serial port — Bluetooth (paired, then exposed as a COM port) and USB
/// (whose driver exposes a virtual COM port). Windows hands us one of those as "COM4" etc.; writing the
/// ESC/POS bytes to it is the whole driver contract.
/// </summary>
public sealed class SerialTransport(string portName, int baud) : IPrintTransport
{
    /// <summary>
    /// SerialPort is blocking, so the whole exchange runs on a pool thread; the token only stops a
    /// task that has not started yet.
    /// </summary>
    public Task SendAsync(PrintPayload payload, CancellationToken ct) => Task.Run(() =>
    {
        try
        {
            using var port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
            {
                WriteTimeout = 8000,
                Handshake = Handshake.None,
            };
            port.Open();
            port.Write(payload.EscPos, 0, payload.EscPos.Length);

            // Serial ports are buffered and asynchronous. Let the buffer drain before closing, or the end
            // of the receipt is discarded when the port closes. The wait is bounded; a printer that stops
            // accepting bytes should not hang this thread forever.
            for (var waited = 0; waited < 100 && port.BytesToWrite > 0; waited++) Thread.Sleep(50);
            // The fixed pause covers bytes still in the hardware after BytesToWrite reaches zero.
            Thread.Sleep(300);
        }
        catch (UnauthorizedAccessException e)
        {
            throw new PrintException($"{portName} is in use by another program, or Windows refused access to it.", e);
        }
        catch (TimeoutException e)
        {
            throw new PrintException($"The printer on {portName} did not take the data. Check that it is on, in range (Bluetooth) and has paper.", e);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ArgumentException)
        {
            throw new PrintException($"Could not use {portName}. Check that the printer is on and paired, and that this is the right COM port.", e);
        }
    }, ct);
}
