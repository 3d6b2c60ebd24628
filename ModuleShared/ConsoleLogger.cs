/*
 * Writes log lines to the console, coloured by level and prefixed with the level and managed
 * thread id, and raises MessageLogged for each line that passes the level filter. Every
 * level-specific method funnels into one private WriteLine. The minimum level is read once in the
 * constructor from the AMP_LOG_LEVEL environment variable. A static lock serialises all writes
 * across instances, so colour changes and text from different threads do not interleave. Audit
 * entries are written as Activity lines, and Query reads an answer interactively from the console.
 */
using System.Runtime.CompilerServices;
using System.Threading;

namespace ModuleShared;

// ReSharper disable once InconsistentNaming
public class ConsoleLogger : ILogger, IAuditLog {
    /// <summary>
    /// Static, so every ConsoleLogger instance in the process shares this lock, since they all
    /// write to the same console.
    /// </summary>
    private static readonly object ConsoleWriterLock = new();

    private readonly SupportedOS OS;

    /// <summary>
    /// Messages whose level compares below this value are dropped in WriteLine.
    /// </summary>
    public LogLevels MinLogLevel = LogLevels.Activity;

    public ConsoleLogger(SupportedOS OS) {
        this.OS = OS;

        if (Environment.GetEnvironmentVariable("AMP_LOG_LEVEL") is string LevelStr) {
            // When parsing fails, TryParse leaves the default enum value in MinLogLevel, so it is
            // reset to Activity here.
            var success = Enum.TryParse<LogLevels>(LevelStr, true, out MinLogLevel);

            if (!success) {
                MinLogLevel = LogLevels.Activity;
            }

            // Enum.TryParse also accepts numeric strings such as "99" and returns values that are
            // not named members, so those are reset to Activity as well.
            if (!Enum.IsDefined(typeof(LogLevels), MinLogLevel)) {
                MinLogLevel = LogLevels.Activity;
            }

            Console.WriteLine($"[Info] Logging level set to {MinLogLevel}");
        } else {
            MinLogLevel = LogLevels.Activity;
        }
    }

    public event EventHandler<LogEventArgs> MessageLogged;

    /// <summary>
    /// After the first colour assignment throws, this stays true for the life of the logger and
    /// later calls stop trying.
    /// </summary>
    private bool ConsoleColorError;

    private void SetConsoleColor(ConsoleColor fg, ConsoleColor bg = ConsoleColor.Black) {
        if (!ConsoleColorError) {
            try {
                Console.ForegroundColor = fg;

                // A Black background means "leave unchanged", so only a caller passing another
                // colour, here the Error level, changes the background.
                if (bg != ConsoleColor.Black) {
                    Console.BackgroundColor = bg;
                }
            }
            catch {
                ConsoleColorError = true;
            }
        }
    }

    private void WriteLine(LogLevels level, string line) {
        lock (ConsoleWriterLock) {
            // Blank lines and lines below MinLogLevel are dropped before the event fires, so
            // subscribers see the same lines the console shows.
            if (string.IsNullOrWhiteSpace(line))
                return;

            if (level < MinLogLevel)
                return;

            // The event is raised inside the lock, so a handler that blocks stalls all console
            // logging from every instance.
            MessageLogged?.Invoke(this, new LogEventArgs {
                                                             Level   = level.ToString(), Message = line, Origin = "",
                                                             Timestamp = DateTime.UtcNow
                                                         });

            // Levels without a case keep the current colour, and ResetColor after the write
            // restores the console's default.
            switch (level) {
                case LogLevels.Debug:
                    SetConsoleColor(ConsoleColor.DarkGreen);

                    break;
                case LogLevels.Notice:
                    SetConsoleColor(ConsoleColor.DarkBlue);

                    break;
                case LogLevels.Warning:
                    SetConsoleColor(ConsoleColor.DarkYellow);

                    break;
                case LogLevels.Error:
                    SetConsoleColor(ConsoleColor.White, ConsoleColor.Red);

                    break;
            }

            // For example, an Error logged from thread 7 prints "[Error/7] message".
            Console.WriteLine($"[{level}/{Thread.CurrentThread.ManagedThreadId}] {line}");
            Console.ResetColor();
        }
    }

    public void Activity(RawString message) => WriteLine(LogLevels.Activity, message.Value);

    /// <summary>
    /// Speaker and message are joined into one line as "who : message".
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
    /// The FormattableString overloads cast to RawString and forward to the matching RawString
    /// overload; Chat, Developer and ConsoleOutput call ToString before the cast.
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
    public string Query(string Prompt, string DefaultValue = null, bool Hidden = false) {
        Console.WriteLine(Prompt);
        Console.Write(">");
        // Remembers where the typed answer begins so it can be overwritten later; off Windows the
        // row is taken as one above the current cursor row.
        var pos = new { x = Console.CursorLeft, y = OperatingSystem.IsWindows() ? Console.CursorTop : Console.CursorTop - 1 };

        var answer = Console.ReadLine();

        // A blank answer takes DefaultValue, which is written over the input position so the
        // console shows the value used; without a default, a null or empty answer becomes an empty
        // string, while a whitespace-only answer is kept as typed.
        if (string.IsNullOrWhiteSpace(answer) && DefaultValue != null) {
            answer = DefaultValue;
            Console.SetCursorPosition(pos.x, pos.y);
            Console.WriteLine(answer);
        } else if (string.IsNullOrEmpty(answer)) {
            answer = String.Empty;
        }

        // After input is read, the echoed answer is overwritten with one asterisk per character,
        // so "abc" becomes "***".
        if (Hidden) {
            Console.SetCursorPosition(pos.x, pos.y);
            Console.WriteLine(new string('*', answer.Length));
        }

        Console.WriteLine();

        return answer;
    }

    public void SetContext(string Name) { }

    public void AddAuditLogEntry(string Source, string User, Enum Category, string Message = "") {
        // Audit entries are written only as Activity lines, so they are dropped whenever
        // MinLogLevel is above Activity.
        WriteLine(LogLevels.Activity, $"Audit: {Source}/{User} [{Category}] {Message}");
    }

    /// <summary>
    /// Source and User are filled with "Unknown" and "None".
    /// </summary>
    public void AddAuditLogEntry(Enum Category, string Message = "") => AddAuditLogEntry("Unknown", "None", Category, Message);

    public IEnumerable<IAuditLogEntry> GetEntries(DateTime? Before, int Count) {
        throw new NotImplementedException();
    }

    public IEnumerable<IAuditLogEntry> SearchEntries(AuditSearchParams parameters) {
        throw new NotImplementedException();
    }
}
