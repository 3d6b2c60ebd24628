/*
 * Listens on a UDP port on all IPv4 interfaces and raises MetricsReceived for each packet that
 * parses and passes the caller's key check. InitAsync binds the socket and starts a background
 * receive loop without awaiting it; Dispose closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared;

public sealed class MetricsInfoServer : IDisposable
{
    public event EventHandler<EventArgs<MetricsInfoPacket>> MetricsReceived;

    private UdpClient client;
    private CancellationToken token;
    
    private readonly int port;
    private readonly ILogger log;

    private readonly Func<Guid, string> keySource;
    
    public MetricsInfoServer(int Port, ILogger log, Func<Guid, string> HMAKKeySource)
    {
        this.port = Port;
        this.log = log;
        this.keySource = HMAKKeySource;
    }

    public async Task<bool> InitAsync()
    {
        try
        {
            client = new UdpClient() ;
            client.ExclusiveAddressUse = false;
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            token = new CancellationToken();
            // ReSharper disable once MethodSupportsCancellation
            WaitForPackets(token).FireAndForget();
            this.log.Info($"Metrics server started OK on port {port}");
            return true;
        }
        catch
        {
            // A bind failure, such as the port already being taken, is reported only as false.
            return false;
        }
    }

    private async Task WaitForPackets(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var result = await client.ReceiveAsync(token);
            try
            {
                var p = MetricsInfoPacket.Parse(result.Buffer, keySource);
                // Packets that are too short, malformed or fail their signature come back null and
                // are dropped without logging.
                if (p != null) MetricsReceived?.Invoke(this, new(p));
            }
            catch (Exception ex)
            {
                // Parse returns null on bad input rather than throwing, so this mainly catches
                // exceptions from MetricsReceived handlers; they are logged and receiving
                // continues.
                log.Error($"Metrics packet from {result.RemoteEndPoint} could not be handled: {ex.Message}");
            }
            
        }

        token.ThrowIfCancellationRequested();
    }

    public void Dispose()
    {
        client?.Dispose();
    }
}
