/*
 * Ensures the installer for an announced Buddy version is in the local cache and reports the
 * outcome as an event. The constructor subscribes to NewBuddyWidgetVersionAvailableEvent. The
 * handler resolves the MSI path through the path provider and checks that the file exists. If it
 * does not, the handler downloads it through the application information repository. Success
 * publishes NewBuddyVersionReadyEvent, while an unresolvable path or a failed download publishes
 * ExpectedInstallerMissingEvent.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories;
using talnoVik.Common.Composition;
using talnoVik.Common.FileIO;
using talnoVik.Common.Logging;

namespace myGPBuddyWidgetManager.UpdateRunners
{
	/// <summary>
	/// Makes sure the installer for a new Buddy Widget version is in the local cache.
	/// </summary>
	public class BuddyDownloader : IBuddyDownloader
	{
		private readonly IFileSystemPathProvider _fileSystemPathProvider;
		private readonly IFileSystemRepository _fileRepository;
		private readonly IApplicationInformationRepository _appInfoRepository;
		private readonly IEventAggregator _eventAggregator;
		private readonly IBuddyLogger _logger;

		public BuddyDownloader(
			IApplicationInformationRepository appInfoRepository,
			IFileSystemPathProvider fileSystemPathProvider,
			IFileSystemRepository fileRepository,
			IEventAggregator eventAggregator,
			IBuddyLoggerFactory loggerFactory)
		{
			_appInfoRepository = appInfoRepository;
			_fileSystemPathProvider = fileSystemPathProvider;
			_fileRepository = fileRepository;
			_eventAggregator = eventAggregator;
			_logger = loggerFactory.GetLoggerFor<BuddyDownloader>();
			_logger.Debug("Created BuddyDownloader.", ".ctor");

			// Subscribing here means events are handled from construction on, with no separate
			// start call.
			_eventAggregator.Subscribe<NewBuddyWidgetVersionAvailableEvent>(this, CheckCachedVersion);
		}

		/// <summary>
		/// Being async void, the handler returns to the publisher at the first incomplete await,
		/// and its outcome is reported only through the events published below.
		/// </summary>
		private async void CheckCachedVersion(NewBuddyWidgetVersionAvailableEvent actionInfo)
		{
			ApplicationVersionInfo appInfo = actionInfo.ApplicationVersionInfo;

			_logger.Info(
				string.Format("Checking cached Buddy version {0} ({1}).", appInfo.ProductVersion, appInfo.BuildSequenceTag),
				"CheckCachedVersion");

			bool inCache = await IsMsiInCache(appInfo);

			if (!inCache)
			{
				_logger.Error(
					"The expected MSI installer for Buddy version " +
					appInfo.ProductVersion +
					" was not found in the local cache.",
					"CheckCachedVersion");

				_eventAggregator.Publish(new ExpectedInstallerMissingEvent(this, appInfo));
			}
			else
			{
				_logger.Info(
					"Buddy version " +
					appInfo.ProductVersion +
					" is ready to install.",
					"CheckCachedVersion");

				_eventAggregator.Publish(new NewBuddyVersionReadyEvent(this, appInfo));
			}
		}

		private async Task<bool> IsMsiInCache(ApplicationVersionInfo appInfo)
		{
			string msiPath;
			// Short-circuits: if the path cannot be resolved, FileExists is not called and msiPath
			// is empty.
			bool inCache = TryGetMsiPath(appInfo, out msiPath) && _fileRepository.FileExists(msiPath);

			if (!inCache)
			{
				// Reached both when the file is absent and when path lookup failed; in the latter
				// case msiPath is empty and no download is attempted.
				inCache = await IsFileDownloadedAsync(appInfo, msiPath);
			}

			return inCache;
		}

		private async Task<bool> IsFileDownloadedAsync(ApplicationVersionInfo appInfo, string msiPath)
		{
			// An empty path means the cache directory was not accessible, so the result stays
			// false.
			bool msiUpdatesExist = !string.IsNullOrWhiteSpace(msiPath);

			if (msiUpdatesExist)
			{
				msiUpdatesExist = await TryDownloadMsiAsync(appInfo, msiPath);
			}

			return msiUpdatesExist;
		}

		private async Task<bool> TryDownloadMsiAsync(ApplicationVersionInfo appInfo, string msiPath)
		{
			try
			{
				// Any exception from the download, not only network errors, is logged and turned
				// into false, so the caller publishes the missing-installer event instead of
				// failing.
				await _appInfoRepository.CacheBuddyInstaller(appInfo.InstallerId, msiPath);
				return true;
			}
			catch (Exception e)
			{
				_logger.Error(
					e,
					"Could not download Buddy Widget version " +
					appInfo.ProductVersion +
					" to local cache.",
					"TryDownloadMsiAsync");
				return false;
			}
		}

		private bool TryGetMsiPath(ApplicationVersionInfo appInfo, out string msiPath)
		{
			try
			{
				msiPath = _fileSystemPathProvider.GetMsiPath(appInfo.InstallerFileName);
				return true;
			}
			catch (DirectoryNotAccessibleException e)
			{
				_logger.Error(
					e,
					"MSI Installer cache directory does not exists or is not accessible.",
					"TryGetMsiPath");
				// The out parameter must be assigned on every path; the empty string is what
				// IsFileDownloadedAsync treats as no usable path.
				msiPath = string.Empty;
				return false;
			}
		}
	}
}
