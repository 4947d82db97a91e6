namespace myGPBuddyWidgetManager.Repositories
{
	/// <summary>
	/// Describes methods related to the file system paths required for the MSI installer.
	/// </summary>
	public interface IFileSystemPathProvider
	{
		/// <summary>
		/// Gets the full path for a named MSI file.
		/// </summary>
		/// <returns>The full path to the named file.</returns>
		string GetMsiPath(string msiName);

		/// <summary>
		/// Gets a path to store the log file for the installer.
		/// </summary>
		/// <returns>
		/// A path for the installer log file. If the installer logs directory doesn't exists and cannot be created, an empty string.
		/// If MSIlogging parameter is null or empty, an empty string.
		/// </returns>
		/// <param name="installerFileName"></param>
		string GetInstallerLogPath(string installerFileName);
	}
}
