/*
 * Builds the file paths used around installation: where installers are saved, where installer logs
 * go, and which folders are searched for the executable. The folders are fixed under the per-user
 * local and the machine-wide common application data folders. The two directory-backed methods
 * first ask the file system repository to create the folder if it is absent. A log folder problem
 * yields an empty string, because logging is optional. An installer folder problem throws
 * DirectoryNotAccessibleException.
 */
using System;
using System.IO;
using talnoVik.Common;
using talnoVik.Common.FileIO;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.Settings;

namespace myGPBuddyWidgetManager.Repositories.FileSystem
{
	public class FileSystemPathProvider : IFileSystemPathProvider
	{
		private const string LogExtension = "log";

		private readonly IBuddyLogger _logger;
		private readonly IFileSystemRepository _fileSystemRepository;
		private readonly ISettingsProvider _settingsProvider;
		private readonly ITimeProvider _timeProvider;
		/// <summary>
		/// Each folder string ends with a backslash so a file name can be appended directly.
		/// </summary>
		private readonly string _installerLogsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\iAlnelix\myGPBuddyWidgetManager\InstallerLogs\";
		private readonly string _installersFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\iAlnelix\myGPBuddyWidgetManager\Installers\";
		private readonly string[] _exeSearchPaths = { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\iAlnelix\myGPBuddy" };

		public FileSystemPathProvider(IFileSystemRepository fileSystemRepository, ISettingsProvider settingsProvider, ITimeProvider timeProvider, IBuddyLoggerFactory loggerFactory)
		{
			_fileSystemRepository = fileSystemRepository;
			_settingsProvider = settingsProvider;
			_timeProvider = timeProvider;
			_logger = loggerFactory.GetLoggerFor<FileSystemPathProvider>();
		}

		/// <summary>
		/// The same array instance is returned each time, so a caller that changes an element
		/// changes it for every later caller.
		/// </summary>
		public string[] GetExeSearchPaths()
		{
			return _exeSearchPaths;
		}

		/// <summary>
		/// Returns an empty string when MsiLoggingParameter is empty. The folder check, and any
		/// folder creation, runs only when that parameter is set. With "Setup.msi" the result is
		/// the log folder plus "Setup-yyyyMMdd-HHmmss.log" stamped with the current time. The
		/// one-second resolution means two calls for the same installer within one second get the
		/// same path.
		/// </summary>
		public string GetInstallerLogPath(string installerFileName)
		{
			if (string.IsNullOrEmpty(_settingsProvider.MsiLoggingParameter) || !IsInstallerLogPathOk())
			{
				return string.Empty;
			}

			var path = _installerLogsFolder + $"{Path.GetFileNameWithoutExtension(installerFileName)}-{_timeProvider.Now:yyyyMMdd-HHmmss}.{LogExtension}";

			_logger.Debug($"Logger Path is '{path}'.");
            return path;
        }

        /// <summary>
        /// A warning is logged only when the folder is inaccessible. A check that fails yet reports
        /// the folder accessible returns false silently.
        /// </summary>
        private bool IsInstallerLogPathOk()
        {
	        var directoryResponse =  _fileSystemRepository.CheckDirectoryPath(_installerLogsFolder, CheckDirectoryAction.CreateIfAbsent);
	        if (!directoryResponse.DirectoryPathIsAccessible)
	        {
		        _logger.Warn("The Buddy installer logs directory does not exists or is not accessible.");
	        }

	        return directoryResponse.Succeeded && directoryResponse.DirectoryPathIsAccessible;
        }

        /// <summary>
        /// Throws DirectoryNotAccessibleException if the installer folder cannot be created or
        /// reached. Otherwise msiName is appended unchanged.
        /// </summary>
        public string GetMsiPath(string msiName)
		{
            var directoryResponse =_fileSystemRepository.CheckDirectoryPath(_installersFolder, CheckDirectoryAction.CreateIfAbsent);
            if (!directoryResponse.Succeeded || !directoryResponse.DirectoryPathIsAccessible)
			{
                _logger.Error(directoryResponse.Exception, $"{_installersFolder} could not be created or is not accessible.");
				throw new DirectoryNotAccessibleException("The installer directory is not accessible.", directoryResponse.Exception);
            }

            var path = _installersFolder + msiName;

            _logger.Debug($"MSI path is '{path}'.");
			return path;
		}
	}
}
