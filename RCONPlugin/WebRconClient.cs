/*
 * Keeps a WebSocket RCON session open to a host, with the password sent as the URI path, and turns
 * each complete incoming message into a WebRconPacket. Connect swaps in a fresh ClientWebSocket
 * under stateSemaphore, waits five seconds, connects and starts the ReceiveFromSocket loop in the
 * background. A failed connect, a receive error or a close from the server queues Reconnect, which
 * runs Disconnect and then Connect again with the stored host, port and password. SendMessage
 * serializes a packet and sends it as one text message. The startup token is linked to the
 * caller's token and ends everything, while Disconnect cancels the internal token to end only the
 * current session.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using ModuleShared;
using System.Net.WebSockets;
using Newtonsoft.Json;

namespace RCONPlugin
{
    public sealed class WebRconClient : IRconClient
    {
        /// <summary>
        /// A null socket compares unequal to Open, so this is false before the first Connect and
        /// after Disconnect nulls the field.
        /// </summary>
        public bool Connected => WebSocketClient?.State == WebSocketState.Open;

        /// <summary>
        /// Set true only after ConnectAsync succeeds and the receive loop is queued; Connect and
        /// Disconnect both reset it to false.
        /// </summary>
        public bool StartupCheck { get; private set; }

        /// <summary>
        /// Raised together with DataReceived for every parsed message, with the same packet object.
        /// </summary>
        public event EventHandler<EventArgs<IRconPacket>> RConDataReceived;
        public event EventHandler<EventArgs<WebRconPacket>> DataReceived;
        public event EventHandler<EventArgs> RConDisconnected;

        /// <summary>
        /// Read by the receive loop, Reconnect and SendMessage on other threads without taking a
        /// lock, hence volatile.
        /// </summary>
        private volatile bool Disconnecting;
        /// <summary>
        /// Host, Port and Password are remembered so Reconnect can call Connect again without the
        /// caller.
        /// </summary>
        private IPAddress Host;
        private int Port;
        private string Password;

        // Locks/signals
        private readonly SemaphoreSlim stateSemaphore;
        /// <summary>
        /// Guarded by stateSemaphore; other methods copy it to a local under that lock and use the
        /// copy outside it.
        /// </summary>
        private ClientWebSocket WebSocketClient;
        /// <summary>
        /// Keeps Connect calls one at a time, so a queued Reconnect waits here until the running
        /// Connect finishes.
        /// </summary>
        private readonly SemaphoreSlim ConnectSemaphore;
        /// <summary>
        /// Keeps SendMessage calls one at a time, since ClientWebSocket allows only one outstanding
        /// send.
        /// </summary>
        private readonly SemaphoreSlim SendSemaphore;

        private readonly ILogger log;
        private CancellationTokenSource internalTokenSource;
        private CancellationToken internalToken;
        /// <summary>
        /// The defaults here are replaced by the arguments on every Connect call.
        /// </summary>
        public WebRconClient(ILogger log = null)
        {
            this.Host = IPAddress.Loopback;
            this.Port = 7777;
            this.Password = "";

            this.stateSemaphore = new SemaphoreSlim(1, 1);

            this.ConnectSemaphore = new SemaphoreSlim(1, 1);
            this.SendSemaphore = new SemaphoreSlim(1, 1);

            this.log = log ?? Utilities.DefaultLogger;
        }

        private CancellationTokenSource startupTokenSource;
        private CancellationToken startupToken;

        public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
        {
            var lockTaken = false;

            CancellationTokenSource newStartupTokenSource;
            CancellationTokenSource newInternalTokenSource;
            try
            {
                if (Disconnecting)
                {
                    log.Error("Web RCON is disconnecting, not connecting...");
                    return;
                }
                // Argument errors thrown here are caught by the outer catch and logged, so Connect
                // does not throw them to the caller.
                if (string.IsNullOrWhiteSpace(password))
                    throw new ArgumentException("Password cannot be null or empty", nameof(password));
                if (port < 1 || port > 65535)
                    throw new ArgumentOutOfRangeException(nameof(port), "Port must be between 1 and 65535");

                // New token sources are built before taking any lock and are only published to the
                // fields under stateSemaphore.
                newStartupTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken);
                var connectStartupToken = newStartupTokenSource.Token;
                newInternalTokenSource = new CancellationTokenSource();
                var connectInternalToken = newInternalTokenSource.Token;

                await ConnectSemaphore.WaitAsync(connectStartupToken);
                // Set only after the wait succeeds, so a cancelled wait does not release a
                // semaphore this call never took.
                lockTaken = true;
                await stateSemaphore.WaitAsync(connectStartupToken);
                try
                {
                    // A null address throws inside the locked block; the inner finally still
                    // releases stateSemaphore.
                    Host = remoteAddress ?? throw new ArgumentNullException("remoteAddress");
                    Port = port;
                    Password = password;

                    startupTokenSource = newStartupTokenSource;
                    startupToken = connectStartupToken;

                    internalTokenSource = newInternalTokenSource;
                    internalToken = connectInternalToken;

                    // After a Reconnect this is usually null, because Disconnect has already
                    // cleared the field.
                    WebSocketClient?.Dispose();

                    WebSocketClient = new ClientWebSocket();
                    Disconnecting = false;
                    StartupCheck = false;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                var uri = new UriBuilder("ws", Host.ToString(), Port, Password).Uri;

                // Runs before every attempt, including reconnects: a failing host is retried about
                // every 6 s (1 s sleep in Disconnect plus this 5 s).
                await Task.Delay(5000, connectStartupToken);

                await stateSemaphore.WaitAsync(connectStartupToken);
                ClientWebSocket localSocket;
                try
                {
                    localSocket = WebSocketClient;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                try
                {
                    await localSocket.ConnectAsync(uri, connectStartupToken);
                }
                catch (Exception ex)
                {
                    log.Error($"Web RCON failed to connect:\n{ex.Message}.");
                    // Not awaited, so this call returns and its finally releases ConnectSemaphore;
                    // if Reconnect's Connect arrives first it waits on that semaphore.
                    Task.Run(Reconnect, connectStartupToken);
                    return;
                }
                
                log.Info("Web RCON connected");
                // The receive loop runs in the background; Connect returns once the socket is
                // open.
                Task.Run(ReceiveFromSocket, connectStartupToken);

                StartupCheck = true;
            }
            catch (OperationCanceledException)
            {
                log.Debug("Web RCON connection cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Web RCON failed to connect:\n{ex.Message}");
                log.WriteException(ex);
            }
            finally
            {
                if (lockTaken)
                    ConnectSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs until the socket leaves Open, a disconnect starts or a token is cancelled, and
        /// turns any receive failure into a Reconnect.
        /// </summary>
        private async Task ReceiveFromSocket()
        {
            try
            {
                var messageBuffer = new MemoryStream();

                while (Connected && !Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {


                    await stateSemaphore.WaitAsync(startupToken);
                    ClientWebSocket localSocket;
                    try
                    {
                        localSocket = WebSocketClient;
                    }
                    finally
                    {
                        stateSemaphore.Release();
                    }

                    // Disconnect nulls the field, so a loop still running afterwards stops here.
                    if (localSocket == null)
                        return;

                    // A message bigger than this buffer arrives over several receives;
                    // messageBuffer joins the pieces until EndOfMessage.
                    var buffer = WebSocket.CreateClientBuffer(65535, 65535);

                    try
                    {
                        var result = await localSocket.ReceiveAsync(buffer, startupToken);

                        // A close from the server ends the loop like a receive error: Reconnect
                        // completes the close, reports the disconnect and connects again.
                        if (result.MessageType == WebSocketMessageType.Close)
                            throw new WebSocketException("The server closed the connection.");

                        messageBuffer.Write(buffer.Array, 0, result.Count);

                        if (result.EndOfMessage)
                        {
                            string responseJson = Encoding.UTF8.GetString(messageBuffer.ToArray());

                            // Clears the stream so the next message starts empty.
                            messageBuffer.SetLength(0);

                            // Blank messages are dropped without raising events.
                            if (!string.IsNullOrWhiteSpace(responseJson))
                            {
                                try
                                {
                                    // The JSON key Message fills Body; Name, Identifier and Type
                                    // are matched by their property names.
                                    var packet = JsonConvert.DeserializeObject<WebRconPacket>(responseJson);

                                    RConDataReceived?.Invoke(this, new EventArgs<IRconPacket>(packet));
                                    DataReceived?.Invoke(this, new EventArgs<WebRconPacket>(packet));
                                }
                                catch (Exception ex)
                                {
                                    log.Error("Web RCON failed to parse packet. Skipping...");
                                    log.WriteException(ex);
                                }

                            }
                        }
                    }
                    catch
                    {
                        // The bare catch also gets cancellations; with a token cancelled or a
                        // disconnect under way it just returns instead of reconnecting.
                        if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                        {
                            await Task.Delay(1000, startupToken);
                            Task.Run(Reconnect, startupToken);
                        }
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Web RCON ReadSocket cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Web RCON failed to ReadSocket:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        /// <summary>
        /// Blocking: it holds the calling thread through stateSemaphore.Wait, a 1 s sleep and a
        /// synchronous close.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                log.Info("Web RCON disconnecting...");
                // Set before the lock so Connect, SendMessage and Reconnect see it and back off at
                // once.
                Disconnecting = true;
                stateSemaphore.Wait();
                CancellationTokenSource localInternalTokenSource;
                ClientWebSocket localSocket;
                try
                {
                    localInternalTokenSource = internalTokenSource;
                    localSocket = WebSocketClient;
                    // Clearing the field under the lock keeps the receive loop and SendMessage
                    // from using the socket being closed.
                    WebSocketClient = null;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                // Cancels pending sends and ends the receive loop's condition; the pending receive
                // itself uses the startup token and ends when the socket closes or aborts.
                localInternalTokenSource?.Cancel();

                Thread.Sleep(1000);

                try
                {
                    localSocket?.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                        .UnwrapTask();
                }
                catch
                {
                    //we're forcing it to close
                }

                // Covers a server that never answers the close or a CloseAsync that threw.
                if (localSocket?.State != WebSocketState.Closed)
                    localSocket?.Abort();

                // Must be false again before Reconnect's Connect runs, or that Connect would
                // return early at its Disconnecting check.
                Disconnecting = false;
                StartupCheck = false;

                // Raised on every Disconnect, including the one each Reconnect makes.
                RConDisconnected?.Invoke(this, EventArgs.Empty);
                log.Info("Web RCON disconnected successfully.");
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Web RCON disconnect cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Web RCON failed to disconnect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }

        private async Task Reconnect()
        {
            try
            {
                // A deliberate disconnect or any cancellation stops the retry chain here.
                if (!Disconnecting && !startupToken.IsCancellationRequested && !internalToken.IsCancellationRequested)
                {
                    Disconnect();
                    // The username is not passed, and the startup token is the linked one from the
                    // last Connect, so cancelling the caller's original token still stops
                    // reconnects.
                    await Connect(this.Host, this.Port, this.Password, startupToken);
                }
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Web RCON reconnect cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Web RCON failed to reconnect:\n{ex.Message}");
                log.WriteException(ex);
            }
        }
        /// <summary>
        /// Always succeeds; the password already went with the URI.
        /// </summary>
        public Task<bool> Login()
        {
            return Task.FromResult(true);
        }

        public async Task SendMessage(string Message)
        {
            // This wait sits outside the try, so a cancelled wait throws to the caller without
            // releasing SendSemaphore.
            await SendSemaphore.WaitAsync(startupToken);
            try
            {
                if (Disconnecting)
                {
                    log.Debug("Web RCON is disconnecting, not sending message...");
                    return;
                }
                if (!Connected)
                {
                    log.Debug("Web RCON not connected when sending message. Not sending...");
                    return;
                }
                if (startupToken.IsCancellationRequested || internalToken.IsCancellationRequested)
                {
                    log.Debug($"Web RCON SendMessage cancelled");
                    return;
                }

                var packet = new WebRconPacket() { Body = Message };
                var data = new ArraySegment<byte>(packet.GetBytes());

                await stateSemaphore.WaitAsync(startupToken);
                ClientWebSocket localSocket;
                try
                {
                    localSocket = WebSocketClient;
                }
                finally
                {
                    stateSemaphore.Release();
                }

                if (localSocket == null)
                {
                    log.Debug("Web RCON websocket is null when sending message. Not sending...");
                    return;
                }

                // The whole packet goes as one Text frame (endOfMessage true); Disconnect's
                // internal cancellation aborts a send in flight.
                await localSocket.SendAsync(data, WebSocketMessageType.Text, true, internalToken);
            }
            catch (OperationCanceledException)
            {
                log.Debug($"Web RCON SendMessage cancelled");
            }
            catch (Exception ex)
            {
                log.Error($"Web RCON failed to SendMessage:\n{ex.Message}");
                log.WriteException(ex);
            }
            finally
            {
                SendSemaphore.Release();
            }
        }

        /// <summary>
        /// Only frees resources; no close handshake is sent and RConDisconnected is not raised,
        /// which only Disconnect does.
        /// </summary>
        public void Dispose()
        {
            WebSocketClient?.Dispose();
            ConnectSemaphore?.Dispose();
            SendSemaphore?.Dispose();
            stateSemaphore?.Dispose();
            internalTokenSource?.Dispose();
            startupTokenSource?.Dispose();
        }
    }
}
