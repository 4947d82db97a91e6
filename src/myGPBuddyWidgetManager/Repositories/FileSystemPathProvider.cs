using System;
using System.IO;
using talnoVik.Common;
using talnoVik.Common.Logging;
using talnoVik.Common.FileIO;
using myGPBuddyWidgetManager.Settings;

namespace myGPBuddyWidgetManager.Repositories
{
	/// <summary>
	/// Implements the details that relates to the file system paths required for the MSI installer.
	/// </summary>
	public  class FileSystemPathProvider : IFileSystemPathProvider
	{
		private const string LogExtension = "log";

		private readonly IBuddyLogger _logger;

		/// <summary>
		/// Per-user folder. Paths are joined by plain concatenation, so the trailing backslash is
		/// required.
		/// </summary>
		private readonly string _installerLogsFolder = 
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) 
			+ @"\iAlnelix\myGPBuddyWidgetManager\InstallerLogs\";

		/// <summary>
		/// Shared by all users, unlike the per-user installer log folder.
		/// </summary>
		private readonly string _installersFolder =
			Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) 
			+ @"\iAlnelix\myGPBuddyWidgetManager\Installers\";

		private readonly IFileSystemRepository _fileSystemRepository;
		private readonly ISettingsProvider _settingsProvider;
		private readonly ITimeProvider _timeProvider;

		public FileSystemPathProvider(
			IFileSystemRepository fileSystemRepository,
			ISettingsProvider settingsProvider,
			ITimeProvider timeProvider,
			IBuddyLoggerFactory loggerFactory)
		{
			_fileSystemRepository = fileSystemRepository;
			_settingsProvider = settingsProvider;
			_timeProvider = timeProvider;
			_logger = loggerFactory.GetLoggerFor<FileSystemPathProvider>();
		}

		/// <summary>
		/// Gets a path to store the log file for the installer.
		/// </summary>
		/// <returns>
		/// A path for the installer log file. If the installer logs directory doesn't exists and cannot be created, an empty string.
		/// If MSIlogging parameter is null or empty, an empty string.
		/// </returns>
		/// <param name="installerFileName"></param>
		public string GetInstallerLogPath(string installerFileName)
		{
			// Without an MSI logging parameter the folder check is skipped, so the log folder is
			// only created when logging is configured.
			if (string.IsNullOrEmpty(_settingsProvider.MsiLoggingParameter) || !IsInstallerLogPathOk()) return string.Empty;
			// For installer "Buddy.msi" this gives "Buddy-<yyyyMMdd-HHmmss>.log". Two calls within
			// the same second get the same name.
			string installerLogPath = _installerLogsFolder + string.Format(
				"{0}-{1:yyyyMMdd-HHmmss}.{2}",
				Path.GetFileNameWithoutExtension(installerFileName),
				_timeProvider.Now,
				LogExtension);
			_logger.Debug("Logger Path is '" + installerLogPath + "'.", "GetInstallerLogPath");
			return installerLogPath;
		}

		private bool IsInstallerLogPathOk()
		{
			// A failure here gives an empty path rather than an exception, unlike GetMsiPath.
			var pathCheckResponse = _fileSystemRepository.CheckDirectoryPath(
				_installerLogsFolder,
				CheckDirectoryAction.Create);
			if (!pathCheckResponse.DirectoryPathIsAccessible)
			{
				_logger.Warn(
					"The Buddy installer logs directory does not exists or is not accessible.", 
					"IsInstallerLogPathOk");
			}
			return pathCheckResponse.Succeeded && pathCheckResponse.DirectoryPathIsAccessible;
		}

		/// <summary>
		/// Gets the full path for a named MSI file.
		/// </summary>
		/// <returns>
		/// The full path to the named file.
		/// </returns>
		public string GetMsiPath(string msiName)
		{
			var pathCheckResponse 
				= _fileSystemRepository.CheckDirectoryPath(
					_installersFolder, 
					CheckDirectoryAction.Create);
			// An unusable installer folder is fatal here, so callers must handle
			// DirectoryNotAccessibleException.
			if (!pathCheckResponse.Succeeded || !pathCheckResponse.DirectoryPathIsAccessible)
			{
				_logger.Error(
					pathCheckResponse.Exception,
					_installersFolder + " could not be created or is not accessible.",
					"GetMsiPath");
				throw new DirectoryNotAccessibleException("The installer directory is not accessible.", pathCheckResponse.Exception);
			}

			// msiName is appended as given, so it has to be a bare file name.
			string msiPath = _installersFolder + msiName;
			_logger.Debug("MSI path is '" + msiPath + "'.", "GetMsiPath");
			return msiPath;
		}
	}
}
