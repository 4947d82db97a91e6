/*
 * Runs an action asynchronously when a given time shows its interval has elapsed.
 */
using System;
using System.Threading.Tasks;

namespace talnoVik.Common.Timers
{
    public interface IIntervalChecker
	{
        Task ActIfDueAsync(DateTime time);
    }
}
