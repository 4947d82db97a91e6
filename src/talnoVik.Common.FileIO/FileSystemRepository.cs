/*
 * Wraps System.IO calls and logs through one logger, which it gets from the factory at
 * construction. CheckDirectoryPath reports an existing directory as accessible. It fails quietly
 * when the directory is absent and the action is only a check; otherwise it hands off to
 * TryCreateDirectory, which turns errors into a failed response. SaveFileAsync instead logs write
 * errors and rethrows them wrapped in talnoVikFileSystemException. FindFileLocation walks the
 * search paths in order, using GetFilesInPath to search recursively, and returns the first file
 * whose version matches.
 */
using talnoVik.Common.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace talnoVik.Common.FileIO
{
    public class FileSystemRepository : IFileSystemRepository
    {
        private readonly IBuddyLogger _logger;
        public FileSystemRepository(IBuddyLoggerFactory loggerFactory)
        {
            _logger = loggerFactory.GetLoggerFor<FileSystemRepository>();
        }

        public CheckDirectoryPathResponse CheckDirectoryPath(string directoryPath, CheckDirectoryAction action = CheckDirectoryAction.CheckOnly)
        {
            CheckDirectoryPathResponse response;
            var exists = Directory.Exists(directoryPath);
            if(exists)
            {
                response = new CheckDirectoryPathResponse(true) { DirectoryPathIsAccessible = true };
            }
            else if(action != CheckDirectoryAction.CreateIfAbsent)
            {
                // The directory is absent and the action is CheckOnly, so the result is a failure
                // with no exception and both flags left false.
                response = new CheckDirectoryPathResponse(false);
            }
            else
            {
                response = TryCreateDirectory(directoryPath);
            }
            return response;
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public async Task SaveFileAsync(Stream stream, string filePath)
        {
            try
            {
                // FileMode.Create overwrites any existing file, and FileShare.None blocks other
                // openers during the copy. The final argument asks for asynchronous I/O with a 1
                // MiB buffer. The copy starts at the source stream's current position.
                using (var targetStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true))
                    await stream.CopyToAsync(targetStream);
            }
            catch(Exception e)
            {
                var message = $"Error saving file to '{filePath}'.";
                _logger.Error(e, message);
                throw new talnoVikFileSystemException(message, e);
            }
        }

        public string FindFileLocation(string fileName, string version, string[] searchPaths)
        {
            _logger.Debug($"Looking for {fileName} ({version}).");
            foreach (var path in searchPaths)
            {
                _logger.Debug($"Looking in {path}.");
                var binaries = GetFilesInPath(fileName, path);
                foreach (var binary in binaries)
                {
                    _logger.Debug($"Checking {binary}.");
                    var fileVersion = FileVersionInfo.GetVersionInfo(binary).FileVersion;
                    if (fileVersion == version)
                    {
                        _logger.Debug($"Found {binary} ({fileVersion}).");
                        return binary;
                    }
                    else
                    {
                        _logger.Debug($"{binary} is the wrong version ({fileVersion}).");
                    }
                }
            }
            // When no search path holds a file with the matching version, the result is an empty
            // string rather than null.
            return string.Empty;
        }

        private string[] GetFilesInPath(string fileName, string path)
        {
            // Null, empty or missing search paths are skipped rather than allowed to throw, so one
            // bad entry does not stop the search.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return new string[0];
            }
            // GetFiles treats fileName as a search pattern, so wildcards match several names, and
            // subdirectories at every depth are searched.
            return Directory.GetFiles(path, fileName, SearchOption.AllDirectories);
        }

        private CheckDirectoryPathResponse TryCreateDirectory(string directoryPath)
        {
            try
            {
                Directory.CreateDirectory(directoryPath);
                return new CheckDirectoryPathResponse(true) { DirectoryPathWasCreated = true, DirectoryPathIsAccessible = true };
            }
            catch(Exception e)
            {
                _logger.Error(e, $"Could not create directory {directoryPath}.");
                // Creation errors reach the caller only through Succeeded and Exception, never as
                // a thrown exception.
                return new CheckDirectoryPathResponse(false, e);
            }
        }
    }
}
