/*
 * Encodes and decodes the UDP datagrams BattlEyeClient exchanges. GetBytes writes 0xFF, a type
 * byte, an optional sequence ID and the ASCII body, then prefixes two fixed bytes and a
 * Crc32.Compute value over that payload. TryParse reads the same layout back, mapping server
 * replies onto PacketType. A static counter shared by all instances numbers outgoing packets, and
 * Connect resets it each time.
 */
using ModuleShared;
using System.Text;

namespace RCONPlugin;

public class BattlEyePacket : EventArgs, IRconPacket
{
    /// <summary>
    /// A byte, so the counter wraps from 255 to 0; both constructors share it.
    /// </summary>
    private static byte LastPacketID;

    public byte ID { get; set; }
    public PacketType Type { get; set; }
    public string? Body { get; set; }
    public override string ToString()
    {
        return $"{Type} : {Body ?? "No Body"}";
    }

    public enum PacketType
    {
        Login,
        LoginSuccess,
        LoginFailed,
        CommandSend,
        CommandAck,
        CommandPartial,
        Message,
        MessageAck
    }

    public BattlEyePacket()
    {
        // Post-increment: after ResetID, this constructor's first packet gets ID 0 and the next
        // gets 1.
        ID = LastPacketID++;
    }
    public static void ResetID() => LastPacketID = 0;

    internal BattlEyePacket(bool HasID = true)
    {
        // Pre-increment: after ResetID, the first numbered packet from here gets ID 1.
        if (HasID)
            ID = ++LastPacketID;
    }

    public byte[] GetBytes()
    {
        var body = Body == null ? Array.Empty<byte>() : Encoding.ASCII.GetBytes(Body);

        var memoryStream = new MemoryStream();
        long payloadLength;

        using (var writer = new BinaryWriter(memoryStream))
        {
            writer.Write((byte)0xFF);

            switch (Type)
            {
                case PacketType.Login:
                    writer.Write((byte)0x00);
                    // Write(byte[]) writes raw bytes with no length prefix, so the body runs to
                    // the end of the datagram.
                    writer.Write(body);
                    break;
                case PacketType.CommandSend:
                    writer.Write((byte)0x01);
                    writer.Write(ID);
                    writer.Write(body);
                    break;
                // Acknowledgements are 0xFF, 0x02 and the ID only; types not listed here, such as
                // LoginSuccess, produce just 0xFF.
                case PacketType.CommandAck:
                case PacketType.MessageAck:
                    writer.Write((byte)0x02);
                    writer.Write(ID);
                    break;
            }

            writer.Flush();
            // Example: CommandSend with ID 3 and body "players" gives a 10-byte payload (0xFF,
            // 0x01, 3 and 7 body bytes), so the final datagram is 16 bytes.
            payloadLength = writer.BaseStream.Position;

            // GetBuffer returns the stream's whole backing array, which can be longer than the
            // data, so the explicit length is needed.
            var temp = memoryStream.GetBuffer();
            var check = Crc32.Compute(temp, 0, (int)payloadLength);

            var finalMessage = new byte[payloadLength + 6];
            using var writer2 = new BinaryWriter(new MemoryStream(finalMessage));
            writer2.Write((byte)0x42);
            writer2.Write((byte)0x45);
            writer2.Write(check);
            writer2.Write(temp, 0, (int)payloadLength);
            writer2.Flush();
            return finalMessage;
        }
    }

    public static bool TryParse(byte[] data, out BattlEyePacket result)
    {
        result = new BattlEyePacket(HasID: false);
        if (data == null || data.Length < 8)
        {
            result = null!;
            return false;
        }

        try
        {
            using var stream = new MemoryStream(data);
            using var reader = new BinaryReader(stream, Encoding.ASCII);

            // The seven bytes are the two fixed bytes, four checksum bytes and 0xFF; only the
            // first two are compared.
            var header = reader.ReadBytes(7);
            if (header[0] != 0x42 || header[1] != 0x45)
            {
                result = null!;
                return false;
            }

            var type = reader.ReadByte();
            switch (type)
            {
                case 0x00: // Login response
                    // A login reply is exactly nine bytes; result byte 0x01 means success, and any
                    // other value means failure.
                    if (data.Length == 9)
                    {
                        var loginResult = reader.ReadByte();
                        result.Type = loginResult == 0x01 ? PacketType.LoginSuccess : PacketType.LoginFailed;
                    }
                    else
                    {
                        result = null!;
                        return false;
                    }
                    break;

                case 0x01: // Server command output
                    // Server command output reuses the CommandSend type. An 8-byte datagram of
                    // this type has no ID byte, so ReadByte throws and the catch returns false.
                    var cmdId = reader.ReadByte();
                    var cmdBody = reader.ReadBytes(data.Length - (int)reader.BaseStream.Position);
                    var cmdText = Encoding.ASCII.GetString(cmdBody);
                    result.Type = PacketType.CommandSend;
                    result.ID = cmdId;
                    result.Body = cmdText;
                    break;

                case 0x02: // Server message
                    var msgId = reader.ReadByte();
                    result.Type = PacketType.Message;
                    result.ID = msgId;
                    var msgBody = reader.ReadBytes(data.Length - (int)reader.BaseStream.Position);
                    var msgText = Encoding.ASCII.GetString(msgBody);
                    result.Body = msgText;
                    break;

                default:
                    result = null!;
                    return false;
            }
            return true;
        }
        catch
        {
            result = null!;
            return false;
        }
    }
}
