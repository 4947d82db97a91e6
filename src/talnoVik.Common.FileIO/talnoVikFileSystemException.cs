/*
 * Wraps a lower-level file system error with a message, keeping the original as InnerException.
 */
using System;

namespace talnoVik.Common.FileIO
{
    public class talnoVikFileSystemException : Exception
    {
        public talnoVikFileSystemException(string message, Exception ex) : base(message, ex)
        {
        }
    }
}
