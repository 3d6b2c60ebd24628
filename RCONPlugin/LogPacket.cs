/*
 * Turns a raw log datagram into ASCII text by skipping a fixed 7-byte header and dropping the last
 * two bytes.
 */
using System.IO;
using System.Text;

namespace RCONPlugin;

internal class LogPacket
{
    public string Message;
    
    public LogPacket(byte[] packet)
    {
        using BinaryReader reader = new BinaryReader(new MemoryStream(packet));
        reader.ReadBytes(7);
        // A 20-byte packet yields 11 message bytes; anything under 9 bytes gives an empty message.
        int remaining = (int)reader.BaseStream.Length - 9;
        if(remaining < 0)
        {
            Message = "";
            return;
        }
        byte[] str = reader.ReadBytes(remaining);
        Message = Encoding.ASCII.GetString(str);
    }
}
