/*
 * Builds IntervalChecker instances, passing along the logger factory it was given, so callers
 * supply only the interval, action and optional tag. Each call returns a fresh checker with its
 * own last-action time.
 */
using System;
using System.Threading.Tasks;
using talnoVik.Common.Logging;

namespace talnoVik.Common.Timers
{
    public class IntervalCheckerFactory : IIntervalCheckerFactory
    {
	    private readonly IBuddyLoggerFactory _loggerFactory;

	    public IntervalCheckerFactory(IBuddyLoggerFactory loggerFactory)
	    {
		    _loggerFactory = loggerFactory;
	    }

		public IIntervalChecker Get(int intervalInSeconds, Func<Task> expiryAction, string tag = null)
        {
            return new IntervalChecker(intervalInSeconds, expiryAction, _loggerFactory, tag);
        }
    }
}
