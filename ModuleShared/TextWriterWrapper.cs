/*
 * Redirects text written through a TextWriter to a logger at debug level, each call becoming its
 * own log message with no buffering of partial writes.
 */
using System.IO;
using System.Text;

namespace ModuleShared;

public class TextWriterWrapper : TextWriter {
    private readonly ILogger LogSource;

    public TextWriterWrapper(ILogger log) {
        LogSource = log;
    }

    public override Encoding Encoding => Encoding.Default;

    public override void WriteLine(string value) {
        // Drops only this exact line; any other text, including variants of it, is logged.
        if(value == "Got a bad hardware address length for an AF_PACKET 16 8") {
            return;
        }

        LogSource.Debug(value);
    }

    public override void Write(string value) {
        LogSource.Debug(value);
    }

    public override void Write(char value) {
        LogSource.Debug(value.ToString());
    }

    /// <summary>
    /// Formats with the current culture before logging, so a format string that doesn't fit its
    /// arguments throws here.
    /// </summary>
    public override void Write(string format, params object[] arg) {
        LogSource.Debug(string.Format(format, arg));
    }
}
