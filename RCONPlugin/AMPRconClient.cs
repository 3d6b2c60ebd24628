/*
 * Remote console client that logs in over HTTP through AMPAPI and then talks over a WebSocket
 * opened with the session ID it gets back. Connect builds the API from the address, port and
 * SecureMode and calls Login, which opens the socket and starts ReceiveFromSocket in the
 * background. That loop reassembles text messages and raises RConDataReceived for console entries.
 * SendMessage writes JSON commands to the same socket, and Disconnect or the end of the receive
 * loop raises RConDisconnected.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModuleShared;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;

namespace RCONPlugin;

/// <summary>
/// Remote console over the panel's web API and WebSocket stream; Connect logs in with the username
/// it is given and does nothing when that is empty.
/// </summary>
public sealed class AMPRconClient : IRconClient, IDisposable
{
    /// <summary>
    /// False before the first login, while WebSocketClient is still null, and whenever the socket
    /// has left the Open state.
    /// </summary>
    public bool Connected => WebSocketClient?.State == WebSocketState.Open;
    private readonly ILogger log;
    private CancellationTokenSource? internalCancellationTokenSource;
    private CancellationTokenSource? combinedTokenSource;
    public bool StartupCheck { get; private set; }
    private ClientWebSocket WebSocketClient;
    private string Username { get; set; }
    private string Password { get; set; }

    private AMPAPI API;
    private bool Disconnecting = false;
    private volatile bool _disposed;

    public bool SecureMode { get; set; }
    public event EventHandler<EventArgs<IRconPacket>>? RConDataReceived;
    public event EventHandler<EventArgs>? RConDisconnected;

    public AMPRconClient(ILogger? log = null)
    {
        this.log = log ?? Utilities.DefaultLogger;
    }

    public async Task Connect(IPAddress remoteAddress, int port, string password, CancellationToken startupCancelToken, string username = "")
    {
        Regex CommandParser = new("^(.+?)@(.+)$");

        Match parts = CommandParser.Match($"{username}@{remoteAddress}");

        internalCancellationTokenSource = new CancellationTokenSource();
        var internalCancellationToken = internalCancellationTokenSource.Token;
        combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(startupCancelToken, internalCancellationToken);
        var combinedCancellationToken = combinedTokenSource.Token;

        if (parts.Success)
        {
            Username = parts.Groups[1].Value;
            Password = password;
            remoteAddress = IPAddress.Parse(parts.Groups[2].Value);
        }
        else
            return; //error

        UriBuilder remoteAddr = new UriBuilder(SecureMode ? "https" : "http", remoteAddress.ToString(), port);

        API = new AMPAPI(remoteAddr.Uri);

        // StartupCheck becomes true once Login returns, whatever it returned; an exception from
        // the HTTP call propagates to the caller and leaves StartupCheck unchanged.
        await Login(combinedCancellationToken);

        StartupCheck = true;
    }

    public void Disconnect()
    {
        if (_disposed)
            return;

        try
        {
            if (!Connected || Disconnecting)
                return; //We are already disconnecting

            Disconnecting = true;

            var cancellationToken = combinedTokenSource?.Token ?? CancellationToken.None;
            WebSocketClient.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cancellationToken).UnwrapTask();
            // Abort ends the socket at once and clears Disconnecting. When the state is already
            // Closed, Disconnecting stays true until the next successful Login resets it.
            if (WebSocketClient.State != WebSocketState.Closed) // we sent a close message but didn't receive one back
            {
                WebSocketClient.Abort();
                Disconnecting = false;
            }

            Thread.Sleep(1000); //Give server a chance to disconnect

            // ReceiveFromSocket also raises RConDisconnected when its loop ends, so subscribers
            // may see it twice for one disconnect.
            RConDisconnected?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            log.Error($"Error disconnecting from AMP RCON: {ex.Message}");
        }
        finally
        {
            // The finally also runs on the early return above, so StartupCheck is cleared even
            // when the socket was not open.
            StartupCheck = false;
        }
    }

    public Task<bool> Login()
    {
        return Login(combinedTokenSource?.Token ?? CancellationToken.None);
    }

    public async Task<bool> Login(CancellationToken cancellationToken = default)
    {
        // API is null until Connect has run. The token is not passed to this HTTP call; it is used
        // only for the WebSocket connect and the receive loop.
        JToken response = await API.Core.Login(Username, Password, string.Empty, false);
        if (response.Value<bool>("success"))
        {
            API.LoginToken = response.Value<string>("sessionID");

            WebSocketClient = new ClientWebSocket();

            try
            {
                UriBuilder ws = new UriBuilder(API.BaseURI.Scheme == "http" ? "ws" : "wss", API.BaseURI.Host, API.BaseURI.Port, $"/stream/{API.LoginToken}");
                WebSocketClient.Options.SetRequestHeader("Origin", $"{API.BaseURI.Scheme}://{API.BaseURI.Host}:{API.BaseURI.Port}");
                WebSocketClient.Options.SetRequestHeader("Sec-WebSocket-Extensions", "client_max_window_bits");
                WebSocketClient.Options.SetRequestHeader("Pragma", "no-cache");
                WebSocketClient.Options.SetRequestHeader("Cache-Control", "no-cache");
                WebSocketClient.Options.SetRequestHeader("User-Agent", "BRIVIVIA/AMPAPI");

                await WebSocketClient.ConnectAsync(ws.Uri, cancellationToken);
                Disconnecting = false;
                // The receive loop is not awaited and shares the login's token, so cancelling
                // Connect's tokens also stops it.
                _ = Task.Run(() => ReceiveFromSocket(cancellationToken), cancellationToken);
                return true;
            }
            catch
            {
                return false;
            }
        }

        return false;
    }

    private async Task ReceiveFromSocket(CancellationToken cancellationToken)
    {
        var messageBuffer = new MemoryStream();
        try
        {
            // Each pass uses a 65535-byte buffer. A larger message arrives over several receives,
            // and each part is appended to messageBuffer until EndOfMessage.
            while (WebSocketClient.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                var buffer = WebSocket.CreateClientBuffer(65535, 65535);
                try
                {
                    var response = await WebSocketClient.ReceiveAsync(buffer, cancellationToken);
                    messageBuffer.Write(buffer.Array!, 0, response.Count);

                    // A close frame arrives with zero bytes and EndOfMessage set: the empty text
                    // is skipped, and the socket leaves Open, which ends the loop.
                    if (response.EndOfMessage)
                    {
                        var data = Encoding.UTF8.GetString(messageBuffer.ToArray());
                        messageBuffer.SetLength(0);
                        // ProcessMessage runs inside the try, so malformed JSON or a null message
                        // lands in the general catch and stops the loop.
                        if (!string.IsNullOrWhiteSpace(data))
                            ProcessMessage(data);
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    log.Error($"AMP RCON receive error: {ex.Message}");
                    break;
                }
            }
        }
        finally
        {
            messageBuffer.Dispose();
        }
        // Raised on every exit from the loop: cancellation, a receive or processing error, or the
        // socket leaving the Open state.
        RConDisconnected?.Invoke(this, EventArgs.Empty);
    }
    private void ProcessMessage(string data)
    {
        PushedMessage<ConsoleEntry>? Data = JsonConvert.DeserializeObject<PushedMessage<ConsoleEntry>>(data);
        // Only console entries from the SylaLor source are forwarded; other pushed messages are
        // dropped.
        if (Data.Source == "SylaLor" && Data.Message == "ConsoleEntry")
        {
            RConDataReceived?.Invoke(this, new EventArgs<IRconPacket>(new AMPRconPacket { Body = Data.Parameters.ToString() }));
        }
    }

    public async Task SendMessage(string Message)
    {
        if (Connected)
        {
            // The command is a JSON object whose params property carries the text, with Id set to
            // a fresh 32-character hex GUID; it is sent as one complete text frame.
            var rawMessage = new
            {
                Module = "Core",
                Method = "SendConsoleMessage",
                Id = Guid.NewGuid().ToString("N"),
                @params = new
                {
                    message = Message
                }
            };
            var jsonString = JsonConvert.SerializeObject(rawMessage);
            var buffer = new ArraySegment<byte>(Encoding.UTF8.GetBytes(jsonString));
            var cancellationToken = combinedTokenSource?.Token ?? CancellationToken.None;
            await WebSocketClient.SendAsync(buffer, WebSocketMessageType.Text, true, cancellationToken);
        }
    }

    public void Dispose()
    {
        // Disconnect runs before _disposed is set because it returns at once afterwards, so a
        // second Dispose skips it.
        Disconnect();
        _disposed = true;
        WebSocketClient?.Dispose();
        internalCancellationTokenSource?.Dispose();
        combinedTokenSource?.Dispose();
    }
}
