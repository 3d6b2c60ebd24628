/*
 * Answers Source-style UDP queries on a bound port with canned replies and raises events as
 * requests arrive. InitAsync binds the socket and starts a background receive loop without
 * awaiting it. The loop reads the type byte after the four-byte header and dispatches info, ping
 * and player requests, and it drops other types. Info replies come from Responsedata when set,
 * otherwise from a built-in default. Player requests get a fixed challenge first and an empty list
 * after that. Shutdown cancels the loop, which then closes the socket. Dispose cancels and
 * disposes directly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    public sealed class SteamQueryServer : IDisposable
    {
        /// <summary>
        /// PacketReceived fires for every datagram, including short or unknown ones. The other two
        /// events fire only after their replies are sent.
        /// </summary>
        public event EventHandler<EventArgs> ServerQueryReceived;
        public event EventHandler<EventArgs> ServerPlayersRequestReceived;
        public event EventHandler<EventArgs> PacketReceived;

        /// <summary>
        /// Stays null until InitAsync creates it.
        /// </summary>
        private UdpClient client;

        private CancellationTokenSource tokensource;

        // Hardcoded because it is constant.
        private static readonly byte[] pingResponse = new byte[]{
            0xFF, 0xFF, 0xFF, 0xFF,
            (byte) 'j',
            0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30,
            0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x30, 0x00
        };

        /// <summary>
        /// Read on each info request, so a new value takes effect on the next query. While it is
        /// null, the default reply below is used.
        /// </summary>
        public SteamQueryResponse Responsedata { get; set; }

        private readonly IPAddress binding;
        private readonly int port;

        /// <summary>
        /// Only stores the endpoint. Nothing is bound until InitAsync runs.
        /// </summary>
        public SteamQueryServer(IPAddress binding, int Port)
        {
            this.binding = binding;
            port = Port;
        }

        /// <summary>
        /// Runs synchronously because it contains no await. It returns false when the bind fails,
        /// for example when the port is already taken.
        /// </summary>
        public async Task<bool> InitAsync()
        {
            try
            {
                client = new UdpClient
                {
                    ExclusiveAddressUse = false
                };

                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                client.Client.Bind(new IPEndPoint(binding, port));
                tokensource = new CancellationTokenSource();

                // The loop handles its own exceptions, so the returned task is discarded.
                _ = WaitForPackets(tokensource.Token);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only cancels. The socket is closed by the loop once the pending receive observes the
        /// cancellation.
        /// </summary>
        public void Shutdown()
        {
            tokensource?.Cancel();
        }

        private async Task WaitForPackets(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // With the token, cancellation surfaces as an OperationCanceledException,
                    // which ends the loop.
                    var data = await client.ReceiveAsync(token);
                    PacketReceived?.Invoke(this, EventArgs.Empty);

                    // Fewer than five bytes cannot hold the header and the type byte.
                    if (data.Buffer.Length < 5)
                        continue;

                    await using var ms = new MemoryStream(data.Buffer);
                    using var sr = new BinaryReader(ms);
                    using var sr2 = new StreamReader(ms, Encoding.UTF8);

                    // Skip over FF FF FF FF sequence.
                    sr.ReadBytes(4);

                    // The type is read at offset 4. Any four bytes are accepted before it.
                    byte requestType = sr.ReadByte();

                    switch (requestType)
                    {
                        case 0x54: // A2S_INFO
                            ProcessA2S_INFO(data, sr);
                            break;
                        // 0x69 is 'i'. The ping reply needs no parsing of the request.
                        case 0x69: // A2S_PING
                            ProcessA2S_PING(data);
                            break;
                        case 0x55: // A2S_PLAYER
                            ProcessA2S_PLAYER(data, sr);
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    // The socket is gone, so no further receive can succeed.
                    break;
                }
                catch
                {
                    // Ignore any exceptions, such as malformed packets
                    // and keep the loop going.
                }
            }
            // Runs only after the loop exits through cancellation, disposal or a cancelled token.
            client?.Close();
        }

        /// <summary>
        /// Needs nine bytes: the header, the type byte and a four-byte challenge. A challenge of -1
        /// (FF FF FF FF) gets the fixed challenge 01 01 01 01. Any other value, including that
        /// echoed challenge, gets a reply with a player count of zero. That is exactly what
        /// GetServerPlayers in this document receives after it rewrites the challenge.
        /// </summary>
        private void ProcessA2S_PLAYER(UdpReceiveResult data, BinaryReader reader)
        {
            if (data.Buffer.Length < 9)
                return;
            byte[] response;
            // The reader sits just past the type byte, so this reads bytes 5 to 8 as a
            // little-endian Int32.
            var parsedInt = reader.ReadInt32();
            if (parsedInt == -1)
            {
                // Build challenge response.
                response = new byte[]{
                    0xFF, 0xFF, 0xFF, 0xFF,
                    (byte) 'A',
                    0x01, 0x01, 0x01, 0x01
                };
            }
            else
            {
                // We send back no players always.
                response = new byte[]{
                    0xFF, 0xFF, 0xFF, 0xFF,
                    (byte) 'D',
                    0x00
                };

                // Raised only for the list reply, not for the challenge step.
                ServerPlayersRequestReceived?.Invoke(this, EventArgs.Empty);
            }

            client.Send(response, response.Length, data.RemoteEndPoint);
        }

        private void ProcessA2S_PING(UdpReceiveResult data)
        {
            // Every ping gets the same static bytes.
            client.Send(pingResponse, pingResponse.Length, data.RemoteEndPoint);
        }

        /// <summary>
        /// The 25-byte minimum is 4 header bytes, 1 type byte, 19 bytes of query text and 1
        /// trailing byte. Any challenge bytes after those are ignored, and no info challenge is
        /// ever issued, so the client's direct path applies.
        /// </summary>
        private void ProcessA2S_INFO(UdpReceiveResult data, BinaryReader reader)
        {
            // Get the longest minimum packet size from Valve's docs.
            if (data.Buffer.Length < 25)
                return;


            // 19 is the length of the query text compared below. The trailing byte after it is
            // skipped unchecked.
            string sourceString = Encoding.UTF8.GetString(reader.ReadBytes(19));
            // Skip it
            reader.ReadByte();

            // A little bit of verification.
            if (sourceString != "Source Engine Query")
                return;


            // Setup default data
            var response = Responsedata ?? new SteamQueryResponse
            {
                GameName = "CaldaNix AMP Sleep Mode",
                ServerFolder = "cstrike",
                GameServerGameID = 0,
                GameServerPortNumber = 27016,
                GameServerSteamID = 0,
                IsPrivateServer = false,
                IsVACSecured = true,
                SteamAppId = 240,
                GameServerVersion = "1.0.0.22",
                ProtocolVersion = 2,
                ServerOS = SupportedOS.Windows,
                ServerMap = "ZZzzzz",
                ServerName = "AMP Sleep Mode for Source Games",
                NumberOfPlayers = 0,
                MaximuimPlayers = 5,
                NumberOfBots = 0,
                ServerType = SteamServerType.Dedicated,
                ExtraDataFlag = ExtraDataFlags.None,
                GameServerTags = ""
            };

            // With the default reply, GetBytes writes 'w' for Windows and then port 27016 after
            // the 0x80 flags byte.
            var packet = response.GetBytes();
            client.Send(packet, packet.Length, data.RemoteEndPoint);
            ServerQueryReceived?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cancel comes before disposing the client, and the token source is disposed last.
        /// </summary>
        public void Dispose()
        {
            // Cancelled first, so the receive loop ends instead of failing on the disposed socket.
            tokensource?.Cancel();
            client?.Dispose();
            tokensource?.Dispose();
            tokensource = null;
        }
    }
}
