/*
 * Creates interval checkers from a period in seconds, an action and an optional tag.
 */
using System;
using System.Threading.Tasks;

namespace talnoVik.Common.Timers
{
    public interface IIntervalCheckerFactory
    {
        IIntervalChecker Get(int intervalInSeconds, Func<Task> expiryAction, string tag = null);
    }
}
