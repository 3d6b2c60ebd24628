/*
 * Echoes every message to the console as "[Level] text" and raises MessageLogged for it, with no
 * level filter, colours or locking. All level-specific methods funnel into one WriteLine, and
 * audit entries become Activity lines. Query does not read input and always returns an empty
 * string.
 */
using System.Collections;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ModuleShared;

public class DebugLogger : ILogger, IAuditLog
{
    public event EventHandler<LogEventArgs> MessageLogged;

    /// <summary>
    /// Unlike ConsoleLogger, this writes and reports empty or whitespace lines too. The console
    /// write happens before the event is raised.
    /// </summary>
    private void WriteLine(LogLevels level, string line) {
        Console.WriteLine($"[{level}] {line}");

        MessageLogged?.Invoke(this, new LogEventArgs {
                                                         Level = level.ToString(), Message = line, Origin = "",
                                                         Timestamp = DateTime.UtcNow
                                                     });
    }

    public void Activity(RawString message) => WriteLine(LogLevels.Activity, message.Value);

    /// <summary>
    /// Speaker and message are joined into one line, for example "player : hi".
    /// </summary>
    public void Chat(string who, RawString message) => WriteLine(LogLevels.Chat, $"{who} : {message}");

    public void Debug(RawString message) => WriteLine(LogLevels.Debug, message.Value);

    public void Error(RawString message) => WriteLine(LogLevels.Error, message.Value);

    public void Info(RawString message) => WriteLine(LogLevels.Info, message.Value);

    public void Notice(RawString message) => WriteLine(LogLevels.Notice, message.Value);

    public void Warning(RawString message) => WriteLine(LogLevels.Warning, message.Value);

    public void Fatal(RawString message) => WriteLine(LogLevels.Fatal, message.Value);

    public void Developer(RawString message) => WriteLine(LogLevels.Dev, message.Value);

    public void ConsoleOutput(RawString message) => WriteLine(LogLevels.Console, message.Value);

    /// <summary>
    /// These FormattableString overloads cast to RawString and forward to the RawString overloads;
    /// Chat, Developer and ConsoleOutput call ToString before the cast.
    /// </summary>
    public void Activity(FormattableString message) => Activity((RawString) message);

    public void Chat(string who, FormattableString message) => Chat(who, (RawString) message.ToString());

    public void Debug(FormattableString message) => Debug((RawString) message);

    public void Developer(FormattableString message) => Developer((RawString) message.ToString());

    public void Error(FormattableString message) => Error((RawString) message);

    public void Info(FormattableString message) => Info((RawString) message);

    public void Notice(FormattableString message) => Notice((RawString) message);

    public void Warning(FormattableString message) => Warning((RawString) message);

    public void Fatal(FormattableString message) => Fatal((RawString) message);

    public void ConsoleOutput(FormattableString message) => ConsoleOutput((RawString) message.ToString());

    /// <summary>
    /// Querys the user and returns a string answer
    /// </summary>
    public string Query(string Prompt, string DefaultValue = "", bool Hidden = false) => "";

    public void SetContext(string Name) { }

    public void AddAuditLogEntry(string Source, string User, Enum Category, string Message = "") {
        // Audit entries go to the same console output and event as Activity messages.
        WriteLine(LogLevels.Activity, $"Audit: {Source}/{User} [{Category}] {Message}");
    }

    /// <summary>
    /// Source and User default to "Unknown" and "None".
    /// </summary>
    public void AddAuditLogEntry(Enum Category, string Message = "") => AddAuditLogEntry("Unknown", "None", Category, Message);

    public IEnumerable<IAuditLogEntry> GetEntries(DateTime? Before, int Count) {
        throw new NotImplementedException();
    }

    public IEnumerable<IAuditLogEntry> SearchEntries(AuditSearchParams parameters) {
        throw new NotImplementedException();
    }
}
