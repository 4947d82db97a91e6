/*
 * Wraps System.Threading.Timer so configuring and running are separate steps: Set only stores the
 * callback and timings, Start creates the timer from them, and Stop disposes it and clears the
 * field. Timings changed by Set while running take effect only after Stop and a new Start.
 */
using System.Threading;

namespace talnoVik.Common.Timers
{
    public class ThreadingTimer : IThreadingTimer
    {
        private TimerCallback _callback;
        private int _periodInMilliseconds;
        private int _initialWaitTimeInMilliseconds;
        private Timer _timer;

        public void Set(TimerCallback callback, int initialWaitTimeInMilliseconds, int periodInMilliseconds)
        {
            _callback = callback;
            _initialWaitTimeInMilliseconds = initialWaitTimeInMilliseconds;
            _periodInMilliseconds = periodInMilliseconds;
        }

        public void Start()
        {
            // A running timer is left as it is, so repeated Start calls do not create extra
            // timers.
            if (_timer != null) return;

            _timer = new Timer(_callback, null, _initialWaitTimeInMilliseconds, _periodInMilliseconds);
        }

        public void Stop()
        {
            if (_timer == null) return;

            _timer.Dispose();
            _timer = null;
        }
    }
}
