/*
 * Adapts the ILogger calls to one sink: every level-specific method, whether given a RawString or
 * a FormattableString, funnels into a private WriteLine. WriteLine appends a "[Level] text" line
 * to the wrapped StringWriter and then raises MessageLogged with the same text. The writer comes
 * from the caller and is never flushed or disposed here.
 */
using System;
using System.IO;

namespace ModuleShared
{
    /// <summary>
    /// ILogger that writes to an underlying StringWriter.
    /// </summary>
    public class StringWriterLogger(StringWriter sw) : ILogger
    {
        /// <summary>
        /// The caller keeps ownership of the writer; this class only appends lines to it.
        /// </summary>
        private readonly StringWriter _sw = sw;

        public event EventHandler<LogEventArgs> MessageLogged;

        /// <summary>
        /// The line is written before the event fires, so a handler that reads the writer already
        /// sees it. The level is shown by the enum's ToString, so Developer messages appear as
        /// "[Dev]". The event's Message has no "[Level]" prefix, and its Timestamp is in UTC.
        /// </summary>
        private void WriteLine(LogLevels level, string line)
        {
            _sw.WriteLine($"[{level}] {line}");
            MessageLogged?.Invoke(this, new LogEventArgs{Level=level.ToString(), Message = line, Origin = "", Timestamp = DateTime.UtcNow});
        }

        public void Activity(RawString message)
        {
            WriteLine(LogLevels.Activity, message.Value);
        }

        public void Chat(string who, RawString message)
        {
            // Sender and text are joined as "who : message" before the shared write, so the
            // event's Message carries the sender too.
            WriteLine(LogLevels.Chat, line: $"{who} : {message}");
        }

        public void Debug(RawString message)
        {
            WriteLine(LogLevels.Debug, message.Value);
        }

        public void Error(RawString message)
        {
            WriteLine(LogLevels.Error, message.Value);
        }

        public void Info(RawString message)
        {
            WriteLine(LogLevels.Info, message.Value);
        }

        public void Notice(RawString message)
        {
            WriteLine(LogLevels.Notice, message.Value);
        }

        public void Warning(RawString message)
        {
            WriteLine(LogLevels.Warning, message.Value);
        }

        public void Fatal(RawString message)
        {
            WriteLine(LogLevels.Fatal, message.Value);
        }
        public void Developer(RawString message)
        {
            WriteLine(LogLevels.Dev, message.Value);
        }
        public void ConsoleOutput(RawString message)
        {
            WriteLine(LogLevels.Console, message.Value);
        }

        /// <summary>
        /// Each FormattableString overload converts its argument to RawString and delegates to the
        /// matching RawString overload, so formatting and event raising stay in one place.
        /// </summary>
        public void Activity(FormattableString message)
        {
            Activity((RawString)message);
        }

        public void Chat(string who, FormattableString message)
        {
            Chat(who, (RawString)(message.ToString()));
        }

        public void Debug(FormattableString message)
        {
            Debug((RawString)message);
        }

        public void Developer(FormattableString message)
        {
            Developer((RawString)message.ToString());
        }

        public void Error(FormattableString message)
        {
            Error((RawString)message);
        }

        public void Info(FormattableString message)
        {
            Info((RawString)message);
        }

        public void Notice(FormattableString message)
        {
            Notice((RawString)message);
        }

        public void Warning(FormattableString message)
        {
            Warning((RawString)message);
        }

        public void Fatal(FormattableString message)
        {
            Fatal((RawString)message);
        }

        public void ConsoleOutput(FormattableString message)
        {
            ConsoleOutput((RawString)message.ToString());
        }

        public string Query(string Prompt, string DefaultValue = "", bool Hidden = false)
        {
            return "";
        }

        public void SetContext(string Name)
        {
        }
    }
}
