/*
 * Creates loggers named per type and stops all logging on shutdown.
 */
namespace talnoVik.Common.Logging
{
	public interface IBuddyLoggerFactory
	{
		IBuddyLogger GetLoggerFor<T>();
		void ShutdownAllLogging();
	}
}
