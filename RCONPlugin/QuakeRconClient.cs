/*
 * Maintains a UDP link to a Quake-style RCON server: Connect stores the endpoint and password,
 * opens the socket and starts a background receive loop. SendMessage writes password-prefixed
 * command datagrams, and the loop raises RConDataReceived for each reply datagram. A receive or
 * send failure schedules Reconnect, which runs Disconnect and then Connect again with the stored
 * values. Cancellation uses two sources: one linked to the caller's startup token and one that
 * Disconnect cancels. The Disconnecting flag makes Connect and SendMessage return early while a
 * teardown is under way.
 */
using System.Net;
using System.Net.Sockets;
using ModuleShared;

namespace RCONPlugin;

public sealed class QuakeRconClient : IRconClient, IDisposable
{
    private string Password = "";
    private IPAddress Host = IPAddress.Loopback;
    private int Port = 7777;
    /// <summary>
    /// True only while Disconnect runs; Connect, SendMessage and Reconnect check it and do nothing
    /// in that window.
    /// </summary>
    private bool Disconnecting = false;
    private UdpClient? client = null;
    /// <summary>
    /// Cancelled only by Disconnect; Connect replaces it with a fresh source, so an earlier
    /// cancellation does not stop the next connection.
    /// </summary>
    private CancellationTokenSource? internalTokenSource = null;
    private CancellationToken internalToken = CancellationToken.None;
    /// <summary>
    /// Linked to the caller's token; cancelling that token stops the receive loop, sends and
    /// scheduled reconnects.
    /// </summary>
    private CancellationTokenSource? startupTokenSource = null;
    private CancellationToken startupToken = CancellationToken.None;
    private readonly ILogger log;
    private volatile bool _disposed = false;

    public bool Connected { get; private set; } = false;
    /// <summary>
    /// Becomes true only once Connect reaches its last step, and the finally block in Disconnect
    /// clears it.
    /// </summary>
    public bool StartupCheck { get; private set; } = false;
    
    public QuakeRconClient(ILogger? log = null)
    {
        this.log = log ?? Utilities.DefaultLogger;
    }

    public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
    {
        try
        {
            // Validation errors thrown below are caught by this method's own handlers and only
            // logged, so callers never see them.
            if (Disconnecting)
            {
                log.Error((RawString)"Quake RCON is disconnecting, not connecting...");
                return;
            }

            // Validate parameters
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Password cannot be null or empty", nameof(password));
            
            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
            
            Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
            Port = port;
            Password = password;

            // Create linked cancellation token source
            startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
            startupToken = startupTokenSource.Token;
            
            internalTokenSource = new CancellationTokenSource();
            internalToken = internalTokenSource.Token;
            
            // Passing the host and port fixes the socket's default remote endpoint, which is why
            // SendAsync in SendMessage needs no address.
            client = new UdpClient(Host.ToString(), Port);
            Connected = true;
            log.Info($"Quake RCON connected to {Host}:{Port}");
            // The loop runs in the background and Connect does not wait for it; if the startup
            // token is already cancelled, Task.Run never starts it.
            _ = Task.Run(ReceivePackets, startupToken);
            StartupCheck = true;
        }
        catch (OperationCanceledException)
        {
            log.Debug("Quake RCON connection cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Quake RCON failed to connect:\n{e.Message}");
            log.WriteException(e);
        }
    }

    /// <summary>
    /// Receives packets from the RCON server until the client is disconnected or cancelled.
    /// Most commands will only result in a single packet being sent by the server, but some commands, such as stat, will result in several packets being sent.
    /// </summary>
    private async Task ReceivePackets()
    {
        try
        {
            // Each condition gives a different way out: Disconnect clears Connected and cancels
            // the internal token, while the caller cancels the startup token.
            while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                using CancellationTokenSource linkedCts =
                    CancellationTokenSource.CreateLinkedTokenSource(startupToken, internalToken);

                // The linked source lets either token abort a receive that is waiting; the using
                // disposes it on every pass.
                UdpReceiveResult result = await client!.ReceiveAsync(linkedCts.Token);

                // Parse returns null for datagrams shorter than four bytes, and those are dropped
                // without raising the event.
                if (QuakeRconPacket.Parse(result.Buffer) is { } packet)
                    RConDataReceived?.Invoke(this, new EventArgs<IRconPacket>(packet));
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug("Quake RCON ReadSocket cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Quake RCON failed to connect:\n{e.Message}.");
            log.WriteException(e);
            // Errors other than cancellation are treated as a lost link, and the reconnect is
            // started without being awaited.
            _ = Task.Run(Reconnect, startupToken);
        }
    }

    public void Disconnect()
    {
        if (_disposed)
            return;

        try
        {
            log.Info("Quake RCON disconnecting...");
            Disconnecting = true;
            // Cancelling before disposing the socket means a Reconnect scheduled by a failing
            // receive sees the cancelled internal token and returns.
            internalTokenSource?.Cancel();
            Connected = false;
            client?.Dispose();
            client = null;
            // Subscribers are also notified when Reconnect tears down the link before connecting
            // again.
            RConDisconnected?.Invoke(this, EventArgs.Empty);
            Disconnecting = false;
            log.Info("Quake RCON disconnected successfully.");
        }
        catch (OperationCanceledException)
        {
            log.Debug("Quake RCON disconnect cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Quake RCON failed to connect:\n{e.Message}");
            log.WriteException(e);
        }
        finally
        {
            StartupCheck = false;
        }
    }

    private async Task Reconnect()
    {
        try
        {
            // Reconnect exits here after an explicit Disconnect, because that Disconnect leaves
            // the internal token cancelled.
            if (Disconnecting || startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                return;

            Disconnect();
            // Connect links a new source to the current startup token, so the caller's original
            // token still reaches every reconnected instance.
            await Connect(Host, Port, Password, startupToken);
        }
        catch (OperationCanceledException)
        {
            log.Debug("Quake RCON reconnect cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Quake RCON failed to reconnect:\n{e.Message}");
            log.WriteException(e);
        }
    }

    // The Login method simply allows the same RCON library to be used for both Source and Quake games. 
    public async Task<bool> Login() => true;

    /// <summary>
    /// Raised from the background receive task, not from the thread that called SendMessage.
    /// </summary>
    public event EventHandler<EventArgs<IRconPacket>>? RConDataReceived;

    public event EventHandler<EventArgs>? RConDisconnected;

    public async Task SendMessage(string Message)
    {
        try
        {
            if (Disconnecting)
            {
                log.Debug("Quake RCON is disconnecting, not sending message...");
                return;
            }

            if (!Connected)
            {
                log.Debug("Quake RCON not connected when sending message. Not sending...");
                return;
            }
            
            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug("Quake RCON SendMessage cancelled");
                return;
            }

            QuakeRconPacket Packet = new()
            {
                Body = Message,
                Password = Password,
                PacketType = QuakeRconPacket.PacketTypes.rcon
            };

            byte[] buffer = Packet.GetBytes();
            // Only the startup token is passed here, so a Disconnect that is already under way
            // does not cancel a send that has started.
            int bytesSent = await client!.SendAsync(buffer.AsMemory(), startupToken);
            // A short send is only logged; it does not trigger a retry or a reconnect.
            if (bytesSent != buffer.Length)
            {
                log.Debug("Quake RCON SendMessage byte length did not match.");
                return;
            }

        }
        catch (OperationCanceledException)
        {
            log.Debug("Quake RCON SendMessage cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Quake RCON failed to connect:\n{e.Message}.");
            log.WriteException(e);
            _ = Task.Run(Reconnect, startupToken);
        }
    }
    
    public void Dispose()
    {
        // Disconnect runs before the flag is set, so it still cancels, closes and reports; any
        // later call returns immediately.
        Disconnect();
        _disposed = true;
        internalTokenSource?.Dispose();
        startupTokenSource?.Dispose();
        client?.Dispose();
    }
}
