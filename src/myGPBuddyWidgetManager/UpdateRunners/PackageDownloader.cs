/*
 * Makes sure the MSI installer for a newly announced application version is in the local cache
 * before that version is offered for installation. On a NewApplicationVersionAvailableEvent it
 * resolves the installer's cache path and uses an existing file if there is one. Otherwise it asks
 * the application information repository to download the installer to that path. It then publishes
 * either NewApplicationVersionReadyEvent or ExpectedInstallerMissingEvent, so subscribers learn
 * the outcome only through events.
 */
using System;
using System.Threading.Tasks;
using talnoVik.Common.Composition;
using talnoVik.Common.FileIO;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories;
using myGPBuddyWidgetManager.Repositories.FileSystem;

namespace myGPBuddyWidgetManager.UpdateRunners
{
    public class PackageDownloader : IPackageDownloader
    {
        private readonly IFileSystemPathProvider _fileSystemPathProvider;
        private readonly IFileSystemRepository _fileRepository;
        private readonly IApplicationInformationRepository _appInfoRepository;
        private readonly IEventAggregator _eventAggregator;


        private readonly IBuddyLogger _logger;

        public PackageDownloader(IApplicationInformationRepository appInfoRepository, IFileSystemPathProvider fileSystemPathProvider, IFileSystemRepository fileRepository, IEventAggregator eventAggregator, IBuddyLoggerFactory loggerFactory)
        {
            _appInfoRepository = appInfoRepository;
            _fileSystemPathProvider = fileSystemPathProvider;
            _fileRepository = fileRepository;
            _eventAggregator = eventAggregator;
            _logger = loggerFactory.GetLoggerFor<PackageDownloader>();
            _logger.Debug("Created PackageDownloader.");
            _eventAggregator.Subscribe<NewApplicationVersionAvailableEvent>(this, CheckCachedVersion);
        }

        /// <summary>
        /// Event handlers return void, so this runs as async void: the publisher does not wait for
        /// the check or download, and the result event is published whenever the awaited work
        /// completes.
        /// </summary>
        private async void CheckCachedVersion(NewApplicationVersionAvailableEvent actionInfo)
        {
            ApplicationVersionInfo appInfo = actionInfo.ApplicationVersionInfo;
            _logger.Info($"Checking cached Buddy version {appInfo.ProductVersion} ({appInfo.BuildSequenceTag}).");
            if (!await IsMsiInCache(appInfo))
            {
                _logger.Error("The expected MSI installer for Buddy version " + appInfo.ProductVersion + " was not found in the local cache.");
                _eventAggregator.Publish(new ExpectedInstallerMissingEvent(this, appInfo));
            }
            else
            {
                _logger.Info("Buddy version " + appInfo.ProductVersion + " is ready to install.");
                _eventAggregator.Publish(new NewApplicationVersionReadyEvent(this, appInfo));
            }
        }

        private async Task<bool> IsMsiInCache(ApplicationVersionInfo appInfo)
        {
            string msiPath;
            // The path lookup runs first, so msiPath is always assigned even when the file check
            // is short-circuited; a failed lookup leaves it empty.
            bool updateOk = TryGetMsiPath(appInfo, out msiPath) && _fileRepository.FileExists(msiPath);
            if (!updateOk)
            {
                // Reached both when the path could not be resolved and when the file is absent;
                // the next step tells these apart by whether msiPath is blank.
                updateOk = await IsFileDownloadedAsync(appInfo, msiPath);
            }
            return updateOk;
        }

        private async Task<bool> IsFileDownloadedAsync(ApplicationVersionInfo appInfo, string msiPath)
        {
            // A blank path means the cache directory was not accessible, so no download is tried
            // and the result is false.
            bool updateOk = !string.IsNullOrWhiteSpace(msiPath);
            if (updateOk)
            {
                updateOk = await TryDownloadMsiAsync(appInfo, msiPath);
            }
            return updateOk;
        }

        private async Task<bool> TryDownloadMsiAsync(ApplicationVersionInfo appInfo, string msiPath)
        {
            try
            {
                // Success is judged only by this call completing without an exception; the file is
                // not checked again afterwards.
                await _appInfoRepository.CacheBuddyInstaller(appInfo.InstallerId, msiPath);
                return true;
            }
            catch (Exception e)
            {
                // Any exception becomes a false result after logging, so the handler publishes
                // ExpectedInstallerMissingEvent instead of failing.
                _logger.Error(e, "Could not download Buddy Widget version " + appInfo.ProductVersion + " to local cache.");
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
                // Only an inaccessible cache directory is handled here; other exceptions from the
                // path provider propagate to the caller.
                _logger.Error(e, "MSI Installer cache directory does not exists or is not accessible.");
                msiPath = string.Empty;
                return false;
            }
        }
    }
}
