/*
 * Immutable event data giving how many milliseconds behind and how many ticks were skipped.
 */
namespace ModuleShared;

public class ServerLagEventArgs : System.EventArgs {
    public ServerLagEventArgs(int MillisecondsBehind, int TicksSkipped) {
        this.MillisecondsBehind = MillisecondsBehind;
        this.TicksSkipped = TicksSkipped;
    }

    public int MillisecondsBehind { get; private set; }
    public int TicksSkipped { get; private set; }
}
