/// <summary>
/// The host's output, written from several threads while the test reads it: reads take the same
/// lock as the synchronized writer that is handed to the host.
/// </summary>
public sealed class SharedLog : StringWriter
{
    public readonly TextWriter Writer;

    public SharedLog() => Writer = Synchronized(this);

    public override string ToString()
    {
        lock (Writer) return base.ToString();
    }
}
