/*
 * Carries the outcome of a directory check: whether the path is usable, and whether the check had
 * to create it.
 */
using System;

namespace talnoVik.Common.FileIO
{
    public class CheckDirectoryPathResponse : FileSystemResponse
    {
        public CheckDirectoryPathResponse(bool succeeded, Exception exception = null) : base(succeeded, exception)
        {
        }
        public bool DirectoryPathIsAccessible { get; internal set; }
        public bool DirectoryPathWasCreated { get; internal set; }
    }
}
