/*
 * Runs MSI installs for widget or manager updates requested through the event aggregator, one at a
 * time. Each request is handled on a background task. Under a lock it checks the _isUpdating flag,
 * resolves the MSI path and sets the flag, then publishes InstallStartingEvent and starts msiexec.
 * For the widget it waits for msiexec to exit and publishes a completed or failed event, which
 * StateManager turns into InstallRunnerState changes; for the manager itself it requests shutdown
 * instead. The flag is cleared on failures and when an InstalledWidgetVersion change arrives.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories;
using myGPBuddyWidgetManager.Repositories.FileSystem;
using myGPBuddyWidgetManager.Settings;
using System.Threading.Tasks;

namespace myGPBuddyWidgetManager.UpdateRunners;

public class AppUpdater : IAppUpdater
{
    private const ProductType ThisAppType = ProductType.BuddyWidgetManager;

    private const string MsiExec = "msiexec.exe"; 

    private readonly ISettingsProvider _settingsProvider;
    private readonly IFileSystemPathProvider _fileSystemPathProvider;
    private readonly IEventAggregator _eventAggregator;
    private readonly IBuddyLogger _logger;

    /// <summary>
    /// Guarded by _isUpdatingLock. It is set by a runnable setup and stays set after a successful
    /// widget install until the InstalledWidgetVersion change clears it.
    /// </summary>
    private bool _isUpdating;

    /// <summary>
    /// Maps property names from SystemPropertyChangedEvent to the action run with the new value;
    /// changes to other properties are ignored.
    /// </summary>
    private readonly Dictionary<string, Action<object>> _propertyChangeActions = new();

    public AppUpdater(ISettingsProvider settingsProvider, IFileSystemPathProvider fileSystemPathProvider, IEventAggregator eventAggregator, IBuddyLoggerFactory loggerFactory)
    {
        _settingsProvider      = settingsProvider;
        _fileSystemPathProvider = fileSystemPathProvider;
        _eventAggregator       = eventAggregator;
        _logger                = loggerFactory.GetLoggerFor<AppUpdater>();

        _propertyChangeActions.Add("InstalledWidgetVersion", ResetIsUpdating);

        eventAggregator.Subscribe<UpdateAppRequestEvent>(this, OnUpdateRequestEvent);
        eventAggregator.Subscribe<SystemPropertyChangedEvent>(this, OnSystemPropertyUpdated);
    }

    private void OnSystemPropertyUpdated(SystemPropertyChangedEvent eventInfo)
    {
        if (!_propertyChangeActions.TryGetValue(eventInfo.PropertyName, out var propertyChangeAction))
        {
            return;
        }

        _logger.Trace($"Responding to update to property '{eventInfo.PropertyName}'", nameof(OnSystemPropertyUpdated));
        propertyChangeAction(eventInfo.NewValue);
    }

    private void ResetIsUpdating(object o)
    {
        lock (_isUpdatingLock)
        {
            _logger.Debug("Resetting _isUpdating.", nameof(ResetIsUpdating));
            _isUpdating = false;
        }
    }

    private void OnUpdateRequestEvent(UpdateAppRequestEvent actionInfo)
    {
        // Runs off the publisher's thread, because a widget install blocks until msiexec exits.
        Task.Run(() =>
        {
            var appInfo = actionInfo.AppInfo; 

            var setup = GetInstallerSetup(appInfo);

            // Nothing is published for a rejected setup, so the install state stays unchanged.
            if (!setup.CanRun)
            {
                _logger.Warn("Install cannot run. Either an installer is already running or " +
                             "the MSI path is invalid.",
                             nameof(OnUpdateRequestEvent));
                return;
            }

            try
            {
                InstallPackage(setup, appInfo);
            }
            catch (Exception)
            {
                ResetIsUpdating(this); // the installer could not start: a later request may try again
                throw;
            }
        });
    }

    private void InstallPackage(InstallerSetup setup, ApplicationVersionInfo appInfo)
    {
        _logger.Info( $"Installing {setup.MsiPath}", nameof(InstallPackage));
        _logger.Info( $"Installation parameters are '{setup.InstallParams}'.", nameof(InstallPackage));

        // Published before the process starts, so the state shows Running even if msiexec then
        // fails to launch.
        _eventAggregator.Publish(new InstallStartingEvent(this, appInfo.ProductType));

        // Disposing the Process object at the end of the method releases only the handle; msiexec
        // keeps running.
        using var process = Process.Start(GetProcessStartInfo(setup));

        if (process == null)
        {
            _logger.Warn("Could not start process to execute installer.", nameof(InstallPackage));
            ResetIsUpdating(this);
            return;
        }

        _logger.Info($"Installation process is running ({setup.InstallParams}).", nameof(InstallPackage));

        // For the manager's own package the installer is left running and a shutdown is requested.
        // _isUpdating stays set, and no completed or failed event is published.
        if (appInfo.ProductType == ProductType.BuddyWidgetManager)
        {
            // nothing else to do, d-loading ourselves isn't such a great idea
            _eventAggregator.Publish(new ShutDownRequestEvent(this));
        }
        else
        {
            FinalizeInstallation(setup, appInfo, process);
        }
    }

    private void FinalizeInstallation(InstallerSetup setup, ApplicationVersionInfo appInfo, Process process)
    {
        // Blocks the background task until msiexec exits. Exit code 0 counts as success, and any
        // other code counts as failure.
        process.WaitForExit();

        _logger.Info($"Installation process exited ({setup.InstallParams})", nameof(FinalizeInstallation));

        var exitCode = process.ExitCode;

        if (exitCode == 0)
        {
            _logger.Debug($"Installer completed Successfully ({setup.InstallParams}).",
                          nameof(FinalizeInstallation));

            // _isUpdating stays set here; it is cleared when the InstalledWidgetVersion change
            // reaches OnSystemPropertyUpdated.
            _eventAggregator.Publish(new InstallCompletedEvent(this, appInfo.ProductType, appInfo.ProductVersion));
        }
        else
        {
            _logger.Warn($"installer did not complete successfully, exit code was {exitCode}) ({setup.InstallParams}).",
                         nameof(FinalizeInstallation));

            ResetIsUpdating(this);
            _eventAggregator.Publish(new InstallFailedEvent(this, appInfo.ProductType, appInfo.ProductVersion));
        }
    }

    /// <summary>
    /// msiexec is started directly, without the shell, using the prepared arguments.
    /// </summary>
    private static ProcessStartInfo GetProcessStartInfo(InstallerSetup setup)
    {
        return new ProcessStartInfo
        {
            FileName = MsiExec,
            Arguments = setup.InstallParams,
            UseShellExecute = false
        };
    }

    /// <summary>
    /// The check and the set happen under one lock, so of two simultaneous requests only the first
    /// gets a runnable setup. While an update is running the MSI path is not looked up at all,
    /// because the || short-circuits.
    /// </summary>
    private InstallerSetup GetInstallerSetup(ApplicationVersionInfo appInfo)
    {
        lock (_isUpdatingLock)
        {
            _logger.Info($"Checking to see if an installer is already running ({_isUpdating}).", nameof(GetInstallerSetup));

            var setup = _isUpdating || !TryGetMsiPath(appInfo, out var msiPath)
                ? InstallerSetup.BadSetup
                : new InstallerSetup(true, msiPath, GetInstallParams(appInfo, msiPath));

            // |= only ever sets the flag, so a rejected setup leaves it as it was.
            _isUpdating |= setup.CanRun;
            return setup;
        }
    }

    private string GetInstallParams(ApplicationVersionInfo appInfo, string msiPath)
    {
        var logPath = _fileSystemPathProvider.GetInstallerLogPath(appInfo.InstallerFileName);
        // Builds the msiexec command line: MSI path P, logging setting X and log path L give /i
        // "P" X "L".
        return $@"/i ""{msiPath}"" {_settingsProvider.MsiLoggingParameter} ""{logPath}""".Trim();
    }

    /// <summary>
    /// Only DirectoryNotAccessibleException becomes false with an empty path. Any other exception
    /// propagates out of GetInstallerSetup before the flag is set.
    /// </summary>
    private bool TryGetMsiPath(ApplicationVersionInfo appInfo, out string msiPath)
    {
        try
        {
            msiPath = _fileSystemPathProvider.GetMsiPath(appInfo.InstallerFileName);
            _logger.Info($"MSI Path is '{msiPath}'.", nameof(TryGetMsiPath));
            return true;
        }
        catch (DirectoryNotAccessibleException)
        {
            _logger.Error("Installer path could not be accessed.", nameof(TryGetMsiPath));
            msiPath = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Result of GetInstallerSetup: whether an install may start, plus the MSI path and msiexec
    /// arguments to use.
    /// </summary>
    private readonly struct InstallerSetup
    {
        internal InstallerSetup(bool canRun, string msiPath, string installParams)
        {
            CanRun = canRun;
            MsiPath = msiPath;
            InstallParams = installParams;
        }

        /// <summary>
        /// Shared rejected setup with an empty path and empty arguments.
        /// </summary>
        internal static InstallerSetup BadSetup { get; } =  new InstallerSetup(false, string.Empty, string.Empty);

        internal bool CanRun { get; }
        internal string MsiPath { get; }
        internal string InstallParams { get; }
    }

    private readonly object _isUpdatingLock = new();
}
