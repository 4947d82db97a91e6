/*
 * Timer contract: Set stores callback and timings, Start begins firing, Stop ends it.
 */
using System.Threading;

namespace talnoVik.Common.Timers
{
    public interface IThreadingTimer
    {
        void Set(TimerCallback callback, int initialWaitTimeInMilliseconds, int periodInMilliseconds);

        void Start();

        void Stop();
    }
}
