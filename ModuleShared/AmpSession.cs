/*
 * Keeps the current web session per async control flow, so concurrent requests each see their own
 * session.
 */
using System.Threading;


namespace ModuleShared
{
	#region AmpSession

	public static class AmpSession
	{
		private static readonly AsyncLocal<IWebSession> _CurrentAsync = new AsyncLocal<IWebSession>();

		public static IWebSession Current
		{
			get => _CurrentAsync.Value;
			internal set => _CurrentAsync.Value = value;
		}
	}



	#endregion
}
