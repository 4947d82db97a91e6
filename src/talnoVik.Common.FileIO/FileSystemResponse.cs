/*
 * Base for file system results: an immutable success flag plus the exception, if any, behind a
 * failure.
 */
using System;

namespace talnoVik.Common.FileIO
{
    public abstract class FileSystemResponse
    {
        protected FileSystemResponse(bool succeeded, Exception exception = null)
        {
            Succeeded = succeeded;
            Exception = exception;
        }
        public bool Succeeded { get; }
        public Exception Exception { get; }
    }
}
