/*
 * Keeps a TCP session open to a Source RCON server. Connect checks its input, swaps in fresh
 * connection state, opens the socket, starts the background ReadSocket loop and then calls Login;
 * a failure anywhere on that path schedules Reconnect, which runs Disconnect and then Connect
 * again with the caller's token. ReadSocket reads length-prefixed packets and raises events for
 * each one, and the SendMessage overloads and SendMismatchedMessage pair replies with requests
 * through one-shot DataReceived handlers keyed by packet ID. All writes go through SendPacket,
 * which sends one packet at a time and spaces them at least one second apart. Shared connection
 * fields are swapped only while stateSemaphore is held.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    /// <summary>
    /// A thread-safe Source RCON client.
    /// </summary>
    public sealed class SourceRconClient : IRconClient, IDisposable
    {
        /// <summary>
        /// Set true only after Login succeeds inside Connect, and cleared at the start of Connect
        /// and by Disconnect. Both SendMessage overloads poll this flag before they write anything.
        /// </summary>
        private volatile bool loggedIn = false;
        /// <summary>
        /// Guards the swap of client, stream, the token sources and PacketQueue. It is held only
        /// for the brief copy or assignment and never across network I/O, so readers take a local
        /// snapshot and then work on that.
        /// </summary>
        private readonly SemaphoreSlim stateSemaphore = new(1, 1);

        private TcpClient? client;
        private NetworkStream? stream;
        /// <summary>
        /// Maps each outstanding request ID to the handler waiting for its reply. Connect replaces
        /// it with an empty dictionary, so an entry from an earlier connection is not carried over.
        /// </summary>
        private ConcurrentDictionary<int, EventHandler<EventArgs<SourceRconPacket>>>? PacketQueue;

        private string? Password;
        private IPAddress? Host;
        private int Port;

        /// <summary>
        /// True while Disconnect runs. Connect, Login, the send paths and the ReadSocket loop all
        /// check it and back off, and ReadSocket raises no Response or ExecCommand events while it
        /// is set.
        /// </summary>
        private volatile bool Disconnecting = false;

        /// <summary>
        /// Lets only one Connect run at a time. Reconnect waits here until the Connect that
        /// scheduled it has returned and released it.
        /// </summary>
        private readonly SemaphoreSlim ConnectSemaphore = new(1, 1);
        /// <summary>
        /// Lets SendPacket write only one packet at a time, which also keeps the one-second spacing
        /// based on lastPacketTime consistent.
        /// </summary>
        private readonly SemaphoreSlim SendSemaphore = new(1, 1);
        private readonly ILogger log;

        /// <summary>
        /// Disconnect cancels this source, which stops ReadSocket, SendPacket and pending Reconnect
        /// checks for the current connection. Connect replaces it on each call.
        /// </summary>
        private CancellationTokenSource? internalTokenSource;
        private CancellationToken internalToken;
        /// <summary>
        /// Linked to the caller's token, so a cancellation by the caller also cancels every wait
        /// and I/O call that uses startupToken.
        /// </summary>
        private CancellationTokenSource? startupTokenSource;
        private CancellationToken startupToken;
        // The caller's own token, which Reconnect links again instead of nesting linked sources.
        private CancellationToken callerStartupToken;
        /// <summary>
        /// Starts at MinValue so the first packet after construction is sent without waiting. It is
        /// read and written only while SendSemaphore is held.
        /// </summary>
        private DateTime lastPacketTime = DateTime.MinValue;

        /// <summary>
        /// Reports the TcpClient's own status and is false while client is null, for example after
        /// Disconnect.
        /// </summary>
        public bool Connected => client?.Connected ?? false;
        /// <summary>
        /// Becomes true only once Login has succeeded in Connect. It is reset by every Connect and
        /// by the finally block of every Disconnect that gets past the disposed check.
        /// </summary>
        public bool StartupCheck { get; private set; } = false;

        /// <summary>Delay in milliseconds before attempting to connect.</summary>
        public int ConnectWaitDelayMs { get; set; } = 2500;

        public SourceRconClient(ILogger? log = null)
        {
            // Falls back to the shared default logger so that log is never null in the methods
            // below.
            this.log = log ?? Utilities.DefaultLogger;
        }

        /// <summary>Delay in milliseconds before sending login packet.</summary>
        public int LoginWaitDelayMs { get; set; } = 250;
        /// <summary>
        /// Raised for every parsed packet, whatever its type. The request methods below subscribe
        /// temporary handlers here to catch their replies.
        /// </summary>
        public event EventHandler<EventArgs<SourceRconPacket>>? DataReceived;
        public event EventHandler<EventArgs<IRconPacket>>? RConDataReceived;
        /// <summary>
        /// Raised only for packets of type ExecCommandOrAuthResponse that arrive while the client
        /// is not disconnecting.
        /// </summary>
        public event EventHandler<EventArgs<SourceRconPacket>>? ExecCommand;
        public event EventHandler<EventArgs<SourceRconPacket>>? Response;
        public event EventHandler<ErrorEventArgs>? Error;
        public event EventHandler<EventArgs>? RConDisconnected;

        /// <summary>
        /// Upper bound on the length prefix of an incoming packet (262144 bytes, 256 KiB). A larger
        /// or negative value ends the read loop and schedules a reconnect.
        /// </summary>
        private const int MaxPacketLen = 262144;
        private volatile bool _disposed = false;

        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
        {
            CancellationTokenSource? newStartupTokenSource = null;
            bool lockTaken = false;

            try
            {
                // Disconnect sets this flag while it tears down. A Connect that arrives in that
                // window is dropped with a log entry and does not retry.
                if (Disconnecting)
                {
                    log.Error("Source RCON is disconnecting, not connecting...");
                    return;
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    throw new ArgumentException("Password cannot be null or empty", nameof(password));
                }

                if (port <= 0 || port > 65535)
                {
                    throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
                }

                // The linked source is cancelled when the caller's token is. Reconnect passes the
                // caller's token again, so a caller cancellation stops the whole reconnect chain.
                newStartupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                CancellationToken connectStartupToken = newStartupTokenSource.Token;

                var newInternalTokenSource = new CancellationTokenSource();
                CancellationToken connectInternalToken = newInternalTokenSource.Token;

                // A second Connect waits here until the first one returns. Its wait can be
                // cancelled through the caller's token.
                await ConnectSemaphore.WaitAsync(connectStartupToken);
                lockTaken = true;

                await stateSemaphore.WaitAsync(connectStartupToken);
                try
                {
                    // The null check runs inside the locked block, so it throws after the lock is
                    // taken. The outer catch logs the error and schedules Reconnect; the finally
                    // block still releases ConnectSemaphore because lockTaken is already true.
                    Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                    Port = port;
                    Password = password;
                    // The sources of the previous connection are replaced, so they are disposed.
                    startupTokenSource?.Dispose();
                    internalTokenSource?.Dispose();
                    callerStartupToken = startupCancelToken;
                    startupTokenSource = newStartupTokenSource;
                    startupToken = connectStartupToken;
                    internalTokenSource = newInternalTokenSource;
                    internalToken = connectInternalToken;
                    // Every piece of per-connection state is reset together under the lock.
                    // Readers that take the lock then see either the old set or the new one, never
                    // a mix.
                    PacketQueue = new ConcurrentDictionary<int, EventHandler<EventArgs<SourceRconPacket>>>();
                    client = new TcpClient();
                    stream = null;
                    loggedIn = false;
                    StartupCheck = false;
                    Disconnecting = false;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                log.Debug($"Source RCON connecting to {Host}:{Port}...");
                // Waits ConnectWaitDelayMs (2500 ms by default) before opening the socket.
                // Cancelling the caller's token here ends Connect through the
                // OperationCanceledException handler, with no retry.
                await Task.Delay(ConnectWaitDelayMs, connectStartupToken);

                await stateSemaphore.WaitAsync(connectStartupToken);
                TcpClient tcpClient;
                try
                {
                    // Takes a local copy under the lock so the connect call below uses this
                    // attempt's client, even if Disconnect sets the field to null in the meantime.
                    tcpClient = client!;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                await tcpClient.ConnectAsync(Host, Port, connectStartupToken);

                if (!Connected && !connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
                {
                    log.Warning("Source RCON failed to connect.");
                    // The retry runs as a separate task rather than being awaited. Reconnect calls
                    // Connect, which must take ConnectSemaphore, and this method still holds it
                    // until its finally block runs.
                    _ = Task.Run(Reconnect, connectStartupToken);
                    return;
                }

                var networkStream = tcpClient.GetStream();
                if (networkStream is null)
                {
                    log.Error("Source RCON failed to get stream.");
                    if (!connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
                    {
                        _ = Task.Run(Reconnect, connectStartupToken);
                    }
                    return;
                }

                // Sets 10-second timeouts on the stream. The read loop and SendPacket otherwise
                // rely on the startup token to stop a stalled read or write.
                networkStream.ReadTimeout = 10000;
                networkStream.WriteTimeout = 10000;

                await stateSemaphore.WaitAsync(connectStartupToken);
                try
                {
                    stream = networkStream;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                // The reader must run before Login. Login waits for its reply through
                // DataReceived, and only ReadSocket raises that event.
                _ = Task.Run(ReadSocket, connectStartupToken);

                bool loginSuccess = false;
                if (!connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
                {
                    // Waits LoginWaitDelayMs (250 ms by default) after starting the reader, then
                    // sends the login packet.
                    await Task.Delay(LoginWaitDelayMs, connectStartupToken);
                    loginSuccess = await Login();
                }

                // A failed login never counts as logged in; it is retried unless cancelled.
                if (!loginSuccess)
                {
                    if (!connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
                    {
                        log.Warning("Source RCON failed to login.");
                        _ = Task.Run(Reconnect, connectStartupToken);
                    }
                    return;
                }

                loggedIn = true;
                log.Debug("Source RCON logged in successfully");
                StartupCheck = true;
            }
            catch (SocketException ex)
            {
                log.Error($"Source RCON failed to connect:\n{ex.Message}.");
                // The check uses the local source, not the field. If a newer Connect has already
                // replaced the field, this attempt still reads its own cancellation state.
                if (newStartupTokenSource is not null && !newStartupTokenSource.IsCancellationRequested)
                {
                    _ = Task.Run(Reconnect, newStartupTokenSource.Token);
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON connection cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Source RCON failed to connect:\n{ex.Message}");
                log.WriteException(ex);
                if (newStartupTokenSource is not null && !newStartupTokenSource.IsCancellationRequested)
                {
                    _ = Task.Run(Reconnect, newStartupTokenSource.Token);
                }
            }
            finally
            {
                // Release only if the wait succeeded. A cancelled or failed WaitAsync did not take
                // a slot, and releasing it anyway would let two Connect calls run together.
                if (lockTaken)
                {
                    ConnectSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Copies and clears the shared client and stream under the lock, cancels the internal
        /// token, waits one second, then closes the old socket outside the lock. Each step logs
        /// rather than throws.
        /// </summary>
        public void Disconnect()
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                log.Info("Source RCON disconnecting...");
                // Set before anything else so that ReadSocket, the send paths and any concurrent
                // Connect stop straight away.
                Disconnecting = true;

                // This is a blocking wait, so a caller on the thread pool, such as Reconnect,
                // holds its thread until the lock is free.
                stateSemaphore.Wait();

                CancellationTokenSource? tokenSource;
                TcpClient? tcpClient;
                NetworkStream? networkStream;
                bool wasConnected;

                try
                {
                    tokenSource = internalTokenSource;
                    tcpClient = client;
                    networkStream = stream;
                    wasConnected = Connected;
                    client = null;
                    stream = null;
                    loggedIn = false;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                tokenSource?.Cancel();
                // Blocks the thread for one second after cancelling, which gives ReadSocket and
                // SendPacket time to notice the cancellation before their stream is closed under
                // them.
                Thread.Sleep(1000);

                // The old socket is always closed. RConDisconnected is raised only if the socket was
                // connected when the state was captured, so repeated calls do not raise it twice.
                try
                {
                    networkStream?.Close();
                    tcpClient?.Close();
                }
                catch
                {
                    log.Error("Source RCON failed to disconnect");
                }
                if (wasConnected)
                {
                    RConDisconnected?.Invoke(this, EventArgs.Empty);
                }

                // Cleared again so that a later Connect, including the one Reconnect makes right
                // after this call, is not turned away by the check at the top of Connect.
                Disconnecting = false;
                log.Info("Source RCON disconnected");
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON disconnect cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Source RCON failed to disconnect:\n{ex.Message}");
                log.WriteException(ex);
            }
            finally
            {
                StartupCheck = false;
            }
        }

        /// <summary>
        /// Gets called from failure paths as a fire-and-forget task. It runs only if no disconnect
        /// is in progress and neither current token is cancelled; it then tears down the connection
        /// and connects again with the stored host, port and password and the caller's original
        /// token.
        /// </summary>
        private async Task Reconnect()
        {
            try
            {
                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    Disconnect();
                    // Passes the caller's token rather than the linked source. Each reconnect then
                    // links a fresh source to that same token instead of nesting another link
                    // inside the last one.
                    await Connect(Host!, Port, Password!, callerStartupToken);
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON reconnect cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Source RCON failed to reconnect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        /// <summary>
        /// Runs on its own task for as long as the connection lasts, reading one packet per pass: a
        /// 4-byte length prefix, then that many body bytes. Each failure it detects (remote close,
        /// bad length, empty body, parse failure) logs, schedules a Reconnect unless shutdown is
        /// under way, and ends the loop.
        /// </summary>
        private async Task ReadSocket()
        {
            try
            {
                while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    // Takes the current stream under the lock on each pass, so a stream replaced
                    // by Connect or cleared by Disconnect is seen on the next packet.
                    await stateSemaphore.WaitAsync(startupToken);
                    NetworkStream? activeStream;
                    try
                    {
                        activeStream = stream;
                    }
                    finally
                    {
                        stateSemaphore.Release();
                    }

                    if (activeStream is null)
                    {
                        log.Error("Source RCON stream is null.");
                        if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }

                    byte[] packetLen = new byte[4];

                    try
                    {
                        log.Developer("Source RCON ReadSocket waiting for packet...");
                        int totalRead = 0;
                        // ReadAsync can return fewer bytes than asked for, so the loop keeps going
                        // until all four prefix bytes have arrived. A return of 0 means the remote
                        // side closed the connection.
                        while (totalRead < 4)
                        {
                            int read = await activeStream.ReadAsync(packetLen.AsMemory(totalRead, 4 - totalRead), startupToken);
                            if (read == 0)
                            {
                                log.Warning("Source RCON connection closed by remote host while reading packet length.");
                                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                                {
                                    _ = Task.Run(Reconnect, startupToken);
                                }
                                return;
                            }
                            totalRead += read;
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        log.Warning("Source RCON ReadSocket failed to read packet due to object being disposed of. If the server was stopped, this is normal.");
                        return;
                    }
                    catch
                    {
                        log.Error("Source RCON failed to read packet length.");
                        if (!startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }

                    // The prefix is turned into an int with the machine's byte order. For example,
                    // bytes 0A 00 00 00 give 10 on a little-endian host, and 10 is accepted
                    // because it lies between 0 and MaxPacketLen.
                    int length = BitConverter.ToInt32(packetLen, 0);
                    if (length > MaxPacketLen || length < 0)
                    {
                        log.Error("Source RCON received malformed packet. Length too long or too short.");
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }

                    // A length of 0 gives an empty array. The loop below then reads nothing, and
                    // the empty-body check that follows handles it.
                    byte[] data = new byte[length];

                    try
                    {
                        log.Developer("Source RCON reading data from packet...");
                        int totalRead = 0;
                        while (totalRead < length)
                        {
                            int read = await activeStream.ReadAsync(data.AsMemory(totalRead, length - totalRead), startupToken);
                            if (read == 0)
                            {
                                log.Warning("Source RCON connection closed by remote host while reading packet data.");
                                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                                {
                                    _ = Task.Run(Reconnect, startupToken);
                                }
                                return;
                            }
                            totalRead += read;
                        }
                    }
                    catch
                    {
                        log.Error("Source RCON failed to read packet data.");
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }

                    if (data.Length == 0)
                    {
                        log.Warning("Source RCON packet data empty. This typically means the server closed the connection.");
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }

                    // The returned value is checked for null separately as well, and each check
                    // leads to the same reconnect path.
                    if (!SourceRconPacket.TryParse(data, out SourceRconPacket? udpPacket))
                    {
                        log.Error("Source RCON unable to parse packet.");
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }
                    if (udpPacket == null)
                    {
                        log.Error("Source RCON packet is null.");
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }

                    // Every parsed packet goes to both general events before any type-specific
                    // one. That is how the pending request handlers in PacketQueue receive their
                    // replies.
                    DataReceived?.Invoke(this, new EventArgs<SourceRconPacket>(udpPacket));
                    RConDataReceived?.Invoke(this, new EventArgs<IRconPacket>(udpPacket));

                    if (udpPacket.Type == SourceRconPacket.PacketType.Response_Value && !Disconnecting)
                    {
                        Response?.Invoke(this, new EventArgs<SourceRconPacket>(udpPacket));
                    }

                    if (udpPacket.Type == SourceRconPacket.PacketType.ExecCommandOrAuthResponse && !Disconnecting)
                    {
                        ExecCommand?.Invoke(this, new EventArgs<SourceRconPacket>(udpPacket));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON ReadSocket cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Source RCON failed to ReadSocket:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        /// <summary>
        /// Writes one packet while holding SendSemaphore. It waits whole seconds until at least one
        /// second has passed since the last packet, writes and flushes, and reports write failures
        /// through the Error event instead of throwing.
        /// </summary>
        private async Task SendPacket(SourceRconPacket data)
        {
            await SendSemaphore.WaitAsync(startupToken);
            try
            {
                if (!Connected)
                {
                    log.Debug("Source RCON tried to send packet when disconnected. Not sending...");
                    return;
                }

                DateTime currentTime = DateTime.UtcNow;
                // For example, if the last packet went out 0.4 s ago, the loop waits 1000 ms,
                // reads the clock again and sees 1.4 s, then exits. A first send after MinValue
                // does not wait at all.
                while ((currentTime - lastPacketTime).TotalSeconds < 1.0)
                {
                    await Task.Delay(1000, startupToken);
                    currentTime = DateTime.UtcNow;
                    log.Info("Waiting for a second before sending next packet...");
                }

                byte[] buffer = data.GetBytes();

                await stateSemaphore.WaitAsync(startupToken);
                NetworkStream? activeStream;
                try
                {
                    activeStream = stream;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                // A missing stream or a cancelled token skips the write silently. In that case the
                // caller gets no error and learns of it only through the reply timeout.
                if (activeStream is not null && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    try
                    {
                        await activeStream.WriteAsync(buffer, startupToken);
                        await activeStream.FlushAsync(startupToken);
                    }
                    catch (Exception ex)
                    {
                        Error?.Invoke(this, new ErrorEventArgs(ex));
                    }
                }

                // The stored time is when the wait ended, not when the write finished, and it is
                // updated even when the write was skipped or failed.
                lastPacketTime = currentTime;
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON SendPacket cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Source RCON failed to SendPacket:\n{ex.Message}");
                log.WriteException(ex);
            }
            finally
            {
                SendSemaphore.Release();
            }
        }

        /// <summary>
        /// Send a message to the Source server. Checks to ensure that the client is logged in first.
        /// </summary>
        /// <param name="Message"> Source message to send.</param>
        public async Task SendMessage(string Message)
        {
            // Sends a command packet and does not wait for a reply. The checks below return
            // quietly instead of throwing.
            if (Disconnecting)
            {
                log.Debug("Source RCON is disconnecting, not sending message...");
                return;
            }

            if (!Connected)
            {
                log.Debug("Source RCON not connected when sending message. Not sending...");
                return;
            }

            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug("Source RCON SendMessage cancelled");
                return;
            }

            int sendAttempts = 0;
            // Checks the login flag every 5 seconds, up to 12 times, so a caller can wait about 60
            // seconds for login before the message is dropped.
            while (!loggedIn && sendAttempts < 12)
            {
                log.Debug("Source RCON waiting for login before sending message...");
                await Task.Delay(5000, startupToken);
                sendAttempts++;
            }

            if (sendAttempts >= 12)
            {
                log.Error("Source RCON failed to login before sending message. Not sending...");
                return;
            }

            // A null message is sent as an empty body, so the packet constructor never gets null.
            var packet = new SourceRconPacket(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, Message ?? "");
            await SendPacket(packet);
        }

        /// <summary>
        /// Send a Source Message to the server. Returns a ResponseValue packet from the server.
        /// </summary>
        /// <param name="data">Data to send</param>
        /// <param name="ignoreResponse">If true, will not wait for a response from the server. Use for sending messages that the server never responds to.</param>
        /// <returns>A single valid response packet from the server OR null if the response was invalid.</returns>
        public async Task<SourceRconPacket?> SendMessage(SourceRconPacket data, bool ignoreResponse = false)
        {
            // Returns the first packet that comes back with the same ID as the request. It returns
            // null when the client is disconnecting, not connected, cancelled, not logged in
            // within about 60 seconds, when ignoreResponse is set, or when no reply arrives within
            // 30 seconds.
            try
            {
                if (Disconnecting)
                {
                    log.Debug("Source RCON is disconnecting, not sending message...");
                    return null;
                }

                if (!Connected)
                {
                    log.Debug("Source RCON not connected when sending message. Not sending...");
                    return null;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("Source RCON SendMessage cancelled");
                    return null;
                }

                int sendAttempts = 0;
                while (!loggedIn && sendAttempts < 12)
                {
                    log.Debug("Source RCON waiting for login before sending message...");
                    await Task.Delay(5000, startupToken);
                    sendAttempts++;
                }

                if (sendAttempts >= 12)
                {
                    log.Error("Source RCON failed to login before sending message. Not sending...");
                    return null;
                }

                var tcs = new TaskCompletionSource<SourceRconPacket>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Runs on the ReadSocket task. Once a packet with the matching ID arrives, it
                // removes its own PacketQueue entry and unsubscribes before completing the task,
                // so it fires at most once.
                EventHandler<EventArgs<SourceRconPacket>>? handler = (s, e) =>
                {
                    if (e.Data.ID == data.ID)
                    {
                        PacketQueue!.TryRemove(data.ID, out var removedHandler);
                        DataReceived -= removedHandler;
                        tcs.TrySetResult(e.Data);
                    }
                };

                // The handler is subscribed before the packet is written, so a reply that arrives
                // quickly cannot be missed. TryAdd does nothing if the ID is already waiting, but
                // the handler is still added to DataReceived.
                if (!ignoreResponse)
                {
                    PacketQueue!.TryAdd(data.ID, handler);
                    DataReceived += handler;
                }

                try
                {
                    await SendPacket(data);

                    if (ignoreResponse)
                    {
                        return null;
                    }

                    // After 30 seconds the waiting task is cancelled. The await then throws, the
                    // catch below unsubscribes the handler, and the outer catch turns the failure
                    // into a null result.
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    using var _ = timeoutCts.Token.Register(() => tcs.TrySetCanceled());

                    return await tcs.Task;
                }
                catch
                {
                    if (!ignoreResponse)
                    {
                        PacketQueue!.TryRemove(data.ID, out _);
                        DataReceived -= handler;
                    }
                    throw;
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON SendMessage cancelled");
                return null;
            }
            catch (Exception ex)
            {
                log.Error($"Source RCON failed to SendMessage:\n{ex.Message}");
                log.WriteException(ex);
                return null;
            }
        }

        /// <summary>
        /// Send a Source Message to the server. And processes the response, even if an ID mismatch occurs. Returns a ResponseValue packet from the server.
        /// </summary>
        /// <param name="data">Data to send</param>
        /// <param name="AlternateID">Alternate ID to allow for mismatched responses.</param>
        /// <returns>A single valid response packet from the server OR null if the response was invalid.</returns>
        private async Task<SourceRconPacket?> SendMismatchedMessage(SourceRconPacket data, int AlternateID)
        {
            try
            {
                if (Disconnecting)
                {
                    log.Debug("Source RCON is disconnecting, not sending mismatched message...");
                    return null;
                }

                if (!Connected)
                {
                    log.Debug("Source RCON not connected when sending mismatched message. Not sending...");
                    return null;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("Source RCON SendMismatchedMessage cancelled");
                    return null;
                }

                var tcs = new TaskCompletionSource<SourceRconPacket>(TaskCreationOptions.RunContinuationsAsynchronously);

                EventHandler<EventArgs<SourceRconPacket>>? handler = (s, e) =>
                {
                    // Also accepts AlternateID, so a reply carrying that ID completes the wait as
                    // well and does not have to sit out the 30-second timeout.
                    if (e.Data.ID == data.ID || e.Data.ID == AlternateID)
                    {
                        PacketQueue!.TryRemove(data.ID, out var removedHandler);
                        DataReceived -= removedHandler;
                        tcs.TrySetResult(e.Data);
                    }
                };

                // Unlike SendMessage, this method always waits for a reply and skips the login
                // wait, because Login uses it before loggedIn can be true.
                PacketQueue!.TryAdd(data.ID, handler);
                DataReceived += handler;

                try
                {
                    await SendPacket(data);

                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    using var _ = timeoutCts.Token.Register(() => tcs.TrySetCanceled());

                    return await tcs.Task;
                }
                catch
                {
                    PacketQueue!.TryRemove(data.ID, out _);
                    DataReceived -= handler;
                    throw;
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON SendMismatchedMessage cancelled");
                return null;
            }
            catch (Exception ex)
            {
                log.Error($"Source RCON failed to SendMismatchedMessage:\n{ex.Message}");
                log.WriteException(ex);
                return null;
            }
        }

        /// <summary>
        /// Login to the Source server. Sends the login packet and processes the response.
        /// </summary>
        /// <returns>True if login successful, false otherwise.</returns>
        public async Task<bool> Login()
        {
            // Sends the stored password as an Auth packet with ID 0 and waits for a reply with ID
            // 0 or -1. In the Source RCON protocol, -1 marks a rejected password. Only a reply
            // whose ID is 0 counts as success, so a -1 reply, a timeout or any failure returns
            // false and lets Connect schedule a retry.
            try
            {
                if (Disconnecting)
                {
                    log.Debug("Source RCON is disconnecting, not logging in...");
                    return false;
                }

                if (!Connected)
                {
                    log.Error("Source RCON not connected, cannot login...");
                    return false;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("Source RCON Login cancelled");
                    return false;
                }

                log.Debug("Source RCON sending login request...");
                var loginPacket = new SourceRconPacket()
                {
                    Type = SourceRconPacket.PacketType.Auth,
                    Body = Password!,
                    ID = 0
                };

                try
                {
                    var loginResponse = await SendMismatchedMessage(loginPacket, -1);
                    // For example, a reply with ID -1 completes the wait at once but gives false,
                    // because -1 does not equal the packet's ID of 0.
                    return loginResponse != null && loginResponse.ID == loginPacket.ID;
                }
                catch (InvalidOperationException)
                {
                    log.Debug("Tried to send a login packet while not connected. Connection was probably dropped very quickly.");
                    return false;
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug("Source RCON Login cancelled");
                return false;
            }
            catch (Exception ex)
            {
                log.Error($"Source RCON failed to Login:\n{ex.Message}");
                log.WriteException(ex);
                return false;
            }
        }

        /// <summary>
        /// Disposes the token sources, all three semaphores and the stream. Because _disposed is
        /// set first, the Disconnect call returns straight away, and so will any later call to it.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            Disconnect();
            internalTokenSource?.Dispose();
            startupTokenSource?.Dispose();
            ConnectSemaphore?.Dispose();
            SendSemaphore?.Dispose();
            stateSemaphore?.Dispose();
            stream?.Dispose();
        }
    }
}
