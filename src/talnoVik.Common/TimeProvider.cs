/*
 * Supplies the system's local time, read fresh on every access.
 */
using System;

namespace talnoVik.Common
{
    public class TimeProvider : ITimeProvider
    {
        public DateTime Now => DateTime.Now;
    }
}
