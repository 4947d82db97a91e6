/*
 * Runs an async action at most once per interval, judged against times the caller passes in rather
 * than a clock. The first call always acts; later calls act only once the interval has fully
 * passed since the last acting time.
 */
using System;
using System.Threading.Tasks;
using talnoVik.Common.Logging;

namespace talnoVik.Common.Timers
{
    public class IntervalChecker : IIntervalChecker
    {
	    /// <summary>
	    /// Shared counter giving untagged checkers numeric tags 1, 2, 3 in creation order.
	    /// </summary>
	    private static int _id;
        private readonly int _intervalInSeconds;
        private readonly Func<Task> _expiryAction;
		private readonly string _tag;
		private readonly IBuddyLogger _logger;

		private DateTime? _lastActionTime;

        public IntervalChecker(int intervalInSeconds, Func<Task> expiryAction, IBuddyLoggerFactory loggerFactory, string tag = null)
        {
			_logger = loggerFactory.GetLoggerFor<IntervalChecker>();

            _intervalInSeconds = intervalInSeconds;
            _expiryAction = expiryAction;
	        _tag = tag ?? (++_id).ToString();

			_logger.Debug($"Created Interval Checker {_tag} with {intervalInSeconds} interval.");
        }

        public async Task ActIfDueAsync(DateTime time)
        {
            // Example: interval 60, last action at 10:00:00; a check at 10:00:59 skips, one at
            // 10:01:00 acts.
            if (_lastActionTime.HasValue && (time - _lastActionTime.Value).TotalSeconds < _intervalInSeconds)
            {
				_logger.Trace($"Interval '{_tag}' checked at {time:O}, but no action taken.");
                return;
            }

	        _logger.Trace($"Interval {_tag} checked at {time:O}, action being invoked.");

			// Recorded before awaiting, so a run whose action throws still counts as the last
			// action.
			_lastActionTime = time;
            await _expiryAction();
        }
    }
}
