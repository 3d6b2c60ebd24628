/*
 * Holds one line of telnet RCON text as a packet; its bytes are the body in UTF-8, with null
 * treated as empty.
 */
using System.Text;

namespace RCONPlugin;

public class TelnetRconPacket : IRconPacket
{
    public TelnetRconPacket() { }
    public TelnetRconPacket(string Body)
    {
        this.Body = Body;
    }
	public string Body { get; set; }

    public override string ToString()
    {
        return Body;
    }

    public byte[] GetBytes()
    {
        return Encoding.UTF8.GetBytes(Body ?? "");
    }
}
