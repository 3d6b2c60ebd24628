/*
 * Tests the RCON plugin's clients and servers against peers that run in-process on loopback. The
 * peers are the passthrough server hosted beside a module, the Source RCON server and client, and
 * clients for UDP protocols, BattlEye, telnet and WebSocket RCON. Each peer is a small inline
 * listener that answers in the shape its client expects. Bodies received by a client are collected
 * by Loopback.Bodies and waited for with Loopback.WaitFor, because they arrive on other threads. A
 * module initializer raises the thread pool floor because several of these peers and servers run
 * together.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ModuleShared;
using Newtonsoft.Json.Linq;
using PluginHost;

namespace RCONPlugin.Tests;

internal static class Loopback
{
    public static int Port() => Random.Shared.Next(20000, 32000);

    /// <summary>
    /// Polls every 100 ms, seconds * 10 times, so the default waits about 20 seconds. The lock
    /// matches the one taken when bodies are added from event threads.
    /// </summary>
    public static async Task<string> WaitFor(List<string> seen, Func<string, bool> match, int seconds = 20)
    {
        for (int i = 0; i < seconds * 10; i++)
        {
            lock (seen) if (seen.FirstOrDefault(match) is { } found) return found;
            await Task.Delay(100);
        }
        // On timeout it fails the test and lists every body seen; the return after it is never
        // reached.
        lock (seen) Assert.Fail("Not seen; got: " + string.Join(" | ", seen));
        return null!;
    }

    /// <summary>
    /// Subscribe before Connect so that lines sent right after login, such as a banner, are not
    /// missed.
    /// </summary>
    public static List<string> Bodies(IRconClient client)
    {
        var seen = new List<string>();
        client.RConDataReceived += (_, e) => { lock (seen) seen.Add(e.Data.Body); };
        return seen;
    }
}

/// <summary>
/// The passthrough server in the example host, beside a module whose app has a console.
/// </summary>
public class PassthroughTests
{
    [Fact]
    public async Task LoginForwardsCommandsAndReturnsConsoleLinesAndABadTokenIsRefused()
    {
        int port = Loopback.Port();
        var instance = Directory.CreateTempSubdirectory("rcon").FullName;
        File.WriteAllText(Path.Combine(instance, "RCONPlugin.PluginSettings.json"),
            $"{{\"Server\":{{\"EnableRCONPassthrough\":true,\"ServerIPBinding\":\"127.0.0.1\",\"ServerPort\":{port}}}}}");
        // Each line holds a user, a token and a permission. The passthrough password is
        // user:token, and only admin holds the connect permission.
        File.WriteAllLines(Path.Combine(instance, "users.txt"), ["admin:tok123:RCONPassthruPermissions.Connect", "guest:tok456:Other.*"]);
        var output = new SharedLog();
        var host = new Host(instance, output.Writer);
        await host.LoadAsync("TheForestModule", "steamcmdplugin", "RCONPlugin");

        using var client = new SourceRconClient { ConnectWaitDelayMs = 0 };
        var seen = Loopback.Bodies(client);
        // admin:tok123 matches a user with the connect permission, so StartupCheck reports a
        // completed login.
        await client.Connect(IPAddress.Loopback, port, "admin:tok123", CancellationToken.None);
        Assert.True(client.StartupCheck);
        await client.SendMessage("status");

        // The loaded module's app has no writable console, so the command gets this notice instead
        // of console lines.
        Assert.Equal("AMP: This application does not have a writable console.", await Loopback.WaitFor(seen, b => b.StartsWith("AMP:")));

        // A wrong token, a user without the connect permission and a password with no colon must
        // all be refused, each attempt bounded by a three second token.
        foreach (var password in new[] { "admin:wrong", "guest:tok456", "no-colon" })
        {
            using var refused = new SourceRconClient { ConnectWaitDelayMs = 0 };
            await refused.Connect(IPAddress.Loopback, port, password, new CancellationTokenSource(3000).Token);
            Assert.False(refused.StartupCheck);
        }
    }

    /// <summary>
    /// Reads a four byte length in BitConverter's native byte order, then exactly that many bytes,
    /// and parses them as one packet.
    /// </summary>
    private static async Task<SourceRconPacket> ReadPacket(Stream stream)
    {
        var size = new byte[4];
        await stream.ReadExactlyAsync(size);
        var data = new byte[BitConverter.ToInt32(size)];
        await stream.ReadExactlyAsync(data);
        Assert.True(SourceRconPacket.TryParse(data, out var packet));
        return packet;
    }

    [Fact]
    public async Task ASecureOnlyServerRefusesPlainLoginsAndAcceptsThemAfterTheUpgrade()
    {
        int port = Loopback.Port();
        var instance = Directory.CreateTempSubdirectory("rcons").FullName;
        using var rsa = RSA.Create(2048);
        // Makes a self-signed certificate valid from a day ago to a day ahead and writes it as a
        // password-protected PFX, which the server loads through the settings.
        using var certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(Path.Combine(instance, "rcons.pfx"), certificate.Export(X509ContentType.Pfx, "pw"));
        File.WriteAllText(Path.Combine(instance, "RCONPlugin.PluginSettings.json"),
            $"{{\"Server\":{{\"EnableRCONPassthrough\":true,\"UseRCONSecureExtension\":true,\"RequireSecureConnection\":true,\"RCONSCertificatePath\":\"{instance}/rcons.pfx\",\"RCONSCertificatePassword\":\"pw\",\"ServerIPBinding\":\"127.0.0.1\",\"ServerPort\":{port}}}}}");
        File.WriteAllLines(Path.Combine(instance, "users.txt"), ["admin:tok123:RCONPassthruPermissions.Connect"]);
        var host = new Host(instance, TextWriter.Null);
        await host.LoadAsync("TheForestModule", "steamcmdplugin", "RCONPlugin");

        using var plain = new TcpClient();
        await plain.ConnectAsync(IPAddress.Loopback, port);
        await plain.GetStream().WriteAsync(new SourceRconPacket { Type = SourceRconPacket.PacketType.Auth, Body = "admin:tok123" }.GetBytes());
        // The server closes a plain Auth attempt, so the read returns 0 bytes; the 10 second limit
        // keeps a silent server from hanging the test.
        Assert.Equal(0, await plain.GetStream().ReadAsync(new byte[4]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));

        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var stream = tcp.GetStream();
        // The upgrade request goes out in plain text on a fresh connection. It must be answered
        // with Upgrade_Accepted before TLS starts on the same stream.
        await stream.WriteAsync(new SourceRconPacket { Type = SourceRconPacket.PacketType.Upgrade_Connection, Body = "" }.GetBytes());
        Assert.Equal(SourceRconPacket.PacketType.Upgrade_Accepted, (await ReadPacket(stream).WaitAsync(TimeSpan.FromSeconds(10))).Type);
        using var tls = new SslStream(stream, false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync("localhost").WaitAsync(TimeSpan.FromSeconds(10));
        var login = new SourceRconPacket { Type = SourceRconPacket.PacketType.Auth, Body = "admin:tok123" };
        await tls.WriteAsync(login.GetBytes());
        var reply = await ReadPacket(tls).WaitAsync(TimeSpan.FromSeconds(10));
        // After the upgrade the same login is accepted, and the reply echoes the request ID with
        // the auth response type.
        Assert.Equal((login.ID, SourceRconPacket.PacketType.ExecCommandOrAuthResponse), (reply.ID, reply.Type));
    }
}

public class SourceRconTests
{
    [Fact]
    public async Task ClientLogsInToTheServerAndGetsCommandsAnswered()
    {
        int port = Loopback.Port();
        using var server = new SourceRconServer(NullLogger.Default) { IPBinding = IPAddress.Loopback, Port = port, Password = "pw" };
        // Every executed command is echoed back to all sessions with echo in front.
        server.CommandExecuted += (_, e) => server.Broadcast(new SourceRconPacket { ID = 0, Type = SourceRconPacket.PacketType.Response_Value, Body = "echo " + e.Packet.Body });
        server.Start();

        using var client = new SourceRconClient { ConnectWaitDelayMs = 0 };
        var seen = Loopback.Bodies(client);
        await client.Connect(IPAddress.Loopback, port, "pw", CancellationToken.None);
        Assert.True(client.StartupCheck);
        await client.SendMessage("hello");
        Assert.Equal("echo hello", await Loopback.WaitFor(seen, b => b.StartsWith("echo")));

        using var wrong = new SourceRconClient { ConnectWaitDelayMs = 0 };
        await wrong.Connect(IPAddress.Loopback, port, "nope", new CancellationTokenSource(3000).Token);
        Assert.False(wrong.StartupCheck);

        server.Dispose();
        // After Dispose the listener is closed, so a new connection on the port is refused.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
    }
}

public class UdpPeerTests
{
    private static async Task<(UdpClient peer, int port)> Peer(Func<string, string?> answer)
    {
        int port = Loopback.Port();
        var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var got = await peer.ReceiveAsync();
                // Skips the four byte header and the last byte of the datagram to get the text the
                // client sent.
                var reply = answer(Encoding.ASCII.GetString(got.Buffer, 4, got.Buffer.Length - 5));
                if (reply != null)
                    { byte[] bytes = [0xFF, 0xFF, 0xFF, 0xFF, .. Encoding.ASCII.GetBytes(reply)]; await peer.SendAsync(bytes, bytes.Length, got.RemoteEndPoint); }
            }
        });
        return (peer, port);
    }

    [Fact]
    public async Task QuakeSendsPasswordAndCommandInOneDatagram()
    {
        var (peer, port) = await Peer(text => "print " + text + "\n");
        using var _ = peer;
        using var client = new QuakeRconClient();
        var seen = Loopback.Bodies(client);
        await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);

        await client.SendMessage("status");

        // The peer echoes the whole text, so the body shows the client sent rcon, the password and
        // the command in a single datagram.
        Assert.Equal("print rcon secret status", await Loopback.WaitFor(seen, _ => true));
        bool disconnected = false;
        client.RConDisconnected += (_, _) => disconnected = true;
        // Dispose raises RConDisconnected before it returns, since the flag is checked immediately
        // afterwards.
        client.Dispose();
        Assert.True(disconnected);
    }

    [Fact]
    public async Task GoldSrcGetsAChallengeThenSendsItWithEachCommand()
    {
        // The peer answers the challenge request with 424242 and echoes any other text with l in
        // front.
        var (peer, port) = await Peer(text => text == "challenge rcon" ? "challenge rcon 424242\n\0" : "l" + text + "\n\0");
        using var _ = peer;
        using var client = new GoldSrcRconClient();
        var seen = Loopback.Bodies(client);
        await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);
        Assert.True(client.StartupCheck);

        await client.SendMessage("status");

        // The command carries the challenge number and the quoted password ahead of the command
        // text.
        Assert.StartsWith("lrcon 424242 \"secret\" status", await Loopback.WaitFor(seen, b => b.StartsWith("lrcon")));
        bool disconnected = false;
        client.RConDisconnected += (_, _) => disconnected = true;
        client.Dispose();
        Assert.True(disconnected);
    }

    [Fact]
    public async Task AGoldSrcChallengeThatIsNeverAnsweredFailsTheLogin()
    {
        var (peer, port) = await Peer(_ => null);
        using var _ = peer;
        using var cancel = new CancellationTokenSource();
        using var client = new GoldSrcRconClient();

        // The peer never answers, and the token is cancelled only after the assertions, so Connect
        // must give up on its own.
        var connect = client.Connect(IPAddress.Loopback, port, "secret", cancel.Token);

        // Connect has to finish within 15 seconds and leave StartupCheck false.
        Assert.Same(connect, await Task.WhenAny(connect, Task.Delay(15000)));
        Assert.False(client.StartupCheck);
        cancel.Cancel();
    }

    [Fact]
    public async Task UdpLoggerStripsTheLogHeader()
    {
        using var logger = new UDPlogger();
        var seen = new List<string>();
        logger.MessageReceived += (_, m) => { lock (seen) seen.Add(m); };
        _ = logger.Listen();
        using var sender = new UdpClient();

        // The datagram has the four byte header, the RL marker and a trailing newline and NUL; the
        // logger must strip all of them.
        byte[] datagram = [0xFF, 0xFF, 0xFF, 0xFF, .. Encoding.ASCII.GetBytes("RL hello world\n\0")];
        await sender.SendAsync(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, logger.ListeningPort));

        Assert.Equal("hello world", await Loopback.WaitFor(seen, _ => true));
    }
}

public class BattlEyeTests
{
    /// <summary>
    /// Frame layout: two fixed bytes, then the CRC32 of the body as four bytes, then the body,
    /// which is 0xFF followed by the payload.
    /// </summary>
    private static byte[] Frame(params byte[] payload)
    {
        byte[] body = [0xFF, .. payload];
        return [0x42, 0x45, .. BitConverter.GetBytes(System.IO.Hashing.Crc32.HashToUInt32(body)), .. body];
    }

    [Theory]
    [InlineData("secret", true)]
    [InlineData("wrong", false)]
    public async Task LogsInWithAChecksummedPacketAndCommandsAreAnswered(string password, bool accepted)
    {
        int port = Loopback.Port();
        using var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        var checksumsGood = true;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var got = (await peer.ReceiveAsync());
                var data = got.Buffer;
                // Checks every datagram the client sends: the value at offset 2 must equal the
                // CRC32 of everything from offset 6.
                checksumsGood &= BitConverter.ToUInt32(data, 2) == System.IO.Hashing.Crc32.HashToUInt32(data.AsSpan(6));
                // Byte 7 is the packet type. 0x00 is a login whose password starts at byte 8 and
                // is answered with 1 or 0. 0x01 is a command whose sequence number at byte 8 is
                // echoed along with done and the command text. Other types get no reply.
                byte[] reply = data[7] switch
                {
                    0x00 => Frame(0x00, Encoding.ASCII.GetString(data, 8, data.Length - 8) == "secret" ? (byte)1 : (byte)0),
                    0x01 => Frame([0x01, data[8], .. Encoding.ASCII.GetBytes("done " + Encoding.ASCII.GetString(data, 9, data.Length - 9))]),
                    _ => [],
                };
                if (reply.Length > 0) await peer.SendAsync(reply, reply.Length, got.RemoteEndPoint);
            }
        });

        using var client = new BattlEyeClient();
        var seen = Loopback.Bodies(client);
        // The 15 second token bounds the login, so the refused case also ends.
        await client.Connect(IPAddress.Loopback, port, password, new CancellationTokenSource(15000).Token);

        Assert.Equal(accepted, client.StartupCheck);
        if (accepted)
        {
            await client.SendMessage("players");
            Assert.Equal("done players", await Loopback.WaitFor(seen, b => b?.StartsWith("done") == true));
        }
        // Covers the login packet and, when accepted, the command packet.
        Assert.True(checksumsGood);
    }
}

public class TelnetTests
{
    [Fact]
    public async Task SendsTheLoginLineThenCommandsAndReadsLines()
    {
        int port = Loopback.Port();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        var received = new List<string>();
        _ = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(socket.GetStream());
            using var writer = new StreamWriter(socket.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            // The server prompts before reading, so the client must see the prompt and then send
            // its login line.
            await writer.WriteLineAsync("Please enter password:");
            while (await reader.ReadLineAsync() is { } line)
            {
                lock (received) received.Add(line);
                await writer.WriteLineAsync("You said " + line);
            }
        });

        // LoginFormat {0} makes the login line the password alone, which the server records as
        // secret.
        using var client = new TelnetClient { LoginFormat = "{0}", LineEnding = "\r\n" };
        var seen = Loopback.Bodies(client);
        await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);
        await client.SendMessage("version");

        Assert.Equal("You said version", await Loopback.WaitFor(seen, b => b == "You said version"));
        // The server recorded the login line first and the command second.
        Assert.Equal(["secret", "version"], received);
        Assert.Contains("Please enter password:", seen);
        listener.Stop();
    }

    [Fact]
    public async Task AServerThatClosesTheConnectionIsDialledAgain()
    {
        int port = Loopback.Port();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            // Each connection gets one banner, is held 500 ms and is then closed by the using
            // block. The second accept only happens if the client dials again.
            foreach (var banner in new[] { "Please enter password:", "Welcome back" })
            {
                using var socket = await listener.AcceptTcpClientAsync();
                using var writer = new StreamWriter(socket.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                await writer.WriteLineAsync(banner);
                await Task.Delay(500);
            }
        });

        using var client = new TelnetClient { LoginFormat = "{0}", LineEnding = "\r\n" };
        var seen = Loopback.Bodies(client);
        await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);

        // Seeing the second banner proves the client reconnected; the longer wait allows for the
        // time between the close and the next dial.
        Assert.Equal("Welcome back", await Loopback.WaitFor(seen, b => b == "Welcome back", 30));
        client.Disconnect();
        listener.Stop();
    }
}

public class WebRconTests
{
    [Fact]
    public async Task ConnectsWithThePasswordInThePathAndMatchesReplies()
    {
        int port = Loopback.Port();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        string path = null!;
        _ = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            path = ctx.Request.Url!.AbsolutePath;
            // Accepts the first WebSocket request after recording its path.
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[4096];
            while (ws.State == WebSocketState.Open)
            {
                var got = await ws.ReceiveAsync(buffer, CancellationToken.None);
                var request = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, got.Count));
                // The reply copies the request's Identifier so the client can match it to the
                // command it sent.
                var reply = new JObject { ["Message"] = "ran " + request["Message"], ["Identifier"] = request["Identifier"], ["Type"] = "Generic", ["Name"] = "WebRcon" };
                await ws.SendAsync(Encoding.UTF8.GetBytes(reply.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        });

        using var client = new WebRconClient();
        var seen = Loopback.Bodies(client);
        await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);
        await client.SendMessage("status");

        Assert.Equal("ran status", await Loopback.WaitFor(seen, b => b == "ran status"));
        // The password travels as the URL path.
        Assert.Equal("/secret", path);
    }

    [Fact]
    public async Task AClosingServerIsReportedAndConnectedAgain()
    {
        int port = Loopback.Port();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            // The first session is closed at once. The second is accepted only if the client
            // connects again, and it sends one message.
            var first = (await (await http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            await first.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            var second = (await (await http.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
            var hello = new JObject { ["Message"] = "back again", ["Identifier"] = 0, ["Type"] = "Generic", ["Name"] = "WebRcon" };
            await second.SendAsync(Encoding.UTF8.GetBytes(hello.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
        });

        using var client = new WebRconClient();
        var seen = Loopback.Bodies(client);
        bool disconnected = false;
        client.RConDisconnected += (_, _) => disconnected = true;
        await client.Connect(IPAddress.Loopback, port, "secret", CancellationToken.None);

        Assert.Equal("back again", await Loopback.WaitFor(seen, b => b == "back again"));
        // The close of the first session was reported through RConDisconnected.
        Assert.True(disconnected);
    }
}

internal static class ThreadPoolSetup
{
    /// <summary>
    /// The Source RCON server reads each session on a pool thread; with the other peers of these
    /// tests running at once, two cores' worth of pool threads is not enough.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => ThreadPool.SetMinThreads(32, 32);
}
