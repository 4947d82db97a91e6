/*
 * Logging severities, Off first, then from most severe to most verbose.
 */
namespace talnoVik.Common.Logging
{
	public enum BuddyLoggingLevel
	{
		Off,
		Fatal,
		Error,
		Warn,
		Info,
		Debug,
		Trace
	}
}
