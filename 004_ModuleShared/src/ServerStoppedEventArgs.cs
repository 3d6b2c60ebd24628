namespace ModuleShared;

/// <summary>
/// Carries the time at which the server stopped.
/// </summary>
public sealed class ServerStoppedEventArgs : System.EventArgs
{
    public System.DateTime Time { get; private set; }
}
