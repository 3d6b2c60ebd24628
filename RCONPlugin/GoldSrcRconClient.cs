/*
 * Runs a remote-console session with a game server over UDP. Connect checks its input, stores the
 * target and password, and creates two cancellation sources: a startup source linked to the
 * caller's token, and an internal source that Disconnect cancels. It then opens a UdpClient and
 * uses Login to fetch a challenge, and starts a background ReceivePackets loop that raises
 * RConDataReceived for each parsed datagram. SendMessage sends each command with the stored
 * password and challenge. When login, receiving or sending fails, Reconnect is queued on the
 * thread pool; it tears the session down and calls Connect again with the stored values.
 */
using ModuleShared;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public sealed class GoldSrcRconClient : IRconClient, IDisposable
    {
        /// <summary>
        /// Null until Connect; Disconnect disposes it and sets it back to null.
        /// </summary>
        private UdpClient? client;
        private string Password;
        /// <summary>
        /// Filled by Login from the server's reply and sent with every command that SendMessage
        /// builds.
        /// </summary>
        private string Challenge;
        private IPAddress Host;
        private int Port;
        /// <summary>
        /// True only while Disconnect runs; Connect, Login, SendMessage and the receive loop all
        /// give up while it is set.
        /// </summary>
        private bool Disconnecting;
        private readonly ILogger log;
        /// <summary>
        /// Each Connect replaces both sources. The internal token is the one Disconnect cancels;
        /// the startup token follows the token the caller passed to Connect.
        /// </summary>
        private CancellationTokenSource? internalTokenSource;
        private CancellationToken internalToken;
        private CancellationTokenSource? startupTokenSource;
        private CancellationToken startupToken;
        /// <summary>
        /// Volatile, so a Dispose on one thread is seen by a Disconnect running on another.
        /// </summary>
        private volatile bool _disposed;

        public GoldSrcRconClient(ILogger? log = null)
        {
            this.Password = "";
            this.Challenge = "";
            this.Host = IPAddress.Loopback;
            // Placeholder target; Connect overwrites host and port before any socket exists.
            this.Port = 7777;
            // Use provided logger or fallback to utilities default
            this.log = log ?? Utilities.DefaultLogger;
        }
        /// <summary>
        /// Set as soon as the socket exists, before login has succeeded, and cleared by Disconnect.
        /// </summary>
        public bool Connected { get; private set; } = false;
        
        /// <summary>
        /// True only after a successful login has started the receive loop; cleared in Disconnect's
        /// finally block.
        /// </summary>
        public bool StartupCheck { get; private set; } = false;

        /// <summary>
        /// Never throws to the caller: argument errors and socket errors are caught and logged, so
        /// callers must check StartupCheck to learn whether the session is ready.
        /// </summary>
        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string? username = "")
        {
            try
            {
                // If disconnecting, we cant connect
                if (Disconnecting)
                {
                    log.Error("GoldSrc RCON is disconnecting, not connecting...");
                    return;
                }
                
                // Validate inputs
                if (string.IsNullOrWhiteSpace(password))
                    throw new ArgumentException("Password cannot be null or empty", nameof(password));
                // Port 0 and values above 65535 are rejected before any state changes.
                if (port < 1 || port > 65535)
                    throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
                
                this.Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                this.Port = port;
                this.Password = password;
                
                // Linking means that cancelling the caller's token also stops the receive loop,
                // Login, and any queued Reconnect.
                this.startupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                this.startupToken = startupTokenSource.Token;
                this.internalTokenSource = new CancellationTokenSource();
                this.internalToken = internalTokenSource.Token;

                // This constructor fixes the remote endpoint, so SendAsync and ReceiveAsync below
                // need no address.
                client = new UdpClient(Host.ToString(), Port);
                // Set before Login because Login returns false when Connected is not set.
                this.Connected = true;

                this.log.Info($"GoldSrc RCON connected to {Host}:{Port}");

                // Login to the GoldSRC server
                if (!await Login())
                {
                    log.Error($"GoldSrc RCON failed to login. Disconnecting...");
                    // A failed login leaves StartupCheck false and retries in the background;
                    // Connect itself returns at once.
                    _ = Task.Run(Reconnect, startupToken);
                    return;
                }
                
                // Start receiving packets
                _ = Task.Run(ReceivePackets, startupToken);
                
                StartupCheck = true;
            }
            catch (OperationCanceledException)
            {
                log.Debug($"GoldSrc RCON connection cancelled");
            }
            catch (Exception e)
            {
                log.Error($"GoldSrc RCON failed to connect:\n{e.Message}");
                log.WriteException(e);
            }
        }

        /// <summary>
        /// Keeps reading datagrams until Connected clears, Disconnecting is set, or either token is
        /// cancelled.
        /// </summary>
        private async Task ReceivePackets()
        {
            try
            {
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(startupToken, internalToken);
                while (this.Connected && !Disconnecting && !linkedCts.Token.IsCancellationRequested)
                {
                    var rawData = await this.client!.ReceiveAsync(linkedCts.Token);
                    // Parse returns null for datagrams shorter than four bytes; those are logged
                    // and then dropped without raising the event.
                    var gsPacket = GoldSrcRconPacket.Parse(rawData.Buffer);
                    log.Debug($"GoldSrc RCON received data: {gsPacket}");
                    if (gsPacket != null)
                        this.RConDataReceived?.Invoke(this, new EventArgs<IRconPacket>(gsPacket));
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"GoldSrc RCON ReadSocket cancelled");
            }
            catch (Exception e)
            {
                log.Error($"GoldSrc RCON failed to connect:\n{e.Message}.");
                log.WriteException(e);
                // Any error other than cancellation, such as a socket fault, starts a full
                // reconnect.
                _ = Task.Run(Reconnect, startupToken);
            }
        }

        /// <summary>
        /// Does nothing once disposed. The steps run in order: set the flag, cancel the internal
        /// token, clear Connected, free the socket, raise the event, then clear the flag.
        /// </summary>
        public void Disconnect()
        {
            if (_disposed) return;
            try
            {
                log.Info($"GoldSrc RCON disconnecting...");
                this.Disconnecting = true;
                
                // Cancelling here ends a pending ReceiveAsync in the loop. The socket is then
                // disposed.
                internalTokenSource?.Cancel();
                
                this.Connected = false;
                this.client?.Dispose();
                this.client = null;

                // Raised on every disconnect, including the one that Reconnect performs before it
                // connects again.
                this.RConDisconnected?.Invoke(this, EventArgs.Empty);
                this.Disconnecting = false;
                log.Info($"GoldSrc RCON disconnected successfully");
            }
            catch (OperationCanceledException)
            {
                log.Debug($"GoldSrc RCON disconnect cancelled");
            }
            catch (Exception e)
            {
                log.Error($"GoldSrc RCON failed to disconnect:\n{e.Message}");
                log.WriteException(e);
            }
            finally
            {
                this.StartupCheck = false;
            }
        }

        /// <summary>
        /// The checks run before Disconnect cancels the internal token, so a Reconnect queued after
        /// a deliberate Disconnect finds the token cancelled and does nothing.
        /// </summary>
        private async Task Reconnect()
        {
            try
            {
                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    this.Disconnect();
                    // Connect creates new token sources, so the internal token that Disconnect
                    // just cancelled does not block the new session.
                    await this.Connect(Host, Port, Password, startupToken);
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"GoldSrc RCON reconnect cancelled");
            }
            catch (Exception e)
            {
                log.Error($"GoldSrc RCON failed to reconnect:\n{e.Message}");
                log.WriteException(e);
            }
        }

        /// <summary>
        /// Sends the challenge request, waits for one reply datagram, and stores the challenge. It
        /// returns true only when a reply was parsed.
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                // If disconnecting, we cant login
                if (Disconnecting)
                {
                    log.Debug($"GoldSrc RCON is disconnecting, not logging in...");
                    return false;
                }

                // If not connected, we cant login
                if (!Connected)
                {
                    log.Debug($"GoldSrc RCON not connected when logging in. Not logging in...");
                    return false;
                }
                
                // If startup token is cancelled, we cant login
                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug($"GoldSrc RCON Login cancelled");
                    return false;
                }

                // Linked cancellation token
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(startupToken, internalToken);
                
                // Create login buffer
                var loginBuffer = new GoldSrcRconPacket
                {
                    Body = "",
                    Password = Password,
                    PacketType = GoldSrcRconPacket.PacketTypes.getchallenge,
                }.GetBytesChallenge();
                
                // Log debug
                log.Debug($"GoldSrc RCON sending login buffer: {loginBuffer}");

                // Send login packet
                var sendLength = await client!.SendAsync(loginBuffer.AsMemory(), linkedCts.Token);

                // Log debug
                if (sendLength != loginBuffer.Length)
                {
                    // Returns false without reconnecting; Connect queues the reconnect for any
                    // failed login.
                    log.Debug($"GoldSrc RCON Login byte length did not match.");
                    return false;
                }

                // Receive login response; a challenge reply that does not come within five seconds
                // fails the login like a refused one.
                linkedCts.CancelAfter(5000);
                // The first datagram to arrive is taken as the challenge reply.
                var loginResultRaw = await client!.ReceiveAsync(linkedCts.Token);
                var loginResult = GoldSrcRconPacket.Parse(loginResultRaw.Buffer);

                // Log debug
                log.Debug($"GoldSrc RCON received login data: {loginResult}");

                // A null result, from a reply under four bytes, skips to the final return false. A
                // reply body of 27 characters keeps indices 15 through 24, which is 10 characters.
                if (loginResult != null)
                {
                    // Slices the challenge value out of the reply text. The slice assumes at least
                    // 17 characters. A shorter reply throws, which falls into the catch below, and
                    // Connect then queues a reconnect.
                    Challenge = loginResult.Body[15..^2];
                    log.Info($"GoldSrc RCON login successful. Challenge: {Challenge}");
                    return true;
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"GoldSrc RCON Login cancelled");
                return false;
            }
            catch (Exception e)
            {
                // Connect queues the reconnect for a failed login, so none is queued here.
                log.Error($"GoldSrc RCON failed to connect:\n{e.Message}.");
                log.WriteException(e);
            }
            return false;
        }
        
        public event EventHandler<EventArgs<IRconPacket>>? RConDataReceived;
        public event EventHandler<EventArgs>? RConDisconnected;

        /// <summary>
        /// Failures inside the guards return quietly; only exceptions trigger a reconnect.
        /// </summary>
        public async Task SendMessage(string Message)
        {
            try
            {
                // If disconnecting, we cant send message
                if (Disconnecting)
                {
                    log.Debug($"GoldSrc RCON is disconnecting, not sending message...");
                    return;
                }

                // If not connected, we cant send message
                if (!Connected)
                {
                    log.Debug($"GoldSrc RCON not connected when sending message. Not sending...");
                    return;
                }
                
                // If startup token is cancelled, we cant send message
                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug($"GoldSrc RCON SendMessage cancelled");
                    return;
                }
                
                // Linked cancellation token
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(startupToken, internalToken);
                
                // Create message buffer
                var loginBuffer = new GoldSrcRconPacket
                {
                    Body = Message,
                    Password = Password,
                    PacketType = GoldSrcRconPacket.PacketTypes.rcon,
                    Challenge = Challenge
                }.GetBytes();
                
                // Log debug
                log.Debug($"GoldSrc RCON sending message: {Message}");
                log.Debug($"GoldSrc RCON sending message buffer: {loginBuffer}");

                // Send message packet
                var sendLength = await client!.SendAsync(loginBuffer.AsMemory(), linkedCts.Token);

                // Log debug
                if (sendLength != loginBuffer.Length)
                {
                    // A short send is logged and dropped without a retry.
                    log.Debug($"GoldSrc RCON SendMessage byte length did not match.");
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"GoldSrc RCON SendMessage cancelled");
            }
            catch (Exception e)
            {
                log.Error($"GoldSrc RCON failed to connect:\n{e.Message}.");
                log.WriteException(e);
                // After any send exception the whole session is rebuilt, and the new session gets
                // a new challenge.
                _ = Task.Run(Reconnect, startupToken);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Disconnect runs first, before the flag that makes it return at once is set: it
            // cancels the internal token, so a pending receive or Reconnect then stops instead of
            // reconnecting to a server that is gone, and raises RConDisconnected.
            Disconnect();
            _disposed = true;
            this.internalTokenSource?.Cancel();
            this.internalTokenSource?.Dispose();
            this.startupTokenSource?.Dispose();
            // Disconnect has usually set client to null by this point, so this only matters when
            // Disconnect threw before freeing the socket.
            this.client?.Dispose();
        }
    }
}
