/*
 * Sends Source-style UDP queries to a game server and parses the replies into player and
 * server-info objects. Each query opens its own connected UdpClient and builds the request with a
 * BinaryWriter over a MemoryStream. It sends the request and waits for a reply under one
 * cancellation timeout. If the server answers with a challenge, the query resends the request
 * carrying the challenge bytes before parsing. Parsing lives on the response classes: each
 * TryParse checks a five-byte header, then reads fields in wire order with a little-endian
 * BinaryReader. SteamQueryResponse.GetBytes writes the same info layout, which the query server in
 * this document sends back. Receive timeouts and errors become a null result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    public static class SteamQueryClient
    {
        /// <summary>
        /// Forwards the address as text together with the caller's timeout.
        /// </summary>
        public static Task<SteamPlayersResponse> GetServerPlayers(IPAddress address, int port, int timeoutMs = 5000)
        {
            return GetServerPlayers(address.ToString(), port, timeoutMs);
        }

        /// <summary>
        /// Takes two round trips. The first request asks for a challenge, and the server's reply is
        /// turned into the second request. Returns null on timeout, on any receive error, or when
        /// the final reply does not parse.
        /// </summary>
        public static async Task<SteamPlayersResponse> GetServerPlayers(string address, int port, int timeoutMs = 5000)
        {
            using UdpClient client = new UdpClient() { ExclusiveAddressUse = false };
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            // ReceiveTimeout governs synchronous receives. The awaited receives below are bounded
            // by the cancellation token built from the same timeoutMs.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeoutMs);
            // Connect accepts a host name or an IP string, and it sets the destination that the
            // endpoint-less SendAsync calls below use.
            client.Connect(address, port);

            await using MemoryStream ms = new MemoryStream();
            await using BinaryWriter sw = new BinaryWriter(ms, Encoding.UTF8);

            // Four 0xFF header bytes, then the player request type 0x55, then four 0xFF bytes in
            // the challenge slot. That value asks the server to issue a challenge.
            sw.Write(new byte[]
                {
                    0xFF, 0xFF, 0xFF, 0xFF,
                    0x55,
                    0xFF, 0xFF, 0xFF, 0xFF,
                }
            );

            // The writer is flushed into the stream before ToArray, so no written bytes are left
            // behind in the writer.
            sw.Flush();
            await ms.FlushAsync();

            var packet = ms.ToArray();

            using CancellationTokenSource cts = new CancellationTokenSource(timeoutMs);
            // The send sits outside the try, so an exception here reaches the caller instead of
            // becoming a null result.
            await client.SendAsync(packet, packet.Length);

            try
            {
                var response = await client.ReceiveAsync(cts.Token);
                // A challenge reply has the form FF FF FF FF 41 c0 c1 c2 c3. Setting index 4 to
                // 0x55 turns it into a player request carrying the same four challenge bytes. For
                // example, 41 12 34 56 78 becomes 55 12 34 56 78.
                response.Buffer[4] = 0x55;
                // Send the request again with the challenge returned by the server.
                await client.SendAsync(response.Buffer, response.Buffer.Length);
                var finalResponse = await client.ReceiveAsync(cts.Token);
                // Assume that we got a valid response
                SteamPlayersResponse.TryParse(finalResponse.Buffer, out var result);
                // If parsing failed, result is null, so callers see the same null as on a timeout.
                return result;
            }
            catch
            {
                // Reached on cancellation after the timeout as well as on socket errors.
                return null;
            }
        }

        /// <summary>
        /// Uses a fixed 5000 ms timeout, because this overload takes none.
        /// </summary>
        public static Task<SteamQueryResponse> GetServerInfo(IPAddress address, int port)
        {
            return GetServerInfo(address.ToString(), port, 5000);
        }

        /// <summary>
        /// Sends an info request. The server may answer directly with an info reply, or with a
        /// nine-byte challenge whose type byte is 0x41. In the challenge case, the query is sent
        /// again with the four challenge bytes appended after the query text. Returns null on
        /// timeout, on error, or on a reply that does not parse.
        /// </summary>
        public static async Task<SteamQueryResponse> GetServerInfo(string address, int port, int timeoutMs = 5000)
        {
            using UdpClient client = new UdpClient() { ExclusiveAddressUse = false };
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeoutMs);
            client.Connect(address, port);

            await using MemoryStream ms = new MemoryStream();
            await using BinaryWriter sw = new BinaryWriter(ms, Encoding.UTF8);

            // Type byte 'T' (0x54) is the info request that the query server's dispatch matches.
            sw.Write(new byte[]
                {
                    0xFF, 0xFF, 0xFF, 0xFF,
                    (byte) 'T',
                }
            );

            // The query text follows the type byte, and the server compares it exactly.
            sw.WriteUTF8NT("Source Engine Query");

            sw.Flush();
            await ms.FlushAsync();

            var packet = ms.ToArray();

            using CancellationTokenSource cts = new CancellationTokenSource(timeoutMs);
            await client.SendAsync(packet, packet.Length);

            try
            {
                var udpResult = await client.ReceiveAsync(cts.Token);

                // The server may answer with a challenge that has to be sent back along with the query.
                // ref: https://wiki.facepunch.com/steamdev/Server-Queries
                if (udpResult.Buffer.Length == 9 && udpResult.Buffer[4] == 0x41)
                {
                    // The request is rebuilt from scratch so the challenge lands after the query
                    // text rather than replacing any bytes.
                    await using var ms2 = new MemoryStream();
                    await using var sw2 = new BinaryWriter(ms2, Encoding.UTF8);
                    sw2.Write(new byte[]
                        {
                            0xFF, 0xFF, 0xFF, 0xFF,
                            (byte)'T',
                        }
                    );
                    sw2.WriteUTF8NT("Source Engine Query");
                    // Copies bytes 5 to 8 of the nine-byte challenge, which are the four bytes
                    // after the 'A' type byte, verbatim.
                    sw2.Write(udpResult.Buffer, 5, 4);
                    sw2.Flush();
                    await ms2.FlushAsync();

                    var data = ms2.ToArray();
                    await client.SendAsync(data, data.Length);
                    // This receive shares the same token, so it gets only the time left from the
                    // first wait.
                    udpResult = await client.ReceiveAsync(cts.Token);
                }

                // Whatever arrived last is parsed. A second challenge fails the 'I' header check,
                // and null is returned.
                SteamQueryResponse.TryParse(udpResult.Buffer, out var result);
                return result;
            }
            catch
            {
                // Covers cancellation after timeoutMs as well as socket errors during either round
                // trip.
                return null;
            }
        }
    }

    /// <summary>
    /// One player entry as read from a player reply, in wire order.
    /// </summary>
    public class SteamPlayerInfo
    {
        public byte Index { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Read from the wire as a 32-bit integer and widened into a long.
        /// </summary>
        public long Score { get; set; }

        /// <summary>
        /// Read as a 32-bit little-endian float.
        /// </summary>
        public float Duration { get; set; }
    }

    public class SteamPlayersResponse
    {
        /// <summary>
        /// Four 0xFF bytes followed by 'D' mark a player reply.
        /// </summary>
        public static readonly byte[] packetHeader = new byte[]
        {
            0xFF, 0xFF, 0xFF, 0xFF,
            (byte) 'D',
        };

        /// <summary>
        /// Returns false with a null result when the input is null, shorter than five bytes, or
        /// starts with anything else. Otherwise it reads a count byte and then that many entries,
        /// each made of an index byte, a name, a 32-bit score and a float duration. A truncated
        /// entry throws inside the try, so a partial list is never returned. For example, FF FF FF
        /// FF 44 00 parses as zero players.
        /// </summary>
        public static bool TryParse(byte[] input, out SteamPlayersResponse result)
        {
            if (input == null || input.Length < packetHeader.Length)
            {
                result = null;
                return false;
            }

            using var ms = new MemoryStream(input);
            using var sr = new BinaryReader(ms, Encoding.UTF8);

            // The length check above guarantees five bytes here, so the header comparison sees a
            // full header.
            byte[] packetData = sr.ReadBytes(packetHeader.Length);

            if (!packetData.SequenceEqual(packetHeader))
            {
                result = null;
                return false;
            }

            try
            {
                var response = new SteamPlayersResponse()
                {
                    NumberOfPlayers = sr.ReadByte(),
                };

                // The loop trusts the declared count rather than the bytes remaining, and running
                // short ends in the catch below.
                for (int i = 0; i < response.NumberOfPlayers; i++)
                {
                    response.Players.Add(new SteamPlayerInfo()
                    {
                        Index = sr.ReadByte(),
                        Name = sr.ReadUTF8NT(),
                        Score = sr.ReadInt32(),
                        Duration = sr.ReadSingle()
                    });
                }

                result = response;
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        public byte NumberOfPlayers { get; set; }

        /// <summary>
        /// Initialised so that TryParse can Add entries without creating the list.
        /// </summary>
        public List<SteamPlayerInfo> Players { get; set; } = new List<SteamPlayerInfo>();
    }

    /// <summary>
    /// Class describing the A2S_INFO response.
    /// <br/>See: https://developer.valvesoftware.com/wiki/Server_queries#Response_Format
    /// </summary>
    public class SteamQueryResponse
    {
        /// <summary>
        /// Four 0xFF bytes followed by 'I' mark an info reply.
        /// </summary>
        public static readonly byte[] packetHeader = new byte[] {
            0xFF, 0xFF, 0xFF, 0xFF,
            (byte) 'I',
        };

        public byte ProtocolVersion { get; set; }

        public string ServerName { get; set; } = string.Empty;
        public string ServerMap { get; set; } = string.Empty;
        public string ServerFolder { get; set; } = string.Empty;
        public string GameName { get; set; } = string.Empty;

        public ushort SteamAppId { get; set; }
        public byte NumberOfPlayers { get; set; }

        public byte MaximuimPlayers { get; set; }
        public byte NumberOfBots { get; set; }

        public SteamServerType ServerType { get; set; }
        /// <summary>
        /// New instances start with Linux here and true for IsVACSecured, and TryParse overwrites
        /// both from the wire.
        /// </summary>
        public SupportedOS ServerOS { get; set; } = SupportedOS.Linux;

        public bool IsPrivateServer { get; set; }

        public bool IsVACSecured { get; set; } = true;

        public string GameServerVersion { get; set; } = string.Empty;

        public ExtraDataFlags ExtraDataFlag { get; set; }

        /// <summary>
        /// Stored as a signed 16-bit value, so port numbers above 32767 read back as negative
        /// values.
        /// </summary>
        public short GameServerPortNumber { get; set; }

        public long GameServerSteamID { get; set; }

        public string GameServerTags { get; set; } = string.Empty;

        public long GameServerGameID { get; set; }

        /// <summary>
        /// Writes an info reply in the same field order that TryParse reads. The server type and OS
        /// are encoded as the first lowercase letter of their enum names. The extra-data byte is
        /// always 0x80 and is followed by the port, whatever ExtraDataFlag holds. The Steam ID,
        /// tags and game ID properties are not written.
        /// </summary>
        public byte[] GetBytes()
        {
            using MemoryStream ms = new MemoryStream();
            using BinaryWriter sw = new BinaryWriter(ms, Encoding.UTF8);

            sw.Write(packetHeader);
            sw.Write(ProtocolVersion);
            sw.WriteUTF8NT(ServerName);
            sw.WriteUTF8NT(ServerMap);
            sw.WriteUTF8NT(ServerFolder);
            sw.WriteUTF8NT(GameName);
            sw.Write(SteamAppId);
            sw.Write(NumberOfPlayers);
            sw.Write(MaximuimPlayers);
            sw.Write(NumberOfBots);
            // Dedicated gives 'd', which TryParse maps back to Dedicated. NonDedicated gives 'n',
            // and any byte other than 'd' is read back as NonDedicated.
            sw.Write((byte)ServerType.ToString().ToLower()[0]);
            // Windows gives 'w' and Linux gives 'l'. On reading, only 'l' maps to Linux and every
            // other byte maps to Windows.
            sw.Write((byte)ServerOS.ToString().ToLower()[0]);
            sw.Write(IsPrivateServer);
            sw.Write(IsVACSecured);
            sw.WriteUTF8NT(GameServerVersion);
            sw.Write((byte)0x80);

            // The port goes out as a little-endian Int16, matching the ReadInt16 in TryParse.
            sw.Write(GameServerPortNumber);

            // No support for any SteamID at this time.
            return ms.ToArray();
        }

        /// <summary>
        /// Applies the same null, length and header checks as the player parser, then reads the
        /// fixed fields in order. Any short read throws into the catch and yields false with a null
        /// result.
        /// </summary>
        public static bool TryParse(byte[] input, out SteamQueryResponse result)
        {
            if (input == null || input.Length < packetHeader.Length)
            {
                result = null;
                return false;
            }

            using var ms = new MemoryStream(input);
            using var sr = new BinaryReader(ms, Encoding.UTF8);

            byte[] packetData = sr.ReadBytes(packetHeader.Length);

            if (!packetData.SequenceEqual(packetHeader))
            {
                result = null;
                return false;
            }

            try
            {
                var response = new SteamQueryResponse()
                {
                    ProtocolVersion = sr.ReadByte(),
                    ServerName = sr.ReadUTF8NT(),
                    ServerMap = sr.ReadUTF8NT(),
                    ServerFolder = sr.ReadUTF8NT(),
                    GameName = sr.ReadUTF8NT(),
                    SteamAppId = sr.ReadUInt16(),
                    NumberOfPlayers = sr.ReadByte(),
                    MaximuimPlayers = sr.ReadByte(),
                    NumberOfBots = sr.ReadByte(),
                    ServerType = sr.ReadByte() == 'd' ? SteamServerType.Dedicated : SteamServerType.NonDedicated,
                    ServerOS = sr.ReadByte() == 'l' ? SupportedOS.Linux : SupportedOS.Windows,
                    IsPrivateServer = sr.ReadBoolean(),
                    IsVACSecured = sr.ReadBoolean(),
                    GameServerVersion = sr.ReadUTF8NT()
                };

                // The flags byte only decides whether the port is read. It is not copied into
                // ExtraDataFlag, which keeps its default.
                var edf = (ExtraDataFlags)sr.ReadByte();

                if (edf.HasFlag(ExtraDataFlags.PortNumberAvailable))
                    response.GameServerPortNumber = sr.ReadInt16();

                // No support for any SteamID at this time.

                result = response;
                // Any bytes after the port are left unread.
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }
    }
}
