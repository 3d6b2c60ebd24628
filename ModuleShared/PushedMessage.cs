/*
 * A user-facing push message with a server-generated Id, a source, message text, an optional
 * required permission and an expiry. The generic subclass adds typed parameters. Timestamp,
 * Expires and RequiredPermission are excluded from JSON, so clients see only Id, Source, Message,
 * Expired and AgeMinutes, plus Parameters.
 */
using Newtonsoft.Json;
using System;

namespace ModuleShared
{
	#region PushedMessages

	/// <summary>
	/// A push message for displaying information to users
	/// </summary>
	public partial class PushedMessage
	{
		public PushedMessage(string source, string message, int expires = 5, string requiredPermission = null)
		{
			Source = source ?? throw new ArgumentNullException(nameof(source));
			Message = message ?? throw new ArgumentNullException(nameof(message));
			RequiredPermission = requiredPermission;
			// The expires value is in seconds. Any negative value leaves Expires null, so the
			// message never expires, while 0 makes it expire at once.
			if (expires > -1)
				Expires = DateTime.UtcNow.AddSeconds(expires);
		}


		/// <summary>
		/// Server Generated ID
		/// </summary>
		public Guid Id { get; private set; } = Guid.NewGuid();

		[JsonIgnore]
		public DateTime Timestamp { get; set; } = DateTime.UtcNow;

		[JsonIgnore]
		public DateTime? Expires { get; set; }

		[JsonIgnore]
		public string RequiredPermission { get; set; }

		public bool Expired
		{
			get
			{
				// A message with no expiry is never reported as expired.
				if (Expires.HasValue) return Expires < DateTime.UtcNow;
				return false;
			}
		}


		/*
		 * Template name / Source
		 */
		public string Source { get; set; }
		/*
		 * Template Message
		 */
		public string Message { get; set; }
		/*
		 * Minutes old
		 */
		public int AgeMinutes
		{
			get
			{
				// Counts whole minutes, truncated, so 119 seconds gives 1.
				return (int)(DateTime.UtcNow.Subtract(Timestamp).TotalMinutes);
			}
		}

		public override string ToString()
		{
			return $"[{Source}] {Message}";
		}
	}

	public class PushedMessage<T> : PushedMessage
	{
		public PushedMessage(string source, string message, T parameters, int expires = 5, string requiredPermission = null) : base(source, message, expires, requiredPermission)
		{
			Parameters = parameters;
		}

		public T Parameters { get; set; }

		public override string ToString()
		{
			// Null parameters are shown as "No Parameters" rather than as empty text.
			return $"[{Source}] {Message} : {(Parameters?.ToString() ?? "No Parameters")}";
		}
	}
	#endregion

}
