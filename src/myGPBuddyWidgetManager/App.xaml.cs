/*
 * Boots the WPF application. It points the working directory at the executable's folder, takes the
 * shared container from DependencyHelper and logs the version and timer settings. If another
 * process already holds the named mutex, it exits early. Otherwise it gives the dispatch provider
 * the UI dispatcher, creates the global subscribers and starts the system tray manager, which
 * drives the rest of the runtime until OnExit stops it. The dispatcher is set before the
 * subscribers and tray manager are resolved, so it is already in place when they are created.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using talnoVik.Common.Desktop.Threading;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.Settings;
using Unity;

namespace myGPBuddyWidgetManager
{
    public partial class App
    {
        private IBuddyLogger _logger;
        /// <summary>
        /// Static so the mutex object stays referenced for the whole process. If it were only a
        /// local, it could be collected and its handle closed, which would release ownership to a
        /// second instance.
        /// </summary>
        private static Mutex _isRunningMutex;
        /// <summary>
        /// Stays null when startup ends early as a duplicate instance, which is why OnExit uses a
        /// null-conditional call.
        /// </summary>
        private ISystemTrayManager _systemTrayManager;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Runs first so relative paths used by anything the container builds resolve against
            // the install folder, not the folder the process was launched from.
            SetWorkingDirectory();

            // First access runs DependencyHelper's static constructor, which performs every
            // registration.
            var container = DependencyHelper.GetConfiguredContainer();
            _logger = container.Resolve<IBuddyLoggerFactory>().GetLoggerFor<App>();

            var buildConfiguration = "RELEASE";
            _logger.Info($@"Starting Buddy Widget Manager version {Assembly.GetExecutingAssembly().GetName().Version} ({buildConfiguration}).", nameof(OnStartup));

            // A duplicate instance returns here, before it sets the dispatcher, creates the tray
            // icon or starts the comms server, so only the first instance owns those.
            if (IsAlreadyRunning())
            {
                // Shutdown does not end this method, so the return below is what stops the
                // remaining startup steps.
                ForceExit();
                return;
            }

            _logger.Trace("Resolving DispatchProvider.", nameof(OnStartup));
            var dispatchProvider = container.Resolve<IDispatchProvider>();

            _logger.Trace("Calling SetDispatcher on Dispatch Provider.", nameof(OnStartup));
            dispatchProvider.SetDispatcher(Dispatcher);
            _logger.Debug("Dispatch provider dispatcher set.", nameof(OnStartup));

            var settings = container.Resolve<ISettingsProvider>();
            _logger.Info($"{nameof(ISettingsProvider.BuddyVersionCheckTimerIntervalSeconds)} = {settings.BuddyVersionCheckTimerIntervalSeconds}.", nameof(OnStartup));
            _logger.Info($"{nameof(ISettingsProvider.BwmVersionCheckTimerIntervalSeconds)} = {settings.BwmVersionCheckTimerIntervalSeconds}.x", nameof(OnStartup));
            _logger.Info($"{nameof(ISettingsProvider.StatusTimerIntervalSeconds)} = {settings.StatusTimerIntervalSeconds}.", nameof(OnStartup));
            _logger.Info("MsiLoggingParameter = '" + settings.MsiLoggingParameter + "'", nameof(OnStartup));

            _logger.Debug("Resolving global dependencies.", nameof(OnStartup));
            // Creates the downloader, updater and runner singletons now rather than on first
            // request.
            DependencyHelper.CreateGlobalSingletonSubscribers();
            _logger.Info("Resolved Global Dependencies.", nameof(OnStartup));

            _logger.Debug("Resolving System Tray Manager", nameof(OnStartup));
            _systemTrayManager = container.Resolve<ISystemTrayManager>();

            _logger.Info("Starting System Tray Manager.", nameof(OnStartup));
            _systemTrayManager.Start();
            _logger.Info("Started System Tray Manager.", nameof(OnStartup));
            _logger.Info("Started.", nameof(OnStartup));
            base.OnStartup(e);
        }

        private void ForceExit()
        {
            _logger.Info("Forcing application exit.", nameof(ForceExit));
            Current.Shutdown();
        }

        private bool IsAlreadyRunning()
        {
            _logger.Trace("Checking for multiple running instances.", nameof(IsAlreadyRunning));
            // With initiallyOwned true, the first process creates and owns the mutex and the out
            // flag is true. In a later process the name already exists, the flag comes back false,
            // and the method returns true.
            _isRunningMutex = new Mutex(true, "myGPBuddyWidgetManager", out var instanceNotAlreadyRunning);
            _logger.Info($"Instance already running = {!instanceNotAlreadyRunning}", nameof(IsAlreadyRunning));
            return !instanceNotAlreadyRunning;
        }

        private void SetWorkingDirectory()
        {
            // GetDirectoryName returns null for a root path; in that case the working directory is
            // left unchanged.
            var currentAppDataDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (currentAppDataDirectory != null)
                Directory.SetCurrentDirectory(currentAppDataDirectory);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _logger.Info("Exiting.", nameof(OnExit));
            _systemTrayManager?.Stop();
            base.OnExit(e);
        }

    }
}
