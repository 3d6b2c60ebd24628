using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using ModuleShared;

namespace RCONPlugin;

/// <summary>
/// A class that can provide the ability to encapsulate various RCON related systems to
/// provide a safe and secure way of sending and receiving commands via the RCON protocol.
/// </summary>
public sealed class SourceRconServer : 
    IRconServer, 
    IDisposable
{
    // The upper limit on the size of an RCON packet.
    // This is to prevent a malicious client from causing the server
    // to allocate an unreasonable amount of memory in a single packet.
    //
    // Currently this is set to 256 KB.
    private const int MaxPacketLen = 262144;

    // The maximum number of failed authentication attempts that a user can have before being disconnected.
    private const int MaxFailedAttempts = 5;

    /// <summary>
    /// Provides event data relating to a session.
    /// </summary>
    public class SessionEventArgs : EventArgs
    {
        public SessionEventArgs(RconClientSession Session)
        {
            this.Session = Session;
        }

        /// <summary>
        /// The session whom was involved in the triggering event.
        /// </summary>
        public RconClientSession Session { get; private set; }
    }

    /// <summary>
    /// Provides event data relating to a CommandExecuted event.
    /// </summary>
    public class CommandExecEventArgs : EventArgs
    {
        public CommandExecEventArgs(SourceRconPacket Packet, RconClientSession Session)
        {
            this.Packet = Packet;
            this.Session = Session;
        }
        /// <summary>
        /// Gets the packet which has been received, possibly containing a command.
        /// </summary>
        public SourceRconPacket Packet { get; private set; }
        /// <summary>
        /// Gets the session which sent the command packet.
        /// </summary>
        public RconClientSession Session { get; private set; }
    }

    /// <summary>
    /// Provides functions to facilitate safe and effective transactions
    /// with an RCON client connected to this server.
    /// </summary>
    public class RconClientSession
    {
        /// <summary>
        /// Gets the maximum number of milliseconds this instance can remain unauthenticated before being disconnected.
        /// </summary>
        public int MaxClientAuthTime { get; set; } = 10000;

        /// <summary>
        /// Incremented with Interlocked so concurrent accepts get distinct IDs.
        /// </summary>
        private static volatile int LastClientID = 0;
        private volatile bool _Authenticated = false;
        /// <summary>
        /// Gets or sets a value indicating whether this instance has authenticated with the server.
        /// </summary>
        public bool Authenticated
        {
            get { return _Authenticated; }
            set { this._Authenticated = value; }
        }

        /// <summary>
        /// Gets the original, sockets network stream of this session.
        /// </summary>
        private NetworkStream OriginalStream { get; set; }

        /// <summary>
        /// Gets the stream that data is written to. Typically default to OriginalStream.
        /// When RConS is used, this will be the SSL encrypted stream.
        /// </summary>
        private Stream WriteStream { get; set; }

        private readonly object writeLock = new();

        /// <summary>
        /// Gets the TcpClient associated with this server.
        /// </summary>
        private TcpClient Client { get; set; }

        /// <summary>
        /// Gets the unique client ID of this session object.
        /// </summary>
        public int ClientID { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has changed to an encrypted RCONS connection.
        /// </summary>
        public bool IsSecure { get; private set; }

        /// <summary>
        /// Gets or sets the number of failed authentication attempts with this instance.
        /// </summary>
        public int AuthAttempts { get; set; }

        /// <summary>
        /// Gets the UTC date and time of when this instance connected to the server.
        /// </summary>
        public DateTime ConnectTime { get; private set; }

        /// <summary>
        /// Gets or sets the UTC date and time of when the last packet was received from this instance.
        /// </summary>
        public DateTime LastPacketReceived { get; set; }

        /// <summary>
        /// Gets the total <see cref="TimeSpan"/> since this instance connected to the server.
        /// </summary>
        public TimeSpan SessionLength { get { return DateTime.UtcNow.Subtract(this.ConnectTime); } }

        /// <summary>
        /// Gets the time since the last packet was received by the server from this instance.
        /// </summary>
        public TimeSpan TimeSinceLastActivity { get { return DateTime.UtcNow.Subtract(this.LastPacketReceived); } }

        /// <summary>
        /// Gets the endpoint of this instance. This can be used to retrieve address and port information.
        /// </summary>
        public IPEndPoint RemoteEndpoint { get; private set; }

        /// <summary>
        /// Creates a new instance of <see cref="RconClientSession"/>.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="client"></param>
        /// <param name="endpoint"></param>
        public RconClientSession(NetworkStream stream, TcpClient client, IPEndPoint endpoint)
        {
            this.OriginalStream = stream;
            this.Client = client;
            this.RemoteEndpoint = endpoint;

            this.WriteStream = this.OriginalStream;
            // Taken after construction starts, so IDs start at 1 and each session has its own ID
            // until the counter wraps.
            this.ClientID = Interlocked.Increment(ref LastClientID);
            this.ConnectTime = DateTime.UtcNow;

            // One dedicated thread per connection sleeps out the auth window and then closes the
            // socket if the client never authenticated. It also runs when the session has already
            // ended.
            Thread closer = new(() =>
            {
                // MaxClientAuthTime is read when the thread wakes. A value set right after
                // construction is therefore still used.
                Thread.Sleep(this.MaxClientAuthTime);
                if (!this.Authenticated)
                {
                    this.End();
                }
            });

            closer.Start();
        }

        /// <summary>
        /// Sends the <see cref="SourceRconPacket"/> provided to the client of this instance.
        /// </summary>
        /// <param name="Packet"></param>
        public void SendPacket(SourceRconPacket Packet)
        {
            var bytes = Packet.GetBytes();
            try
            {
                // One write at a time: broadcasts from other threads and replies from the read
                // thread share this stream.
                lock (writeLock)
                    WriteStream.Write(bytes, 0, bytes.Length);
            }
            catch(Exception e)
            {
                Utilities.DefaultLogger.Error($"Unable to write RCON packet : {e}");
                // A failed write closes the TCP client. That makes the read loop in
                // HandleNextClient stop and clean up the session.
                Client.Close();
            }
        }

        /// <summary>
        /// Sends the response packet to the client of this instance in reply
        /// to the request packet.
        /// </summary>
        public void ReplyToPacket(SourceRconPacket ReplyTo, string Body)
        {
            // The reply reuses the request ID so the client can match response to command.
            var response = new SourceRconPacket()
            {
                ID = ReplyTo.ID,
                Type = SourceRconPacket.PacketType.Response_Value,
                Body = Body
            };

            this.SendPacket(response);
        }

        internal void ReplyWithAuthResponse(SourceRconPacket ReplyTo, string Body)
        {
            // The Body argument is ignored: the auth response always goes out with an empty body.
            var response = new SourceRconPacket()
            {
                ID = ReplyTo.ID,
                Type = SourceRconPacket.PacketType.ExecCommandOrAuthResponse,
                Body = null
            };

            this.SendPacket(response);
        }

        /// <summary>
        /// Closes the TCP connection of this instance, effectively ending the session.
        /// </summary>
        internal void End() { Client.Close(); }

        /// <summary>
        /// Upgrades the session of this instance to a secure session.
        /// </summary>
        /// <param name="CryptoStream"></param>
        internal void Upgrade(Stream CryptoStream)
        {
            // The acceptance notice is written on the plain stream before the write stream is
            // swapped. The client must read it before it starts the TLS handshake.
            this.SendPacket(new SourceRconPacket() { Type = SourceRconPacket.PacketType.Upgrade_Accepted , ID = 0, Body = "" });

            this.WriteStream = CryptoStream;
            this.IsSecure = true;
        }
    }
    

    /// <summary>
    /// Gets or sets the IP address that will be used for binding
    /// the internal TCP listener.
    /// </summary>
    public IPAddress IPBinding { get; set; }

    /// <summary>
    /// Gets or sets the port number that will be used for binding
    /// the internal TCP listener.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Gets or sets the password that will be required to authenticate with this RCON server.
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether or not this server expects every incoming packet
    /// to end in the standard two null bytes. If so, the extra trailing byte is read and discarded.
    /// </summary>
    public bool ConformantMode { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether or not clients can request a secure RCONS session. Enabling this value
    /// still does not mean that all connections will use the secure standard,
    /// you also must configure the server to require a secure session in <see cref="RequireSecureConnection"/>.
    /// </summary>
    /// <remarks>
    /// Using a secure session requires a <see cref="X509Certificate"/> in the <see cref="RCONSCertificatePath"/> variable.
    /// </remarks>
    public bool EnableRCONS { get; set; }

    /// <summary>
    /// Gets or sets the path used for the certificate.
    /// </summary>
    /// <remarks>
    /// This path does not need to be the full path, as it is used by the .NET Core framework:
    /// <br/>
    /// https://docs.microsoft.com/en-us/dotnet/core/compatibility/cryptography/5.0/certificates-must-have-private-keys
    /// </remarks>
    public string RCONSCertificatePath { get; set; }

    /// <summary>
    /// Gets or sets the password used to open the certificate provided in <seealso cref="RCONSCertificatePath"/>.
    /// </summary>
    /// <remarks>
    /// If a password is not needed, this can be set to an empty string or not set at all.
    /// </remarks>
    public string RCONSCertificatePassword { get; set; }

    /// <summary>
    /// Gets or sets a value indicating that a client must use an RCONS connection. This will lockdown all non-secure connections.
    /// Proper setup is required for this to be enabled - see <seealso cref="EnableRCONS"/> for more info.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public bool RequireSecureConnection { get; set; }

    /// <summary>
    /// Gets or sets the <see cref="IRconAuthProvider"/> to use for authentication.
    /// The provider can be changed during runtime, and the new provider will be used for the next authentication request.
    /// </summary>
    /// <remarks>
    /// If null, password authentication is used.
    /// </remarks>
    public IRconAuthProvider AuthProvider { get; set; }

    private TcpListener tcp;
    private bool listening = false;
    private readonly ModuleShared.ILogger log;

    private readonly ConcurrentDictionary<int, RconClientSession> Sessions = new();
    private volatile bool _disposed = false;

    public SourceRconServer(ModuleShared.ILogger log)
    {
        this.log = log ?? Utilities.DefaultLogger;
    }

    /// <summary>
    /// Called prior to sending a response to the client both in reply to a command or after authentication.
    /// </summary>
    public event EventHandler<SourceRconPacket> DataReceived;

    /// <summary>
    /// Requests status of RCON Commands
    /// </summary>
    public event EventHandler<SourceRconPacket> RConDataReceived;

    /// <summary>
    /// Called after parsing of a packet and authentication has occurred.
    /// </summary>
    public event EventHandler<CommandExecEventArgs> CommandExecuted;

    /// <summary>
    /// Called after a session has failed its authentication challenge.
    /// </summary>
    public event EventHandler<SessionEventArgs> AuthenticationFailure;

    /// <summary>
    /// Called after a session has succeeded in its authentication challenge.
    /// </summary>
    public event EventHandler<SessionEventArgs> AuthenticationSuccess;

    /// <summary>
    /// Starts this instance, allowing it to listen for new clients.
    /// </summary>
    public void Start()
    {
        // Checked before the listening guard, so a bad configuration throws even on a repeated
        // Start.
        if (RequireSecureConnection && !EnableRCONS)
            throw new InvalidOperationException("RCONS must be enabled to require a secure connection.");

        if (listening)
            return;
        // Only the first Start creates the listener; later calls return above while listening.
        tcp = new TcpListener(IPBinding, Port);

        try
        {
            tcp.Start();
            listening = true;
            WaitNextClient();
        }
        catch(Exception e)
        {
            log.Error($"Unable to start RCON server : {e.Message}");
        }
    }

    /// <summary>
    /// Each accept re-arms the next one, keeping exactly one pending accept while listening.
    /// </summary>
    private void WaitNextClient()
    {
        if(!listening) return;
        tcp.BeginAcceptTcpClient(HandleNextClient, tcp);
    }

    /// <summary>
    /// Sends the given <see cref="SourceRconPacket"/> to all authenticated sessions.
    /// </summary>
    /// <param name="packet"></param>
    public void Broadcast(SourceRconPacket packet)
    {
        // Sessions that have not authenticated are skipped. A write failure only closes that
        // session.
        Sessions.Values.Where(s => s.Authenticated).ForEach(s => s.SendPacket(packet));
    }

    private void HandleNextClient(IAsyncResult result)
    {
        TcpListener server = result.AsyncState as TcpListener;
        NetworkStream stream;
        Stream ReadStream;
        TcpClient client;

        try //Small race condition
        {
            client = server.EndAcceptTcpClient(result);
            stream = client.GetStream();
            ReadStream = stream;
        }
        catch (ObjectDisposedException) // assume the accept was aborted.
        {
            return;
        }
        catch(Exception e)
        {
            // Only this client is lost; the next accept is armed as usual.
            log.Error($"Unable to accept RCON client : {e.Message}");
            WaitNextClient();
            return;
        }
        // The next accept is armed before this client's read loop, which blocks this callback
        // thread for the whole session.
        WaitNextClient();

        RconClientSession session;
        bool added;
        // Retries only if the ID is already taken. A fresh session gets a new ID, but each attempt
        // also starts another auth-timeout thread.
        do
        {
            session = new RconClientSession(stream, client, client.Client.RemoteEndPoint as IPEndPoint);
            added = this.Sessions.TryAdd(session.ClientID, session);
        } while (!added);
        
        try
        {
            while(client.Connected && listening)
            {
                byte[] sizeBuffer = new byte[4];
                int totalRead = 0;

                try
                {
                    // The length prefix may arrive in pieces, so reads loop until all 4 bytes are
                    // in. Zero bytes read means the peer closed.
                    while (totalRead < 4)
                    {
                        int chunk = ReadStream.Read(sizeBuffer, totalRead, 4 - totalRead);
                        if (chunk == 0) break; // Connection closed
                        totalRead += chunk;
                    }
                    if (totalRead < 4) break;
                }
                catch
                {
                    break;
                }
                
                // The prefix is read in machine byte order, which is little-endian on the usual
                // platforms and matches the protocol.
                int size = BitConverter.ToInt32(sizeBuffer, 0);

                // Don't allow unreasonably large packets.
                // This is to prevent a malicious client from causing the server
                // to allocate an unreasonable amount of memory in a single packet.
                if (size > MaxPacketLen || size < 0)
                {
                    client.Close();
                    return;
                }

                byte[] data = new byte[size];
                totalRead = 0;
                while (totalRead < size)
                {
                    int chunk = ReadStream.Read(data, totalRead, size - totalRead);
                    if (chunk == 0) return; // Connection closed
                    totalRead += chunk;
                }
                // A zero-length packet ends the session rather than being skipped.
                if(data.Length == 0) return;
                if(ConformantMode)
                    ReadStream.ReadByte(); // Standard states packets end in 2 null bytes, but some clients only send 1.
                if (SourceRconPacket.TryParse(data, out SourceRconPacket packet))
                {
                    DataReceived?.Invoke(this, packet);
                    RConDataReceived?.Invoke(this, packet);
                    // ReadStream is passed by ref so a TLS upgrade swaps the stream used for all
                    // later reads in this loop.
                    HandlePacket(packet, session, ref ReadStream);
                    // The activity time is updated only for authenticated sessions, so it stays at
                    // its default until login.
                    if (session.Authenticated)
                        session.LastPacketReceived = DateTime.UtcNow;
                }
            }
        }
        catch(Exception e)
        {
            log.WriteExceptionDebug(e);
        }
        finally
        {
            // The session is ended and removed on every exit path, including an oversized packet
            // and a closed peer.
            session.End();
            Sessions.TryRemove(session.ClientID, out session);
            if(client.Connected) client.Close();
        }
    }

    private void HandlePacket(SourceRconPacket packet, RconClientSession session, ref Stream ReadStream)
    {
        // Before login only Auth and Upgrade_Connection are accepted; any other type drops the
        // connection.
        if(packet.Type != SourceRconPacket.PacketType.Auth &&
            packet.Type != SourceRconPacket.PacketType.Upgrade_Connection && !session.Authenticated)
        {
            session.End();
            return;
        }

        switch (packet.Type)
        {
            // When a secure connection is required, an Auth sent in plain text ends the session
            // without a reply.
            case SourceRconPacket.PacketType.Auth when this.RequireSecureConnection && !session.IsSecure:
                session.End();
                break;
            case SourceRconPacket.PacketType.Auth:
                HandleLogin(packet, session);
                break;
            case SourceRconPacket.PacketType.ExecCommandOrAuthResponse:
                HandleExecCommand(packet, session);
                break;
            // If RCONS is off, upgrade requests are ignored silently and the session stays plain.
            case SourceRconPacket.PacketType.Upgrade_Connection when !this.EnableRCONS:
                break;
            case SourceRconPacket.PacketType.Upgrade_Connection:
                ReadStream = UpgradeConnection(session, ReadStream);
                break;
        }
    }

    private SslStream UpgradeConnection(RconClientSession session, Stream OriginalStream)
    {
        // leaveInnerStreamOpen is set to true because the original stream will be closed by the client closing.
        var sslStream = new SslStream(OriginalStream, leaveInnerStreamOpen: true);

        // The certificate file is loaded again on every upgrade, so changes to path or password
        // apply to the next session.
        var certificate = new X509Certificate(this.RCONSCertificatePath, this.RCONSCertificatePassword);
        
        // The acceptance notice goes out in plain text first, since the client waits for it before
        // it starts the handshake. The handshake then blocks the session's read thread until it
        // finishes or fails; a failure throws out of the read loop and ends the session.
        session.Upgrade(sslStream);
        sslStream.AuthenticateAsServer(certificate);
        return sslStream;
    }

    private void HandleExecCommand(SourceRconPacket packet, RconClientSession session)
    {
        CommandExecuted?.Invoke(this, new CommandExecEventArgs(packet, session));
    }

    private void HandleLogin(SourceRconPacket packet, RconClientSession session)
    {
        // A non-null provider decides alone and the password is not checked. With no provider,
        // Body must equal Password exactly; a null Password fails against any parsed body.
        if (this.AuthProvider?.Validate(packet.Body, session.RemoteEndpoint) ?? packet.Body == this.Password)
        {
            session.AuthAttempts = 0;
            session.Authenticated = true;
            // Send an auth response with an empty body followed by
            // another response with the actual body.
            session.ReplyWithAuthResponse(packet, "No text body");
            session.ReplyToPacket(packet, $"Welcome User {packet.ID}");
            AuthenticationSuccess?.Invoke(this, new SessionEventArgs(session));
        }
        else
        {
            // The failure reply uses ID -1, which the protocol treats as rejected authentication.
            session.AuthAttempts++;
            session.SendPacket(new SourceRconPacket()
            {
                Type = SourceRconPacket.PacketType.Response_Value,
                ID = -1,
                Body = ""
            });
            AuthenticationFailure?.Invoke(this, new SessionEventArgs(session));
            // Strictly greater, so the sixth failure closes the session, not the fifth.
            if(session.AuthAttempts > MaxFailedAttempts)
                session.End();
        }
    }

    /// <summary>
    /// Stops this instance from listening for new clients.
    /// </summary>
    public void Stop()
    {
        // Stops new accepts and makes every read loop exit after its next packet. Open client
        // sockets are not closed here.
        if(!listening) return;
        this.listening = false;
        this.tcp?.Stop();
        this.tcp?.Dispose();

    }
    public void Dispose()
    {
        if(_disposed) return;
        this.Stop();
        _disposed = true;
    }
}
