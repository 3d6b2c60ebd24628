using System.Text;

namespace RCONPlugin;

public class QuakeRconPacket : EventArgs, IRconPacket
{
    /// <summary>
    /// The command or response to the command
    /// </summary>
    public string? Body { get; set; }
    
    /// <summary>
    /// RCON server password
    /// </summary>
    internal string? Password { get; set; }
    
    public PacketTypes PacketType { get; set; } = PacketTypes.rcon;

    /// <summary>
    /// Returns the packet as a Byte array
    /// </summary>
    /// <returns>Byte array with the command/response packet content</returns>
    public byte[] GetBytes() => GetMessage(Body!, Password!, PacketType);

    public override string? ToString() => Body;

    /// <summary>
    /// Gets a byte array representation of the given values using the Quake RCON packet format
    /// </summary>
    /// <param name="Body">The command or response to the command</param>
    /// <param name="Password">RCON server password</param>
    /// <param name="PacketType">Type of packet</param>
    /// <returns>Byte array with the command/response packet content</returns>
    public static byte[] GetMessage(string Body, string Password, PacketTypes PacketType)
    {
        // Enum names are written as text, so renaming a PacketTypes member changes the bytes sent.
        // With Password "pw" and Body "status" the text is "rcon pw status".
        string output = $"{PacketType} {Password} {Body}";

        // ASCII encoding replaces any non-ASCII character with '?', one byte per character, which
        // keeps the length arithmetic below exact.
        byte[] BodyBytes = Encoding.ASCII.GetBytes(output);

        // Five extra bytes: four 0xFF header bytes in front and one terminating zero. A 14-byte
        // text gives a 19-byte packet.
        byte[] PacketBytes = new byte[BodyBytes.Length + 5];

        using (BinaryWriter BinWriter = new(new MemoryStream(PacketBytes)))
        {
            BinWriter.Write((byte)0xFF);
            BinWriter.Write((byte)0xFF);
            BinWriter.Write((byte)0xFF);
            BinWriter.Write((byte)0xFF);
            
            BinWriter.Write(BodyBytes);
            
            BinWriter.Write((byte)0x00);
            BinWriter.Flush();
            return PacketBytes;
        }
    }

    /// <summary>
    /// Member order sets the numeric values; only the names matter on the wire.
    /// </summary>
    public enum PacketTypes
    {
        getstatus,
        getinfo,
        getchallenge,
        connect,
        rcon
    }

    /// <summary>
    /// Parses received bytes and creates a new <see cref="QuakeRconPacket"/> with its contents
    /// </summary>
    /// <param name="buffer">Byte array received from an RCON server</param>
    public static QuakeRconPacket? Parse(byte[] buffer)
    {
        if (buffer == null || buffer.Length < 4)
            return null;
        // The four header bytes are skipped without being checked, and Trim removes surrounding
        // whitespace and newlines but not embedded NUL bytes. Replies are always marked as rcon
        // packets regardless of content.
        string outstring = Encoding.ASCII.GetString(buffer, 4, buffer.Length - 4).Trim();
        return new QuakeRconPacket()
        {
            PacketType = PacketTypes.rcon,
            Body = outstring
        };
    }
}
