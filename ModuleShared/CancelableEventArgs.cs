/*
 * Event data carrying a value fixed at construction plus a Cancel flag that handlers can set for
 * the raiser to check.
 */
namespace ModuleShared;

public class CancelableEventArgs<T> : System.EventArgs {
    public CancelableEventArgs(T Data) => this.Data = Data;

    public bool Cancel { get; set; }

    public T Data { get; private set; }
}
