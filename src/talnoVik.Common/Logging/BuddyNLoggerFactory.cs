/*
 * Builds NLog-backed loggers named by type; logging is enabled once statically, and shutdown
 * flushes before disabling.
 */
using NLog;

namespace talnoVik.Common.Logging
{
	public class BuddyNLoggerFactory : IBuddyLoggerFactory
	{
		static BuddyNLoggerFactory()
		{
			LogManager.EnableLogging();
		}

		public IBuddyLogger GetLoggerFor<T>()
		{
			return new BuddyNLogger(typeof(T).FullName);
		}

		public void ShutdownAllLogging()
		{
			LogManager.Flush();
			LogManager.DisableLogging();
		}
	}
}
