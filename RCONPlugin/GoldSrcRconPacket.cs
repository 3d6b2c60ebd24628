/*
 * Builds and parses connectionless UDP datagrams. Each one is four 0xFF bytes, then ASCII text,
 * then a zero byte. GetBytes formats a command as type, challenge, quoted password and body;
 * GetBytesChallenge produces the fixed challenge request; Parse strips the header and wraps the
 * text as an rcon packet.
 */
using System.Text;

namespace RCONPlugin;

/// <summary>
/// GoldSrc (Half-Life v37) Quake-style RCON packet (UDP)
/// </summary>
public class GoldSrcRconPacket : EventArgs, IRconPacket
{
    public enum PacketTypes
    {
        getstatus,
        getinfo,
        getchallenge,
        connect,
        rcon,
    }
    
    public PacketTypes PacketType { get; set; } = PacketTypes.rcon;
    
    public string Body { get; set; }
    
    internal string Password { get; set; }
    internal string Challenge { get; set; }

    public byte[] GetBytes()
    {
        return GetMessage(Body, Password, PacketType, Challenge);
    }
    public byte[] GetBytesChallenge()
    {
        return GetMessageChallenge(PacketType, Challenge);
    }

    public override string ToString()
    {
        return Body;
    }

    // Format: FF FF FF FF + Body + 00
    public static byte[] GetMessage(string Body, string Password, PacketTypes PacketType, string Challenge)
    {
        // For type rcon, challenge 123, password pw and body status, the text is rcon 123 "pw"
        // status, which is 20 bytes, giving a 25-byte datagram.
        var bodyBytes = Encoding.ASCII.GetBytes($"{PacketType} {Challenge} \"{Password}\" {Body}");
        // The five extra bytes are the four-byte header and the zero terminator. A MemoryStream
        // over a fixed array cannot grow, so this size must match exactly what is written.
        var message = new byte[bodyBytes.Length + 5];
        using var ms = new MemoryStream(message);
        using var writer = new BinaryWriter(ms);
        //4xff from the start
        writer.Write((byte)255);
        writer.Write((byte)255);
        writer.Write((byte)255);
        writer.Write((byte)255);
        writer.Write(bodyBytes);
        writer.Write((byte)0);
        writer.Flush();

        return message;
    }
    
    // Format: FF FF FF FF + Body + 00
    public static byte[] GetMessageChallenge(PacketTypes PacketType, string Challenge)
    {
        // The request text is fixed; neither argument reaches the bytes.
        var bodyBytes = Encoding.ASCII.GetBytes("challenge rcon");
        var message = new byte[bodyBytes.Length + 5];
        using var ms = new MemoryStream(message);
        using var writer = new BinaryWriter(ms);
        writer.Write((byte)255);
        writer.Write((byte)255);
        writer.Write((byte)255);
        writer.Write((byte)255);
        writer.Write(bodyBytes);
        writer.Write((byte)0);
        writer.Flush();

        return message;
    }

    /// <summary>
    /// Returns null for null input or fewer than four bytes; exactly four bytes gives an empty
    /// body. Trim removes only white space, and non-ASCII bytes decode as question marks.
    /// </summary>
    public static GoldSrcRconPacket? Parse(byte[]? buffer)
    {
        if (buffer == null || buffer.Length < 4) return null;
        // strip 0xFF FF FF FF header
        var body = Encoding.ASCII.GetString(buffer, 4, buffer.Length - 4).Trim();
        return new GoldSrcRconPacket
        {
            PacketType = PacketTypes.rcon,
            Body = body
        };
    }
}
