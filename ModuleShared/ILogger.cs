/*
 * Defines the logging surface used across the program. Each level takes either a RawString, which
 * is localised when converted from a string, or a FormattableString. A few levels also have
 * composite-format helpers that format first and then log the result as a RawString. MessageLogged
 * lets listeners observe each logged entry, and DisposeAsync defaults to doing nothing.
 */
using System;
using System.Threading.Tasks;

namespace ModuleShared
{
	public interface ILogger
	{

		void Activity(RawString message);
		void Activity(FormattableString message);
		void Chat(string who, RawString message);
		void Chat(string who, FormattableString message);
		void Debug(RawString message);
		void Debug(FormattableString message);
		void Developer(RawString message);
		void Developer(FormattableString message);
		void Error(RawString message);
		void Error(FormattableString message);
		void Info(RawString message);
		void Info(FormattableString message);
		void Notice(RawString message);
		void Notice(FormattableString message);
		void Warning(RawString message);
		void Warning(FormattableString message);
		// The format forms take at least one argument, so a lone (interpolated) string still binds
		// to the FormattableString form and is never run through string.Format.
		void Warning(string format, object arg0, params object[] args) => Warning((RawString)string.Format(format, [arg0, .. args]));
		/// <summary>
		/// The formatted text is cast to RawString, so localisation looks up the finished string,
		/// arguments included, rather than the format template.
		/// </summary>
		void Debug(string format, object arg0, params object[] args) => Debug((RawString)string.Format(format, [arg0, .. args]));
		void Error(string format, object arg0, params object[] args) => Error((RawString)string.Format(format, [arg0, .. args]));
		void Info(string format, object arg0, params object[] args) => Info((RawString)string.Format(format, [arg0, .. args]));
		void Fatal(RawString message);
		void Fatal(FormattableString message);
		void ConsoleOutput(RawString message);
		void ConsoleOutput(FormattableString message);
		void SetContext(string Name);
		string Query(string Prompt, string DefaultValue = "", bool Hidden = false);

		event EventHandler<LogEventArgs> MessageLogged;

		/// <summary>
		/// The default has nothing to release, so implementers only override it when they hold
		/// resources.
		/// </summary>
		public ValueTask DisposeAsync()
		{
			return ValueTask.CompletedTask;
		}
	}

	/// <summary>
	/// Payload for MessageLogged. Level and Origin are free strings, not an enum, so listeners
	/// compare them as text.
	/// </summary>
	public class LogEventArgs : EventArgs
	{
		public string Level { get; set; }
		public string Message { get; set; }
		public DateTime Timestamp { get; set; }
		public string Origin { get; set; }
	}

}
