/*
 * Carries one console entry's text in Body; it has no byte form, so GetBytes always throws
 * NotSupportedException.
 */
namespace RCONPlugin;

public class AMPRconPacket : IRconPacket
{
    public string Body { get; set; }

    public byte[] GetBytes()
    {
        throw new NotSupportedException();
    }
}
