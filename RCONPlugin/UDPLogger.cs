/*
 * Receives log datagrams on an ephemeral UDP port and raises MessageReceived with each one's text,
 * decoded by LogPacket and trimmed. The constructor binds right away, so ListeningPort is known
 * before Listen runs.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RCONPlugin;

public class UDPlogger : IDisposable
{
    private UdpClient listener;
    private bool listening = false;
    private bool disposed = false;
    public int ListeningPort { get; private set; }
    public IPAddress ListeningIP { get; private set; }

    public UDPlogger(IPAddress ListenAddress = null)
    {
        ListeningIP = ListenAddress ?? IPAddress.Loopback;
        // We can't reliably send queries to a wildcard, so we grab the loopback address
        ListeningIP = ListeningIP.Equals(IPAddress.Any) ?  IPAddress.Loopback : ListeningIP;
        // Port 0 lets the system choose a free port, which the next line reads back.
        listener = new UdpClient(new IPEndPoint(ListeningIP, 0));
        ListeningPort = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
    }

    public event EventHandler<string> MessageReceived;
    public async Task Listen()
    {
        // A second call returns at once while a loop is already running.
        if(listening) return;
        listening = true;
        // Dispose clears the flag, but a pending ReceiveAsync only ends when the socket closes,
        // and that surfaces as an exception from Listen.
        while(listening)
        {
            var data = await listener.ReceiveAsync();
            LogPacket packet = new LogPacket(data.Buffer);
            // Handlers run on the receive loop, so the next datagram is not read until they
            // return.
            MessageReceived?.Invoke(this, packet.Message.Trim());
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposed) return;
        if (disposing)
        {
            listener?.Close();
            listener = null;
            // Clearing the handlers here drops every subscriber, so a disposed logger raises
            // nothing even if the loop ran once more.
            listening = false;
            ListeningPort = 0;
            ListeningIP = null;
            MessageReceived = null;
        }
        disposed = true;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this); // see Finalize vs. Dispose: http://msdn.microsoft.com/en-us/library/498928w2.aspx
    }
}
