/*
 * Carries an error title, a message and an optional stack trace; the message is used as given when
 * no format arguments are passed, and is otherwise run through string.Format.
 */
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModuleShared;

public class ErrorResponse {
    public string Title   { get; private set; }
    public string Message { get; private set; }

    public string StackTrace { get; private set; }

    private ErrorResponse() { }

    public ErrorResponse(string Title, string format, params object[] args) {
        this.Title   = Title;
        // Skipping string.Format when there are no arguments keeps a plain message containing
        // braces from throwing.
        this.Message = args.Length == 0 ? format : string.Format(format, args);
    }

    public ErrorResponse(string Title, string StackTrace, string format, params object[] args) {
        this.Title      = Title;
        this.StackTrace = StackTrace;
        this.Message    = args.Length == 0 ? format : string.Format(format, args);
    }
}
