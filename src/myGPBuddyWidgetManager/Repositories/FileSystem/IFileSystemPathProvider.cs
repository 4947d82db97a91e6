/*
 * Supplies paths by name for MSI files, installer logs, and executable search locations.
 */
namespace myGPBuddyWidgetManager.Repositories.FileSystem
{
    public interface IFileSystemPathProvider
    {
        string GetMsiPath(string msiName);
        string GetInstallerLogPath(string installerFileName);
        string[] GetExeSearchPaths();
    }
}
