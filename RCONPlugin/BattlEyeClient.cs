/*
 * UDP remote-console client. Connect stores the endpoint and password, opens a UdpClient, starts
 * ReadSocket in the background and logs in after fixed delays. ReadSocket turns each datagram into
 * a BattlEyePacket, raises DataReceived and RConDataReceived, and acknowledges server messages;
 * Login subscribes to DataReceived and waits briefly for the login reply. Other methods copy the
 * shared client, tokens and settings under stateSemaphore before using them. A failed login or a
 * socket error goes through Reconnect, which calls Disconnect and then Connect with the stored
 * settings.
 */
using ModuleShared;
using System.Net;
using System.Net.Sockets;

namespace RCONPlugin;

public sealed class BattlEyeClient : IRconClient, IDisposable
{
    /// <summary>
    /// Held briefly around reads and writes of client, the token fields and the connection
    /// settings; no method awaits network I/O while holding it.
    /// </summary>
    private readonly SemaphoreSlim stateSemaphore = new(1, 1);
    private UdpClient? client;
    private string Password = "";
    private IPAddress Host = IPAddress.Loopback;
    private int Port = 7777;
    private volatile bool Disconnecting;
    /// <summary>
    /// Held for the whole of Connect, delays and login included, so a Reconnect started meanwhile
    /// waits until that attempt finishes.
    /// </summary>
    private readonly SemaphoreSlim ConnectSemaphore = new(1, 1);
    private readonly ILogger log;
    private CancellationTokenSource? internalTokenSource;
    private CancellationToken internalToken;
    private CancellationTokenSource? startupTokenSource;
    private CancellationToken startupToken;
    /// <summary>
    /// Replaced by each Login, and completed by BattlEyeClient_AwaitingLogin with whether the reply
    /// was LoginSuccess.
    /// </summary>
    private TaskCompletionSource<bool>? LoginTcs;
    private volatile bool _disposed;

    public BattlEyeClient(ILogger? log = null)
    {
        this.log = log ?? Utilities.DefaultLogger;
    }

    public bool Connected { get; private set; }
    public bool StartupCheck { get; private set; }

    public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
    {
        CancellationTokenSource? newStartupTokenSource = null;
        CancellationTokenSource? newInternalTokenSource = null;
        var lockTaken = false;

        try
        {
            // Validation failures land in the general catch below, so the caller gets a logged
            // error rather than an exception, and no state changes.
            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentException("Password cannot be null or empty", nameof(password));

            if (port < 1 || port > 65535)
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");

            // New token sources are built for each attempt and are installed into the fields only
            // once both semaphores are held.
            newStartupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
            var connectStartupToken = newStartupTokenSource.Token;
            newInternalTokenSource = new CancellationTokenSource();
            var connectInternalToken = newInternalTokenSource.Token;

            await ConnectSemaphore.WaitAsync(connectStartupToken);
            lockTaken = true;

            await stateSemaphore.WaitAsync(connectStartupToken);
            try
            {
                Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                Port = port;
                Password = password;
                startupTokenSource = newStartupTokenSource;
                startupToken = connectStartupToken;
                internalTokenSource = newInternalTokenSource;
                internalToken = connectInternalToken;

                // Restarts the packet counter, so the first command sent on this connection
                // carries ID 0.
                BattlEyePacket.ResetID();
                // This UdpClient constructor fixes the default remote endpoint without sending
                // anything, so Connected here means only that the socket exists.
                client = new UdpClient(Host.ToString(), Port);
                Connected = true;
                Disconnecting = false;
            }
            finally
            {
                _ = stateSemaphore.Release();
            }

            log.Debug("BattlEye RCON connected successfully");

            // If a token is cancelled during either delay, OperationCanceledException is thrown
            // and handled below without logging in. ReadSocket gets no token and stops through its
            // own loop checks.
            await Task.Delay(1000, connectStartupToken);

            _ = Task.Run(ReadSocket);

            var loginStatus = false;
            await Task.Delay(5000, connectStartupToken);

            if (!connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
            {
                loginStatus = await Login();
            }

            if (!connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
            {
                // A failed login (refused, or unanswered within 500 ms) leaves StartupCheck false
                // and is tried again through Reconnect until a token is cancelled, as callers
                // such as the Arma 3 module keep polling StartupCheck.
                if (!loginStatus)
                {
                    log.Error("BattlEye RCON failed to login...");
                    _ = Task.Run(Reconnect, connectStartupToken);
                    return;
                }

                log.Info("BattlEye RCON logged in successfully");
                StartupCheck = true;
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug("BattlEye RCON connection cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"BattlEye RCON failed to connect:\n{ex.Message}");
            log.WriteException(ex);
        }
        finally
        {
            // Once ConnectSemaphore was taken, the new sources may already be in the fields and
            // stay alive; otherwise nothing refers to them and they are disposed.
            if (lockTaken)
            {
                _ = ConnectSemaphore.Release();
            }
            else
            {
                newStartupTokenSource?.Dispose();
                newInternalTokenSource?.Dispose();
            }
        }
    }

    public event EventHandler<EventArgs<BattlEyePacket>>? DataReceived;
    public event EventHandler<EventArgs<IRconPacket>>? RConDataReceived;
    public event EventHandler<EventArgs>? RConDisconnected;

    public void Disconnect()
    {
        if (_disposed)
            return;

        try
        {
            log.Info("BattlEye RCON disconnecting...");
            // Set before taking the lock so that SendPacket, Login and the ReadSocket loop stop
            // early while the teardown runs.
            Disconnecting = true;

            stateSemaphore?.Wait();
            CancellationTokenSource? tokenSource;
            UdpClient? currentClient;
            bool wasConnected;

            try
            {
                // Client and Connected are cleared under the lock, so concurrent senders copy a
                // null client and skip sending.
                tokenSource = internalTokenSource;
                currentClient = client;
                wasConnected = Connected;
                Connected = false;
                client = null;
            }
            finally
            {
                _ = stateSemaphore?.Release();
            }

            // Cancelling the internal token makes a pending ReceiveAsync in ReadSocket throw
            // OperationCanceledException, which ends that loop, and stops any send in progress.
            tokenSource?.Cancel();

            // Blocks the calling thread for one second between cancelling and closing the socket.
            Thread.Sleep(1000);

            // Only a client that was connected raises RConDisconnected; a failure to close is
            // logged and the event still fires.
            if (wasConnected)
            {
                try
                {
                    currentClient?.Close();
                }
                catch
                {
                    log.Debug("BattlEye RCON failed to disconnect");
                }
                RConDisconnected?.Invoke(this, EventArgs.Empty);
            }
            Disconnecting = false;
            log.Info("BattlEye RCON disconnected successfully");
        }
        catch (OperationCanceledException)
        {
            log.Debug("BattlEye RCON disconnect cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"BattlEye RCON failed to disconnect:\n{ex.Message}");
            log.WriteException(ex);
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
            // Disconnect cancels internalToken, so a Reconnect queued after the owner disconnects
            // returns here. A refused login loops through Disconnect (1 s) and Connect (1 s + 5 s
            // + up to 0.5 s), retrying roughly every 7.5 s.
            if (Disconnecting || startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                return;

            Disconnect();
            // startupToken comes from the previous attempt's linked source, so cancelling the
            // caller's original token still reaches every retry.
            await Connect(Host, Port, Password, startupToken);
        }
        catch (OperationCanceledException)
        {
            log.Debug("BattlEye RCON reconnect cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"BattlEye RCON failed to reconnect:\n{ex.Message}");
            log.WriteException(ex);
        }
    }

    public Task SendMessage(string Message)
    {
        return SendPacket(new BattlEyePacket { Type = BattlEyePacket.PacketType.CommandSend, Body = Message });
    }

    private async Task SendPacket(BattlEyePacket data)
    {
        try
        {
            // Checked before waiting on the lock, so sends stop as soon as Disconnect begins.
            if (Disconnecting)
            {
                log.Debug("BattlEye RCON is disconnecting, not sending message...");
                return;
            }

            // Every exception, cancellation included, is caught and logged below, so callers never
            // see SendPacket fail.
            await stateSemaphore.WaitAsync(startupToken);
            UdpClient? currentClient;
            CancellationToken currentInternalToken;
            try
            {
                currentClient = client;
                currentInternalToken = internalToken;
            }
            finally
            {
                _ = stateSemaphore.Release();
            }

            if (!Connected || currentClient == null)
            {
                log.Debug("BattlEye RCON not connected when sending message. Not sending...");
                return;
            }

            if (startupToken.IsCancellationRequested || currentInternalToken.IsCancellationRequested)
            {
                log.Debug("BattlEye RCON SendMessage cancelled");
                return;
            }

            var world = data.GetBytes();

            // The datagram goes to the endpoint fixed when the client was created, and the
            // internal token can cancel the send.
            await currentClient.SendAsync(world.AsMemory(), currentInternalToken);
        }
        catch (OperationCanceledException)
        {
            log.Debug("BattlEye RCON SendMessage cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"BattlEye RCON failed to SendMessage:\n{ex.Message}");
            log.WriteException(ex);
        }
    }

    public async Task<bool> Login()
    {
        try
        {
            // The first locked section checks state and copies the password and startup token for
            // use after the lock is released.
            await stateSemaphore.WaitAsync(startupToken);
            CancellationToken localStartupToken;
            string localPassword;
            try
            {
                if (Disconnecting)
                {
                    log.Debug("BattlEye RCON is disconnecting, not logging in...");
                    return false;
                }

                if (!Connected)
                {
                    log.Error("BattlEye RCON not connected, cannot login...");
                    return false;
                }

                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug("BattlEye RCON Login cancelled");
                    return false;
                }

                localStartupToken = startupToken;
                localPassword = Password;
            }
            finally
            {
                _ = stateSemaphore.Release();
            }

            log.Debug("BattlEye RCON sending login request...");

            var result = false;

            await stateSemaphore.WaitAsync(startupToken);
            TaskCompletionSource<bool> tcs;
            try
            {
                // RunContinuationsAsynchronously keeps TrySetResult, which is called from the
                // ReadSocket loop, from running Login's continuation inline on that loop.
                LoginTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                tcs = LoginTcs;
            }
            finally
            {
                _ = stateSemaphore.Release();
            }

            // Subscribed before the login packet is sent, so a fast reply is not missed.
            DataReceived += BattlEyeClient_AwaitingLogin;

            try
            {
                // Login packets carry no ID; the password is the body.
                await SendPacket(new BattlEyePacket(HasID: false) { Type = BattlEyePacket.PacketType.Login, Body = localPassword });
            }
            catch
            {
                log.Debug("BattlEye RCON was unable to send login packet. not logging in...");
                tcs.TrySetResult(false);
                DataReceived -= BattlEyeClient_AwaitingLogin;
                return false;
            }

            try
            {
                // WaitAsync yields the reply's outcome if it arrives within 500 ms; otherwise it
                // throws TimeoutException, which the general catch logs and turns into false. The
                // inner await only reads the same completed result.
                if (await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(500), localStartupToken))
                {
                    result = await tcs.Task;
                }
            }
            finally
            {
                DataReceived -= BattlEyeClient_AwaitingLogin;
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            log.Debug("BattlEye RCON Login cancelled");
            return false;
        }
        catch (Exception ex)
        {
            log.Error($"BattlEye RCON failed to Login:\n{ex.Message}");
            log.WriteException(ex);
            return false;
        }
    }

    private void BattlEyeClient_AwaitingLogin(object? sender, EventArgs<BattlEyePacket> e)
    {
        try
        {
            // Only the two login-reply types complete the pending login. The handler removes
            // itself, and TrySetResult ignores any later reply.
            if (e.Data.Type is BattlEyePacket.PacketType.LoginFailed or BattlEyePacket.PacketType.LoginSuccess)
            {
                if (LoginTcs != null)
                {
                    DataReceived -= BattlEyeClient_AwaitingLogin;
                    _ = LoginTcs.TrySetResult(e.Data.Type == BattlEyePacket.PacketType.LoginSuccess);
                }
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug("BattlEye RCON connection cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"BattlEye RCON failed to connect:\n{ex.Message}");
            log.WriteException(ex);
        }
    }

    private async Task ReadSocket()
    {
        try
        {
            while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                try
                {
                    UdpClient? currentClient = null;
                    CancellationToken currentInternalToken = internalToken;
                    // client and internalToken are copied afresh on each pass, and a null client
                    // ends the reader.
                    await stateSemaphore.WaitAsync(startupToken);
                    try
                    {
                        currentClient = client;
                        currentInternalToken = internalToken;
                    }
                    finally
                    {
                        _ = stateSemaphore.Release();
                    }

                    if (currentClient == null)
                        return;

                    // Cancelling the internal token ends this wait through the outer
                    // OperationCanceledException handler.
                    var result = await currentClient.ReceiveAsync(currentInternalToken);

                    // Empty or unparseable datagrams are skipped without any log entry.
                    if (result.Buffer.Length == 0)
                        continue;

                    if (!BattlEyePacket.TryParse(result.Buffer, out var packet))
                        continue;

                    // Both events carry the same packet object, and DataReceived also feeds
                    // Login's reply handler.
                    DataReceived?.Invoke(this, new EventArgs<BattlEyePacket>(packet));
                    RConDataReceived?.Invoke(this, new EventArgs<IRconPacket>(packet)); // wrapping in EventArgs<T> so that event subscribers don't get a weird cast exception when the object doesn't match the expected type argurment for EventArgs<T>

                    // Each server message is answered with a MessageAck that echoes the server's
                    // ID; receiving pauses until that send completes.
                    if (packet.Type == BattlEyePacket.PacketType.Message)
                    {
                        await SendPacket(new BattlEyePacket(false) { Type = BattlEyePacket.PacketType.MessageAck, ID = packet.ID });
                    }
                }
                catch (SocketException ex)
                {
                    // A socket error starts a Reconnect only when nobody is stopping the client.
                    // The loop ends either way, and the Connect inside Reconnect starts a new
                    // ReadSocket.
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    {
                        log.Error($"Socket exception: {ex.SocketErrorCode}. Retrying...");
                        _ = Task.Run(Reconnect, startupToken);
                    }
                    break;
                }
            }
        }
        catch (ObjectDisposedException)
        {
            log.Warning("BattlEye RCON ReadSocket failed to read packet due to object being disposed of. If the server was stopped, this is normal.");
        }
        catch (OperationCanceledException)
        {
            log.Debug("BattlEye RCON ReadSocket cancelled");
        }
        catch (Exception ex)
        {
            log.Error($"BattlEye RCON failed to ReadSocket:\n{ex.Message}");
            log.WriteException(ex);
        }
    }

    public void Dispose()
    {
        // A second Dispose has nothing left to release.
        if (_disposed) return;
        // Disconnect runs before _disposed is set because it does nothing afterwards.
        Disconnect();
        _disposed = true;
        // Fields are taken out under the lock and disposed after it is released, since
        // stateSemaphore itself is disposed below.
        stateSemaphore?.Wait();
        UdpClient? c;
        CancellationTokenSource? ints;
        CancellationTokenSource? st;
        try
        {
            c = client;
            client = null;
            ints = internalTokenSource;
            internalTokenSource = null;
            st = startupTokenSource;
            startupTokenSource = null;
        }
        finally
        {
            _ = stateSemaphore.Release();
        }
        c?.Dispose();
        ConnectSemaphore?.Dispose();
        stateSemaphore?.Dispose();
        ints?.Dispose();
        st?.Dispose();
    }
}
