/*
 * Supplies the current time through an interface rather than a static call.
 */
using System;

namespace talnoVik.Common
{
    public interface ITimeProvider
    {
        DateTime Now { get; }
    }
}
