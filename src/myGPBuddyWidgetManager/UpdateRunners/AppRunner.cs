/*
 * Starts the external Buddy Widget process in response to aggregated events, and asks it to stop.
 * The constructor subscribes to install-completed and clinical-system-state events. An install
 * completion launches the installed product. A Running clinical state launches the widget only
 * when a named mutex shows it is not already running. A Shutdown state publishes a STOP message
 * for inter-process delivery instead of ending the process here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using talnoVik.Common.Composition;
using talnoVik.Common.FileIO;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories.FileSystem;
using myGPBuddyWidgetManager.State;
using System.Threading;

namespace myGPBuddyWidgetManager.UpdateRunners
{
    public class AppRunner : IAppRunner
    {
        private readonly IFileSystemRepository _fileRepo;
        private readonly ISystemState _systemState;
        private readonly IEventAggregator _eventAggregator;
        private readonly IFileSystemPathProvider _pathProvider;
        /// <summary>
        /// Payload of the inter-process message published on Shutdown; this class never ends the
        /// widget process itself.
        /// </summary>
        private const string StopMessage = "STOP";

        /// <summary>
        /// Only products in this map can be launched; any other ProductType, such as
        /// BuddyWidgetManager, is logged and skipped by ExecuteApp.
        /// </summary>
        private readonly Dictionary<ProductType, string> _executableTypes = 
            new Dictionary<ProductType, string> { { ProductType.BuddyWidget, "myGPBuddyV2.exe" }};

        private readonly IBuddyLogger _logger;

        public AppRunner(IFileSystemRepository fileRepo, ISystemState systemState, IEventAggregator eventAggregator, IFileSystemPathProvider pathProvider, IBuddyLoggerFactory loggerFactory)
        {
            _logger = loggerFactory.GetLoggerFor<AppRunner>();
            _logger.Debug("Creating App Runner instance.");

            _fileRepo = fileRepo;
            _systemState = systemState;
            _eventAggregator = eventAggregator;
            _pathProvider = pathProvider;
            eventAggregator.Subscribe<InstallCompletedEvent>(this, OnInstallCompleted);
            eventAggregator.Subscribe<ClinicalSystemStateChangedEvent>(this, OnClinicalSystemStateChanged);
        }

        private void OnInstallCompleted(InstallCompletedEvent actionInfo)
        {
            _logger.Debug($"Attempting to execute {actionInfo.ProductType} ({actionInfo.Version}) following an update.");
            ExecuteApp(actionInfo.ProductType, actionInfo.Version);
        }
        

        private void OnClinicalSystemStateChanged(ClinicalSystemStateChangedEvent actionInfo)
        {
            _logger.Debug($"Received notice that clinical system state has changed ({actionInfo.NewState}).");
            // Both conditions are needed, because starting while the mutex is held would launch a
            // second widget. States other than Running and Shutdown fall through and do nothing.
            if (actionInfo.NewState == ClinicSystemState.Running && !GetIsBuddyRunning())
            {
                _logger.Debug("Asking Buddy Widget to start.");
                // Launches the installed version as recorded in system state, since this event
                // carries no version.
                ExecuteApp(ProductType.BuddyWidget, _systemState.InstalledWidgetVersion);
                return;
            }

            if (actionInfo.NewState == ClinicSystemState.Shutdown)
            {
                _logger.Debug("Asking Buddy Widget to stop.");
                _eventAggregator.Publish(new InterProcessMessagePostEvent(this, StopMessage));
            }
        }


        private void ExecuteApp(ProductType productType, string version)
        {
            if (!IsExecutableFromHere(productType))
            {
                _logger.Debug($"{productType} cannot be executed from the Widget Manager.");
                return;
            }

            string executableFileName = _executableTypes[productType];
            // Searches the configured exe paths for this file name at the given version; an empty
            // or whitespace result means no match, so nothing is started.
            string executableFilePath = _fileRepo.FindFileLocation(executableFileName, version, _pathProvider.GetExeSearchPaths());
            if (string.IsNullOrWhiteSpace(executableFilePath))
            {
                _logger.Error(executableFileName + " version " + version + " could not be found in any expected path.");
                return;
            }
            _logger.Info($"Executing {productType} following installation.");
            // The returned process object is discarded, so this class does not track the started
            // process afterwards.
            Process.Start(executableFilePath);
        }

        private bool IsExecutableFromHere(ProductType productType)
        {
            return _executableTypes.Any(t => t.Key == productType);
        }

        // is buddy running?
        private bool GetIsBuddyRunning()
        {
            // Treats the named mutex as the widget's running marker: acquiring it without waiting
            // means it counts as not running, while failing to acquire means another holder
            // exists. The using block disposes the handle before returning.
            using (var mtx = new Mutex(true, "myGPBuddyV2"))
            {
                if (mtx.WaitOne(TimeSpan.Zero, true))
                {
                    mtx.ReleaseMutex();
                    _logger.Debug("Buddy is NOT running.");
                    return false;
                }
                _logger.Debug("Buddy IS running.");
                return true;
            }
        }


    }
}
