/*
 * Carries the UTC time of a stop to NormalStop and UnexpectedStop handlers.
 */
namespace TheForestModule
{
	public class ServerStoppedEventArgs : EventArgs
	{
		public ServerStoppedEventArgs ( DateTime time )
		{
			Time = time;
		}

		public DateTime Time { get; private set; }
	}
}
