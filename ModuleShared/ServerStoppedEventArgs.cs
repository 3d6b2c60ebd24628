/*
 * Event data holding a stop time; the constructor uses the current UTC time when none is passed.
 */
namespace ModuleShared;

public sealed class ServerStoppedEventArgs : System.EventArgs
{
    public ServerStoppedEventArgs(System.DateTime? Time = null) => this.Time = Time ?? System.DateTime.UtcNow;

    public System.DateTime Time { get; private set; }
}
