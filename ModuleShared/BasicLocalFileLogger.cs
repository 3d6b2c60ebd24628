/*
 * Writes log and audit lines to one file through a background writer, so callers don't wait on
 * disk I/O. Each level-specific method formats its text and hands it to WriteLine. WriteLine adds
 * a UTC time and level prefix and queues the finished line on an unbounded channel. A single
 * reader task, started by either constructor, appends the lines in order and raises MessageLogged
 * for each one. DisposeAsync completes the channel and waits until the queue has drained; TryWrite
 * drops any line offered after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace ModuleShared
{
	public class BasicLocalFileLogger : ILogger, IAuditLog, IAsyncDisposable
	{
		public event EventHandler<LogEventArgs> MessageLogged;
		public string Filename { get; } = "";

		private readonly Task _writerTask;
		/// <summary>
		/// SingleReader matches the one ProcessQueueAsync consumer. Because the channel is
		/// unbounded, TryWrite never fails for lack of space, only after the writer is completed.
		/// </summary>
		private readonly Channel<(LogLevels, string)> _channel = Channel.CreateUnbounded<(LogLevels, string)>(
				new UnboundedChannelOptions { SingleReader = true }
			);

		public BasicLocalFileLogger(string Filename)
		{
			this.Filename = Filename;
			_writerTask = ProcessQueueAsync();
		}

		public BasicLocalFileLogger()
		{
			_writerTask = ProcessQueueAsync();
		}

		/// <summary>
		/// Runs until the channel is completed and emptied. Append errors are swallowed, so a
		/// failed write neither stops the loop nor suppresses MessageLogged for that line. The
		/// event fires on this background task, with a timestamp taken at processing time rather
		/// than when the line was queued.
		/// </summary>
		private async Task ProcessQueueAsync()
		{
			await foreach ((LogLevels level, string line) in _channel.Reader.ReadAllAsync())
			{
				try
				{
					await File.AppendAllTextAsync(Filename, line);
				}
				catch { }

				MessageLogged?.Invoke(this, new LogEventArgs()
				{
					Level = level.ToString(),
					Message = line,
					Origin = "",
					Timestamp = DateTime.UtcNow
				});
			}
		}

		private void WriteLine(LogLevels level, string message)
		{
			// A null Filename turns logging off: nothing is queued and MessageLogged never fires.
			if (Filename == null) return;

			DateTime Time = DateTime.UtcNow;

			// The prefix is padded to 34 characters so messages line up. For example, "[12:34:56]
			// [Info] " is 18 characters and gains 16 spaces before ": message".
			string Prefix = $"[{Time:HH:mm:ss}] [{level}] ".PadRight(34, ' ');
			string Line = $"{Prefix}: {message}{Environment.NewLine}";

			_channel.Writer.TryWrite((level, Line));
		}

		public void Activity(RawString message)
		{
			WriteLine(LogLevels.Activity, message.Value);
		}

		public void Activity(FormattableString message)
		{
			Activity((RawString)message);
		}

		public void Chat(string who, RawString message)
		{
			WriteLine(LogLevels.Chat, $"{who} : {message}");
		}

		public void Chat(string who, FormattableString message)
		{
			Chat(who, (RawString)message.ToString());
		}

		public void Debug(RawString message)
		{
			WriteLine(LogLevels.Debug, message.Value);
		}

		public void Debug(FormattableString message)
		{
			Debug((RawString)message);
		}

		public void Error(RawString message)
		{
			WriteLine(LogLevels.Error, message.Value);
		}

		public void Error(FormattableString message)
		{
			Error((RawString)message);
		}

		public void Info(RawString message)
		{
			WriteLine(LogLevels.Info, message.Value);
		}

		public void Info(FormattableString message)
		{
			Info((RawString)message);
		}

		public void Notice(RawString message)
		{
			WriteLine(LogLevels.Notice, message.Value);
		}

		public void Notice(FormattableString message)
		{
			Notice((RawString)message);
		}

		public void Warning(RawString message)
		{
			WriteLine(LogLevels.Warning, message.Value);
		}

		public void Warning(FormattableString message)
		{
			Warning((RawString)message);
		}

		public void Fatal(RawString message)
		{
			WriteLine(LogLevels.Fatal, message.Value);
		}

		public void Fatal(FormattableString message)
		{
			Fatal((RawString)message);
		}

		public void Developer(RawString message)
		{
			WriteLine(LogLevels.Dev, message.Value);
		}

		public void Developer(FormattableString message)
		{
			Developer((RawString)message.ToString());
		}

		public void ConsoleOutput(RawString message)
		{
			WriteLine(LogLevels.Console, message.Value);
		}

		public void ConsoleOutput(FormattableString message)
		{
			// Resolves to the string overload, since the argument is already formatted text.
			ConsoleOutput(message.ToString());
		}

		public void ConsoleOutput(string message)
		{
			WriteLine(LogLevels.Console, message);
		}

		/// <summary>
		/// Returns an empty string whatever the prompt, default or hidden flag.
		/// </summary>
		public string Query(string Prompt, string DefaultValue = "", bool Hidden = false)
		{
			return "";
		}

		public void SetContext(string Name)
		{
		}

		/// <summary>
		/// Audit entries are written as Activity lines tagged "Audit:" with source and user. The
		/// two-argument overload fills these in with "Unknown" and "None".
		/// </summary>
		public void AddAuditLogEntry(string Source, string User, Enum Category, string Message = "")
		{
			WriteLine(LogLevels.Activity, $"Audit: {Source}/{User} [{Category}] {Message}");
		}

		public void AddAuditLogEntry(Enum Category, string Message = "")
		{
			AddAuditLogEntry("Unknown", "None", Category, Message);
		}

		public IEnumerable<IAuditLogEntry> GetEntries(DateTime? Before, int Count)
		{
			throw new NotImplementedException();
		}

		public IEnumerable<IAuditLogEntry> SearchEntries(AuditSearchParams parameters)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Shuts down the log writing task and waits for all pending data to be flushed to disk.
		/// </summary>
		public async ValueTask DisposeAsync()
		{
			// Completing the writer ends ReadAllAsync once the queued lines have been read, so
			// awaiting the task flushes everything already queued.
			_channel?.Writer?.Complete();
			await _writerTask;
		}
	}
}
