/*
 * Keeps a line-based telnet RCON connection alive. Connect stores the target and password, opens a
 * fresh socket after a fixed delay, starts WaitForInput as a background reader that raises
 * RConDataReceived once per line, and then sends the formatted login. stateSemaphore guards swaps
 * of the client, stream and token fields, ConnectSemaphore lets only one connect run at a time,
 * and SendSemaphore lets only one write run at a time. A connect, login or read failure schedules
 * Reconnect, which runs Disconnect and then Connect with the saved settings, unless Disconnecting
 * is set or a token is cancelled.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Threading.Tasks;
using ModuleShared;
using System.Runtime;

namespace RCONPlugin;

public sealed class TelnetClient : IRconClient, IDisposable
{
    /// <summary>
    /// Taken only for short reads and swaps of the shared fields, never across a network wait, so
    /// Disconnect can always get it quickly.
    /// </summary>
    private readonly SemaphoreSlim stateSemaphore;
    private TcpClient client;
    private NetworkStream stream;
    private string Password;
    private IPAddress Host;
    private int Port;
    /// <summary>
    /// While set, Connect, Login, SendMessage, WaitForInput and Reconnect give up, so a teardown in
    /// progress is not raced by a new connect or write.
    /// </summary>
    private volatile bool Disconnecting;
    /// <summary>
    /// False once Disconnect has nulled the client; otherwise it reports the socket's state as of
    /// its last operation.
    /// </summary>
    public bool Connected { get { return client?.Connected ?? false; } }
    /// <summary>
    /// Set only after a Connect run gets through login, and cleared again at the start of each
    /// Connect and by Disconnect.
    /// </summary>
    public bool StartupCheck { get; private set; }
    public event EventHandler<EventArgs<IRconPacket>> RConDataReceived;
    public event EventHandler<EventArgs> RConDisconnected;
    /// <summary>
    /// Composite format string whose {0} receives the password; a null value makes string.Format
    /// throw, which Login catches and reports as a failed login.
    /// </summary>
    public string LoginFormat { get; set; }
    /// <summary>
    /// Appended to every message SendMessage writes; null appends nothing.
    /// </summary>
    public string LineEnding { get; set; }
    private readonly SemaphoreSlim ConnectSemaphore;
    private readonly SemaphoreSlim SendSemaphore;
    private readonly ILogger log;
    /// <summary>
    /// Replaced on every Connect and cancelled by Disconnect, so it stops the loops of the
    /// connection being torn down but not of the next one.
    /// </summary>
    private CancellationTokenSource internalTokenSource;
    private CancellationToken internalToken;
    /// <summary>
    /// Linked to the caller's token on every Connect, and Reconnect passes it back in, so
    /// cancelling the caller's original token stops the whole reconnect chain.
    /// </summary>
    private CancellationTokenSource startupTokenSource;
    private CancellationToken startupToken;

    public TelnetClient(ILogger? log = null)
    {
        this.log = log ?? Utilities.DefaultLogger;
        stateSemaphore = new(1, 1);
        ConnectSemaphore = new(1, 1);
        SendSemaphore = new(1, 1);
    }

    /// <summary>
    /// Connects to the specified telnet server, sets the password and starts the read/write threads
    /// </summary>
    /// <param name="remoteAddress">The server IP to connect to</param>
    /// <param name="port">The Port for the telnet server</param>
    /// <param name="password">The telnet password</param>
    /// <param name="username">Username is not used for telnet connections</param>
    /// <param name="startupCancelToken">The cancellation token will cancel the current running task</param>
    /// <returns></returns>
    public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
    {
        // Lets the finally block release ConnectSemaphore only if it was taken; early returns,
        // argument errors and a cancelled wait leave it untouched.
        bool lockTaken = false;

        try
        {
            if (Disconnecting) // Just prevents any issues
            {
                log.Error("Telnet is disconnecting, not connecting...");
                return;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("Password cannot be null or empty", nameof(password));
            }

            if(port < 1 || port > 65535)
            {
                throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");
            }

            // The sources are built before waiting for the lock and published together under
            // stateSemaphore, so readers never see a new startup token paired with an old internal
            // one.
            CancellationTokenSource newStartupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
            CancellationToken connectStartupToken = newStartupTokenSource.Token;
            CancellationTokenSource newInternalTokenSource = new();
            CancellationToken connectInternalToken = newInternalTokenSource.Token;
            
            // A Reconnect started while another Connect is running waits here until that one
            // returns.
            await ConnectSemaphore.WaitAsync(connectStartupToken);
            lockTaken = true;
            
            await stateSemaphore.WaitAsync(connectStartupToken);
            try
            {
                // A null address throws here; the finally still frees stateSemaphore, and the
                // outer catch logs the error.
                Host = remoteAddress ?? throw new ArgumentNullException(nameof(remoteAddress));
                Port = port;
                Password = password;
                this.startupTokenSource = newStartupTokenSource;
                startupToken = connectStartupToken;
                this.internalTokenSource = newInternalTokenSource;
                internalToken = connectInternalToken;
                // A fresh TcpClient is used each time because Disconnect closes the previous one,
                // and a closed client cannot connect again.
                client = new TcpClient();
                stream = null;
                StartupCheck = false;
                Disconnecting = false;
            }
            finally
            {
                stateSemaphore.Release();
            }

            // Every attempt, including each reconnect, waits 5 s here first, which also paces
            // retries after repeated failures.
            await Task.Delay(5000, connectStartupToken);
            
            // The client is re-read under the lock because Disconnect may have nulled it during
            // the delay. In that case the connect attempt fails and is logged, the cancelled
            // internal token prevents a retry, and the null-stream check below returns.
            await stateSemaphore.WaitAsync(connectStartupToken);
            TcpClient tcpClient;
            try
            {
                tcpClient = client;
            }
            finally
            {
                stateSemaphore.Release();
            }

            try
            {
                // Failures are only logged here; whether the attempt worked is judged from
                // Connected just below.
                await tcpClient.ConnectAsync(Host, Port, connectStartupToken);
            }
            catch(Exception e)
            {
                log.Debug($"Telnet failed to connect:\n{e.Message}");
            }

            // The retry runs on its own task so this call can return and release ConnectSemaphore,
            // which the retry's Connect then takes.
            if(!Connected && !connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
            {
                log.Warning("Telnet RCON failed to connect.");
                _ = Task.Run(Reconnect, connectStartupToken);
                return;
            }
            
            NetworkStream networkStream = tcpClient?.GetStream();
            
            if(networkStream is null)
            {
                log.Error("Telnet stream is null.");
                if (!connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
                {
                    _ = Task.Run(Reconnect, connectStartupToken);
                }
                return;
            }
            // These timeouts govern synchronous reads and writes only; the async calls in this
            // class rely on the cancellation tokens instead.
            networkStream.ReadTimeout = 10_000;
            networkStream.WriteTimeout = 10_000;

            // The stream is published only once it is ready, so WaitForInput and SendMessage never
            // pick up a half-set connection.
            await stateSemaphore.WaitAsync(connectStartupToken);
            try
            {
                stream = networkStream;
            }
            finally
            {
                stateSemaphore.Release();
            }

            // The reader starts before the login is sent so the server's replies to it are raised
            // as events; login follows about 7 s later.
            _ = Task.Run(WaitForInput, connectStartupToken);
            await Task.Delay(2000, connectStartupToken);
            bool LoggedIn = false;
            if(!connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
            {
                await Task.Delay(5000, connectStartupToken); // Give some time for WaitForInput to get out of the StreamReader

                // True only means the login line was written or skipped, not that the server
                // accepted the password.
                LoggedIn = await Login();
            }
            
            if (!LoggedIn && !connectStartupToken.IsCancellationRequested && !connectInternalToken.IsCancellationRequested)
            {
                log.Warning("Telnet RCON failed to login.");
                _ = Task.Run(Reconnect, connectStartupToken);
                return;
            }

            log.Debug("Telnet RCON logged in successfully");
            StartupCheck = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any await ends the attempt quietly and schedules no retry.
            log.Debug("Telnet connection cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Telnet failed to connect:\n{e.Message}");
            log.WriteException(e);
        }
        finally
        {
            if (lockTaken)
                ConnectSemaphore.Release();
        }
    }

    /// <summary>
    /// This task should continually be waiting for data from the RCON connection
    /// </summary>
    /// <returns></returns>
    private async Task WaitForInput()
    {
        try
        {
            // Takes the stream once; from then on this loop reads only that stream, even if a
            // later Connect replaces the field.
            await stateSemaphore.WaitAsync(startupToken);
            NetworkStream localStream;
            try
            {
                localStream = stream;
            }
            finally
            {
                stateSemaphore.Release();
            }

            if (localStream == null)
            {
                log.Error("Telnet stream is null.");
                return;
            }

            // Disposing the reader also closes the underlying network stream, so leaving this
            // method ends reading on that connection.
            using var sr = new StreamReader(localStream);
            bool hasData = false;
            // The flags are checked again before every read, so a Disconnect stops the loop at its
            // next pass.
            while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                if (!hasData)
                {
                    // Each pass either delivers a line or returns, so only the first pass waits
                    // 250 ms and later ones wait 10 ms.
                    await Task.Delay(250, startupToken);
                }
                else
                {
                    await Task.Delay(10, startupToken); // Give some time so we don't starve everything else in the case of a massive amount of packets being received
                }
                hasData = false;

                try
                {
                    // Only startupToken can interrupt this wait; after Disconnect it ends when the
                    // stream is closed, and the catch below then sees Disconnecting and does not
                    // reconnect.
                    string packet = await sr.ReadLineAsync(startupToken);
                    // A null line means end of stream: the server closed the connection, so the
                    // client reconnects as after a read error.
                    if (null == packet)
                    {
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            _ = Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }
                    // Handlers run on this reader task, so a slow handler delays reading the next
                    // line.
                    RConDataReceived?.Invoke(this, new EventArgs<IRconPacket>(new TelnetRconPacket(packet)));
                    hasData = true;
                }
                catch
                {
                    // Any read error, including a timeout or a stream closed under the reader,
                    // ends this reader; a new one is started only through Reconnect.
                    log.Error("Telnet failed to read packet data.");
                    if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                    {
                        _ = Task.Run(Reconnect, startupToken);
                    }
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug("Telnet ReadSocket cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Telnet ReadSocket failed due to the following exception:\n{e}");
            // Reconnect checks the flags and tokens itself before doing anything.
            _ = Task.Run(Reconnect, startupToken);
        }
    }

    /// <summary>
    /// Disconnects from the current telnet connection. Will raise RConDisconnected if it successfully disconnected.
    /// </summary>
    public void Disconnect()
    {
        try
        {
            log.Info("Telnet disconnecting...");
            // Set before taking the lock so that concurrent sends, logins and reconnects back off
            // right away.
            Disconnecting = true;

            CancellationTokenSource localInternalSource;
            TcpClient localClient;
            NetworkStream localStream;
            bool wasConnected;

            // A blocking wait with no token, which holds the calling thread until the state lock
            // is free.
            stateSemaphore.Wait();

            try
            {
                localInternalSource = internalTokenSource;
                localClient = client;
                localStream = stream;
                // Captured before the client is nulled, since Connected reads that field.
                wasConnected = Connected;
                client = null;
                stream = null;
            }
            finally
            {
                stateSemaphore.Release();
            }

            // Cancelling makes the reader and any in-flight Connect see the internal token as
            // cancelled and skip their own reconnects.
            localInternalSource?.Cancel();

            // Blocks the caller for a fixed second, including when Disconnect is called from
            // Reconnect on a pool thread.
            Thread.Sleep(1000); // Give some time for Wait/Read Input to exit

            // The old socket is always closed; RConDisconnected is raised only for a connection
            // that was up.
            try
            {
                if (localStream != null)
                {
                    localStream.Close();
                }
                localClient?.Close();
            }
            catch
            {
                log.Error("Telnet failed to disconnect");
            }
            if (wasConnected)
            {
                RConDisconnected?.Invoke(this, EventArgs.Empty);
            }
            // Cleared last so that a following Connect, such as the one in Reconnect, is not
            // refused.
            Disconnecting = false;
            StartupCheck = false;
            log.Info("Telnet disconnected");
        }
        catch (OperationCanceledException)
        {
            log.Debug("Telnet disconnect cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Telnet failed to disconnect:\n{e}");
        }
    }

    /// <summary>
    /// Tries to reconnect to the telnet. Performs a quick disconnect then connect
    /// The token still exists after this is called
    /// </summary>
    /// <returns></returns>
    private async Task Reconnect()
    {
        try
        {
            // These checks read the token fields. After Disconnect cancels the old internal token,
            // Connect installs a new one, so one failure leads to exactly one new attempt.
            if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
            {
                Disconnect();
                await Connect(Host, Port, Password, startupToken);
            }
        }
        catch (OperationCanceledException)
        {
            log.Debug("Telnet reconnect cancelled");
        }
        catch (Exception e)
        {
            log.Error($"Telnet failed to reconnect due to the following exception:\n{e}");
        }
    }

    /// <summary>
    /// Sends the password to the telnet server in the correct telnet format
    /// </summary>
    /// <returns>true if password sent successfully, false if error sending password</returns>
    public async Task<bool> Login()
    {
        try
        {
            if (Disconnecting)
            {
                log.Debug("Telnet is disconnecting, not logging in...");
                return false;
            }

            // Returns false for a dropped socket, and Connect then schedules a reconnect.
            if (!Connected) // Shouldnt be able reach here, just a safety check
            {
                log.Error("Telnet not connected, cannot login...");
                return false;
            }
            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug("Telnet Login cancelled");
                return false;
            }
            log.Debug("Telnet sending login request...");
            // With LoginFormat "{0}" and password "abc", the line sent is "abc" followed by
            // LineEnding; an empty or single-space result sends nothing but still counts as logged
            // in.
            string command = string.Format(LoginFormat, Password);
            if (!string.IsNullOrEmpty(command) && command != " ")
            {
                await SendMessage(command);
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            log.Debug("Telnet Login cancelled");
            return false;
        }
        catch(Exception e)
        {
            log.Error($"Telnet failed to login due to the following exception:\n{e}");
            return false;
        }
    }

    /// <summary>
    /// Sends a telnet message over the connection if connected.
    /// </summary>
    /// <param name="Message">The message to send</param>
    public async Task SendMessage(string Message)
    {
        // A cancelled startup token throws here to the caller, outside the try, so the finally
        // never releases a semaphore that was not taken.
        await SendSemaphore.WaitAsync(startupToken);
        try
        {
            if (Disconnecting)
            {
                log.Debug("Telnet is disconnecting, not sending message...");
                return;
            }
            if (!Connected)
            {
                log.Debug("Telnet not connected when sending message. Not sending...");
                return;
            }
            if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
            {
                log.Debug("Telnet SendMessage cancelled");
                return;
            }

            // Nested inside SendSemaphore only for the short stream read, so senders never hold
            // the state lock during a write.
            await stateSemaphore.WaitAsync(startupToken);
            NetworkStream localStream;
            try
            {
                localStream = stream;
            }
            finally
            {
                stateSemaphore.Release();
            }

            if (localStream == null)
            {
                log.Debug("Telnet stream is null, not sending message.");
                return;
            }

            // Convert the message and send it
            byte[] b = Encoding.UTF8.GetBytes(Message + LineEnding);
            // Encoded as UTF-8, the same encoding TelnetRconPacket.GetBytes uses.
            await localStream.WriteAsync(b, startupToken);
        }
        catch (OperationCanceledException)
        {
            log.Debug("Telnet SendMessage cancelled");
        }
        catch(Exception e)
        {
            // Write failures are only logged; detecting a broken connection is left to the reader
            // loop.
            log.Error($"Telnet failed to send message due to the following exception:\n{e}");
        }
        finally
        {
            SendSemaphore.Release();
        }
    }

    /// <summary>
    /// Disconnect runs first so that running tasks see cancellation before the token sources and
    /// semaphores are disposed.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        internalTokenSource?.Dispose();
        startupTokenSource?.Dispose();
        ConnectSemaphore?.Dispose();
        SendSemaphore?.Dispose();
        stateSemaphore?.Dispose();
        stream?.Dispose();
    }
}
