/*
 * Returns a new, unset ThreadingTimer on every call.
 */
namespace talnoVik.Common.Timers
{
    public class TimerFactory : ITimerFactory
    {
        public IThreadingTimer GetNewThreadingTimer()
        {
            return new ThreadingTimer();
        }
    }
}
