/*
 * Event data for a placed block: who placed it, a position string and separate integer X, Y and Z
 * coordinates.
 */
namespace ModuleShared;

public class BlockPlacedEventArgs : System.EventArgs {
    public BlockPlacedEventArgs() {}

    public string Username { get; set; }
    public string Position { get; set; }

    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
}
