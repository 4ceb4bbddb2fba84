using System.Net.Sockets;

using Jaldevio.Hospitality.Core.Printing;

namespace Jaldevio.Hospitality.Hardware;

/// <summary>
/// A receipt printer on the wireless network: open a TCP connection to the printer, write the bytes,
/// close. Port 9100 is the convention almost every network thermal printer uses.
/// </summary>
public sealed class NetworkTransport(string host, int port) : IPrintTransport
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Connect gets its own five-second limit; the write, flush and settle delay run only under the
    /// caller's token.
    /// </summary>
    public async Task SendAsync(PrintPayload payload, CancellationToken ct)
    {
        try
        {
            // Disposing the client closes the socket, so the settle delay must stay inside this
            // using scope.
            using var client = new TcpClient();

            // A bounded connect: a wrong host should answer in a few seconds, not whenever the OS gives up.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ConnectTimeout);
            await client.ConnectAsync(host, port, timeout.Token);

            await using var stream = client.GetStream();
            await stream.WriteAsync(payload.EscPos, ct);
            await stream.FlushAsync(ct);

            // Let the bytes clear the network send buffer before the socket closes: the printer otherwise
            // reads the close as a broken connection and throws the tail of the receipt away.
            await Task.Delay(300, ct);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new PrintException($"The printer at {host}:{port} did not answer. Check that it is on and on the same network.", null);
        }
        catch (SocketException e)
        {
            throw new PrintException($"Could not reach the printer at {host}:{port}. Check that it is on, connected to the network, and that the address is right.", e);
        }
        catch (IOException e)
        {
            throw new PrintException($"The connection to the printer at {host}:{port} was lost while printing.", e);
        }
    }
}
