/*
 * Hands out a new threading timer instance on each call.
 */
namespace talnoVik.Common.Timers
{
    public interface ITimerFactory
    {
        IThreadingTimer GetNewThreadingTimer();
    }
}
