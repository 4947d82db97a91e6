/*
 * Declares the repository's file system operations, plus the enum that decides whether a directory
 * check may create the directory.
 */
using System.IO;
using System.Threading.Tasks;

namespace talnoVik.Common.FileIO
{
    public enum CheckDirectoryAction
    {
        CheckOnly = 0,
        /// <summary>
        /// Only this value lets CheckDirectoryPath create a missing directory.
        /// </summary>
        CreateIfAbsent = 1
    }

    public interface IFileSystemRepository
    {
        CheckDirectoryPathResponse CheckDirectoryPath(string directoryPath, CheckDirectoryAction action = CheckDirectoryAction.CheckOnly);
        bool FileExists(string path);
        Task SaveFileAsync(Stream sourceStream, string filePath);
        string FindFileLocation(string fileName, string version, string[] searchPaths);
    }
}
