using System;
using System.IO;
using System.Linq;
using System.Text;

namespace RCONPlugin;

/// <summary>
/// Source RCON packet: a 4-byte little-endian length, then ID, type, an ASCII body and trailing
/// null bytes. The length counts everything after itself.
/// </summary>
public class SourceRconPacket : IRconPacket
{
    /// <summary>
    /// Ten bytes cover ID (4), type (4) and the two terminating nulls (2).
    /// </summary>
    private const int BasePacketSize = 10;
    /// <summary>
    /// Shared by every packet and incremented without a lock, so IDs can repeat if packets are
    /// built on several threads at once.
    /// </summary>
    private static int LastPacketID = 1;

    public enum PacketType
    {
        Response_Value = 0,
        /// <summary>
        /// Value 2 means both "exec command" from a client and "auth response" from a server, so
        /// meaning depends on direction.
        /// </summary>
        ExecCommandOrAuthResponse = 2,
        Auth = 3,
        Upgrade_Connection = 1000,
        Upgrade_Accepted = 1001
    }

    /// <summary>
    /// Static, so it changes the framing of every packet in the process. When false, GetBytes
    /// leaves the last buffer byte at its zero default.
    /// </summary>
    public static bool RequiresExtraNullByte = true;

    public SourceRconPacket()
    {
        ID = LastPacketID++;
    }

    public SourceRconPacket(PacketType packetType, string body)
    {
        ID = LastPacketID++;
        Type = packetType;
        Body = body;
    }

    public SourceRconPacket(string body)
    {
        ID = LastPacketID++;
        Type = PacketType.ExecCommandOrAuthResponse;
        Body = body;
    }

    public int ID {get;set;}
    public PacketType Type {get;set;}
    public string Body {get;set;}
    /// <summary>
    /// Body.Length counts characters, which matches the byte count only because the body is written
    /// as ASCII. Example: body "status" gives 6 + 10 = 16.
    /// </summary>
    public int Size {get { return (string.IsNullOrEmpty(Body)) ? BasePacketSize : Body.Length + BasePacketSize;}}

    public byte[] GetBytes()
    {
        // The extra 4 bytes hold the length prefix, which is not counted in Size.
        byte[] bytes = new byte[this.Size + 4];
        using (BinaryWriter writer = new BinaryWriter(new MemoryStream(bytes)))
        {
            writer.Write(this.Size);
            writer.Write(this.ID);
            writer.Write((int)Type);

            // Replaces a null body with empty so the encoder gets a string. The packet keeps the
            // empty body afterwards.
            Body ??= "";

            byte[] @string = Encoding.ASCII.GetBytes(this.Body);
            writer.Write(@string);

            writer.Write((byte)0);
            if (RequiresExtraNullByte)
            {
                writer.Write((byte)0);
            }

            writer.Flush();
        }
        return bytes;
    }

    /// <summary>
    /// Attempts to parse the given binary data to retrieve the packet object.
    /// </summary>
    /// <param name="data">A data array of bytes without the first 4 for packet length.</param>
    /// <param name="packet">An output packet object representation of the binary data.</param>
    /// <returns></returns>
    public static bool TryParse(byte[] data, out SourceRconPacket packet)
    {
        // Size - 9 skips ID and type (8 bytes) and keeps one trailing null. Example: 16 bytes give
        // 7 bytes of body, and the last byte is then dropped.
        int size = data.Length;
        if (size == 0)
        {
            packet = null;
            return false;
        }
        try
        {
            using (MemoryStream memory = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(memory))
            {
                int packetid = reader.ReadInt32();
                PacketType type = (PacketType)reader.ReadInt32();
                // ReadBytes returns fewer bytes when the data runs short, and a result of length 0
                // makes the GetString count -1. That throws, and the catch reports failure.
                byte[] @string = reader.ReadBytes(size - 9);
                string body = System.Text.Encoding.ASCII.GetString(@string, 0, @string.Length - 1);
                packet = new SourceRconPacket() { ID = packetid, Type = type, Body = body };
            }
            return true;
        }
        catch
        {
            packet = null;
            return false;
        }
    }

    /// <summary>
    /// Attempts to parse the given data to retrieve the packet object.
    /// </summary>
    /// <param name="data">A data array of bytes with the first 4 for packet length.</param>
    /// <param name="packet">An output packet object representation of the binary data.</param>
    /// <returns></returns>
    public static bool TryParseComplete(byte[] data, out SourceRconPacket packet)
    {
        packet = null;
        // The check is against the 10-byte base, but the data also holds the 4-byte prefix, so the
        // lengths are compared exactly below.
        if (data.Length < BasePacketSize)
        {
            return false;
        }
        else
        {
            int length = BitConverter.ToInt32(data, 0);
            if (length < BasePacketSize)
            {
                return false;
            }
            else
            {
                // Requires exactly one whole packet; extra or missing trailing bytes are rejected
                // rather than split.
                if(data.Length != (length + 4))
                {
                    return false;
                }
                else
                {
                    return TryParse(data.Skip(4).ToArray(), out packet);
                }
            }
        }
    }

    public override string ToString()
    {
        return Body;
    }
}
