/*
 * Polls local and remote system state on one repeating timer and reports only what changed. Each
 * tick runs five interval checkers, covering the installed widget version, the clinical system
 * type, the available widget and manager versions, and auth service health. Each check compares a
 * fresh value with the last one it stored and, on a difference, queues it in _updates under an
 * ISystemState property name. After the tick the queue is drained and raised as one
 * UpdateAvailable event through the dispatch provider. Install events from the aggregator queue
 * InstallRunnerState changes and publish them at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using talnoVik.Common;
using talnoVik.Common.Composition;
using talnoVik.Common.Desktop.Threading;
using talnoVik.Common.Desktop.Users;
using talnoVik.Common.Logging;
using talnoVik.Common.Timers;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories;
using myGPBuddyWidgetManager.Repositories.Auth;
using myGPBuddyWidgetManager.Settings;

namespace myGPBuddyWidgetManager.State;

public class StateManager : IStateManager
{
    /// <summary>
    /// Tags passed to the interval checker factory, one for each check set up in
    /// SetupIntervalCheckers.
    /// </summary>
    internal const string InstalledVersionTimerTag     = "InstalledBuddyVersion";
    internal const string ClinicalSystemTypeTag        = "ClinicalSystemTypeTag";
    internal const string AvailableVersionTimerTag     = "AvailableBuddyVersion";
    internal const string AvailableBwmVersionTimerTag  = "AvailableBwmVersion";
    internal const string HealthCheckTimerTag          = "HealthCheck";

    /// <summary>
    /// Delay between a completed install being reported as Reloading and the state going back to
    /// Idle.
    /// </summary>
    const int AppLoadTimeInMilliseconds = 5000;

    public StateManager(
        IWindowsUserFactory windowsUserFactory,
        ISystemInformationRepository sysInfoRepository,
        IApplicationInformationRepository appInfoRepository,
        IBuddyAuthenticationRepository authRepository,
        IClinicalSystemManager clinicalSystemManager,
        ITimerFactory timerFactory,
        IIntervalCheckerFactory intervalCheckerFactory,
        IEventAggregator eventAggregator,
        ISettingsProvider settingsProvider,
        ITimeProvider timeProvider,
        IDispatchProvider dispatchProvider,
        IBuddyLoggerFactory loggerFactory)
    {
        // The re-entrancy flag for TimerCallBack starts cleared so that the first tick runs.
        _executingCallback.Set(false);

        // Only this dependency is null-checked; it backs both the installed version check and the
        // clinical system check.
        if (sysInfoRepository == null)
        {
            throw new ArgumentNullException(nameof(sysInfoRepository));
        }

        _logger = loggerFactory.GetLoggerFor<StateManager>();
        _logger.Info("StateManager creating.", ".ctor");

        // The base tick is the status interval in milliseconds with a floor of one second: 30
        // seconds gives 30000, and 0 or a negative value gives 1000.
        _timerTickInMilliseconds = Math.Max(settingsProvider.StatusTimerIntervalSeconds * 1000, 1000);
        _windowsUserFactory = windowsUserFactory;
        _sysInfoRepository = sysInfoRepository;
        _appInfoRepository = appInfoRepository;
        _authRepository = authRepository;
        _clinicalSystemManager = clinicalSystemManager;
        _timerFactory = timerFactory;
        // One repeating timer drives every check; each tick hands the current time to all of the
        // interval checkers.
        _threadingTimer = timerFactory.GetNewThreadingTimer();
        _timeProvider = timeProvider;
        _dispatchProvider = dispatchProvider;

        // These notifications come from AppUpdater and change InstallRunnerState outside the
        // polling cycle.
        eventAggregator.Subscribe<InstallStartingEvent>(this, OnInstallStartingEvent);
        eventAggregator.Subscribe<InstallCompletedEvent>(this, OnInstallCompletedEvent);
        eventAggregator.Subscribe<InstallFailedEvent>(this, OnInstallFailedEvent);

        SetupIntervalCheckers(intervalCheckerFactory, settingsProvider);
        _logger.Info("StateManager created.", ".ctor");
    }

    private void SetupIntervalCheckers(IIntervalCheckerFactory factory, ISettingsProvider settings)
    {
        // The two status checks share the status interval, while the version and health checks
        // each use their own interval setting. Each checker is given the method it calls and a
        // tag.
        _intervalCheckers = new []
        {
            factory.Get(settings.StatusTimerIntervalSeconds,            CheckInstalledBuddyVersion, InstalledVersionTimerTag),
            factory.Get(settings.StatusTimerIntervalSeconds,            CheckClinicalSystemType,    ClinicalSystemTypeTag),
            factory.Get(settings.BuddyVersionCheckTimerIntervalSeconds, CheckAvailableBuddyVersionInfo, AvailableVersionTimerTag),
            factory.Get(settings.HealthCheckIntervalSeconds,            CheckInfrastructureHealth, HealthCheckTimerTag),
            factory.Get(settings.BwmVersionCheckTimerIntervalSeconds,   CheckAvailableBwmVersionInfo, AvailableBwmVersionTimerTag)
        };
    }

    /// <summary>
    /// Read under the same lock that Start and Stop use, so a caller waits for a start or stop in
    /// progress to finish.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock(_isRunningLock)
            {
                return _isRunning;
            }
        }
    }

    /// <summary>
    /// Raised with a snapshot of changed property names and their values; it is never raised with
    /// an empty set.
    /// </summary>
    public event EventHandler<StateUpdatedEventArgs> UpdateAvailable;
    
    /// <summary>
    /// Idempotent under the lock, so a second call while running returns without restarting
    /// anything. The admin-user flag is queued before the timer starts, and a due time of 0 lets
    /// the first tick publish it straight away.
    /// </summary>
    public void Start(ClinicalSystemType? clinicalSystemType)
    {
        lock(_isRunningLock)
        {
            if(_isRunning)
            {
                return;
            }

            _isRunning = true;

            CheckIsAdminUser();

            _clinicalSystemManager.Start(clinicalSystemType);
            _threadingTimer.Set(TimerCallBack, 0, _timerTickInMilliseconds);
            _threadingTimer.Start();

            _logger.Info("State Manager running.", nameof(Start));
        }
    }

    /// <summary>
    /// Also idempotent. It stops the clinical system manager and the polling timer but keeps stored
    /// values, so a later Start compares new readings against them.
    /// </summary>
    public void Stop()
    {
        lock(_isRunningLock)
        {
            if(!_isRunning)
            {
                return;
            }

            _logger.Debug("Stopping.", nameof(Stop));

            _isRunning = false;

            _clinicalSystemManager.Stop();
            _threadingTimer.Stop();
            _logger.Info("State Manager stopped.", nameof(Stop));
        }
    }

    private void PublishUpdates()
    {
        // Drains the queue into a private snapshot, so later AddUpdate calls cannot change what
        // handlers receive.
        var updates = new Dictionary<string, object>();
        foreach (var propertyName in _updates.Keys)
        {
            // taken out one by one: an update added meanwhile stays for the next publish
            if (_updates.TryRemove(propertyName, out var value))
            {
                updates[propertyName] = value;
            }
        }
        
        if (!updates.Any())
        {
            return;
        }

        // Handlers run wherever the dispatch provider sends them, not directly on the timer or
        // install thread.
        _dispatchProvider.Invoke(() => UpdateAvailable?.Invoke(this, new StateUpdatedEventArgs(updates)));
    }

    /// <summary>
    /// Runs on the timer's thread. If an earlier tick is still waiting on its checks, this tick is
    /// skipped rather than queued, so slow network checks do not stack up.
    /// </summary>
    private void TimerCallBack(object obj)
    {
        if (_executingCallback.Get())
        {
            return;
        }

        _executingCallback.Set(true);
        _logger.Trace("Timer tick.", nameof(TimerCallBack));

        // A single timestamp is taken so that every checker receives the same moment.
        var now = _timeProvider.Now;

        try
        {
            // Blocks until every check task has finished, skipping null checkers. A fault in one
            // check does not stop the others, and all faults are collected into one
            // AggregateException.
            Task.WaitAll(_intervalCheckers.Where(i => i != null).Select(i => i.ActIfDueAsync(now)).ToArray());
        }
        catch (AggregateException aex)
        {
            // Each failed check is logged separately, and the tick itself does not fail.
            foreach (var ex in aex.InnerExceptions)
            {
                _logger.Error(ex, ex.Message, nameof(TimerCallBack));
            }
        }
        finally
        {
            // The flag is cleared and updates are published even after failures, so values queued
            // by the checks that succeeded still go out.
            _executingCallback.Set(false);
            PublishUpdates();
        }
    }

    private Task CheckInstalledBuddyVersion()
    {
        _logger.Trace("Checking installed buddy version.", nameof(CheckInstalledBuddyVersion));
        var newVersion = GetInstalledBuddyVersion();
        // The stored value starts as an empty string. The first non-empty version read therefore
        // produces an update, while an empty result produces none.
        var existingVersion = _installedVersions[ProductType.BuddyWidget];

        if (newVersion == existingVersion)
        {
            return Task.CompletedTask;
        }

        // The version is stored before it is queued, so the next tick and
        // IsNewVersionOfAppAvailable already see it.
        _installedVersions.AddOrUpdate(ProductType.BuddyWidget, newVersion, (_, _) => newVersion);

        AddUpdate(nameof(ISystemState.InstalledWidgetVersion), newVersion);
        return Task.CompletedTask;
    }

    private Task CheckClinicalSystemType()
    {
        _logger.Trace("Checking clinical system type.", nameof(CheckClinicalSystemType));
        var newClinicalSystemType = GetClinicalRecordsSystemType();
        _logger.Trace($"Clinical system type is {newClinicalSystemType}", nameof(CheckClinicalSystemType));

        // The stored type starts as null, so a first null reading is not reported but the first
        // non-null one is.
        if (newClinicalSystemType == _clinicalSystemRecordType)
        {
            return Task.CompletedTask;
        }

        _clinicalSystemRecordType = newClinicalSystemType;
        AddUpdate(nameof(ISystemState.ClinicalSystemType), newClinicalSystemType);

        return Task.CompletedTask;
    }

    private async Task CheckAvailableBuddyVersionInfo()
    {
        await CheckAvailableAppVersionInfo(ProductType.BuddyWidget);
    }

    private async Task CheckAvailableBwmVersionInfo()
    {
        await CheckAvailableAppVersionInfo(ProductType.BuddyWidgetManager);
    }

    /// <summary>
    /// Shared by both version checks. A result is queued on every due check while the available
    /// version differs from the installed one, not only the first time, so each such tick
    /// republishes it.
    /// </summary>
    private async Task CheckAvailableAppVersionInfo(ProductType productType)
    {
        _logger.Debug($"Checking for new {productType} version.", nameof(CheckAvailableAppVersionInfo));
        var info = await _appInfoRepository.GetLatestApplicationVersionInfo(productType);

        // For the widget, the installed value may still be the initial empty string, and in that
        // case any returned version counts as new.
        if (!IsNewVersionOfAppAvailable(info))
        {
            _logger.Debug($"No new version of {productType} is available.", nameof(CheckAvailableAppVersionInfo));
            return;
        }

        _logger.Debug($"{productType} version " +
                      $"{info.GetProductVersion()} " +
                      $"({info.GetBuildSequenceTagString()})" +
                      $" is available.", nameof(CheckAvailableAppVersionInfo));

        AddUpdate(GetAvailableVersionPropertyName(productType), info);
    }

    /// <summary>
    /// Maps a product to the ISystemState property that carries its available version; any other
    /// product falls back to "?".
    /// </summary>
    private string GetAvailableVersionPropertyName(ProductType productType)
    {
        return productType switch
        {
            ProductType.BuddyWidget=> nameof(ISystemState.AvailableWidgetInfo),
            ProductType.BuddyWidgetManager=> nameof(ISystemState.AvailableBwmInfo),
            _=>"?"
        };
    }

    private async Task CheckInfrastructureHealth()
    {
        // The stored health flag defaults to false, so the first successful check is reported as a
        // change and a first failed check is not.
        var wasOk = _isAuthServiceOk.Get();
        _logger.Debug("Checking Auth service health.", nameof(CheckInfrastructureHealth));
        var isAccessible = await _authRepository.IsAccessibleAsync();

        _logger.Trace($"Checked Auth service health (Result = {isAccessible}).", nameof(CheckInfrastructureHealth));

        // The warning is logged on every failed check, but the update below is queued only when
        // the result flips.
        if (!isAccessible)
        {
            _logger.Warn("Auth service is NOT accessible.", nameof(CheckInfrastructureHealth));
        }

        if (isAccessible == wasOk)
        {
            return;
        }

        _isAuthServiceOk.Set(isAccessible);

        if (isAccessible)
        {
            _logger.Info("Auth service is accessible.", nameof(CheckInfrastructureHealth));
        }

        AddUpdate(nameof(ISystemState.IsAuthServiceOk), isAccessible);
    }

    private bool IsNewVersionOfAppAvailable(ApplicationVersionInfo? info)
    {
        if (info.HasValue )
        {
            if (_installedVersions.TryGetValue(info.Value.ProductType, out var existingVersion))
            {
                return (info.Value.ProductVersion != existingVersion);
            }
        }
        return false;
    }

    /// <summary>
    /// Called once per Start. The value is queued and goes out with the next publish.
    /// </summary>
    private void CheckIsAdminUser()
    {
        var isAdmin = _windowsUserFactory.GetCurrentUserInfo().IsAdminUser;
        _logger.Debug($"Is admin user = {isAdmin}.", nameof(CheckIsAdminUser));
        AddUpdate(nameof(ISystemState.IsAdminUser), isAdmin);
    }

    /// <summary>
    /// Reads the installed widget version fresh from the repository on each call and logs it,
    /// without touching stored state.
    /// </summary>
    public string GetInstalledBuddyVersion()
    {
        var installedVersion = _sysInfoRepository.GetInstalledVersionInformation();
        _logger.Debug($"Widget version = {installedVersion}.", nameof(GetInstalledBuddyVersion));

        return installedVersion;
    }

    private ClinicalSystemType? GetClinicalRecordsSystemType()
    {
        var clinicalSystemType = _sysInfoRepository.GetClinicalRecordsSystemType();
        _logger.Debug($"Clinical records system type is {clinicalSystemType}.", nameof(GetClinicalRecordsSystemType));
        return clinicalSystemType;
    }

    /// <summary>
    /// Queues Running and publishes at once instead of waiting for the next tick. That publish also
    /// carries any other updates already queued.
    /// </summary>
    private void OnInstallStartingEvent(InstallStartingEvent actionInfo)
    {
        _logger.Info($"Installation starting notification received ({actionInfo.ProductType}).", nameof(OnInstallStartingEvent));
        AddUpdate(nameof(ISystemState.InstallRunnerState), InstallRunnerState.Running);
        PublishUpdates();
    }

    private void OnInstallCompletedEvent(InstallCompletedEvent actionInfo)
    {
        _logger.Info($"Installation completion notification received ({actionInfo.ProductType}).", nameof(OnInstallCompletedEvent));

        // Re-reads the widget version immediately so the new installed version goes out together
        // with the Reloading state. Its returned task is already complete, so it is not awaited.
        if (actionInfo.ProductType == ProductType.BuddyWidget)
        {
            CheckInstalledBuddyVersion();
        }

        PublishInstallationState(InstallRunnerState.Reloading);
        SetReloadingTimer();
    }

    private void OnInstallFailedEvent(InstallFailedEvent actionInfo)
    {
        _logger.Info($"Installation failed notification received ({actionInfo.ProductType}).", nameof(OnInstallFailedEvent));

        PublishInstallationState(InstallRunnerState.LastInstallFailed);
    }

    /// <summary>
    /// Queues the state and publishes at once, so install state changes are not held until the next
    /// tick.
    /// </summary>
    private void PublishInstallationState(InstallRunnerState state)
    {
        AddUpdate(nameof(ISystemState.InstallRunnerState), state);
        PublishUpdates();
    }

    private void SetReloadingTimer()
    {
        // A fresh timer is created for each completed install, so overlapping completions each get
        // their own.
        var timer = _timerFactory.GetNewThreadingTimer();

        // A period of Timeout.Infinite makes the timer fire once, after AppLoadTimeInMilliseconds;
        // the callback stops it and drops the captured reference.
        timer.Set(_ =>
        {
            timer.Stop();
            PublishInstallationState(InstallRunnerState.Idle);
            timer = null;
        }, AppLoadTimeInMilliseconds, Timeout.Infinite);

        timer.Start();
    }

    private void AddUpdate(string propertyName, object value)
    {
        _logger.Trace($"Adding change to property '{propertyName}' to update list ({value})", nameof(AddUpdate));
        // Only the latest value for each property is kept until the next publish. If two checks
        // queue different infos under AvailableWidgetInfo before a publish, only the second is
        // sent.
        _updates.AddOrUpdate(propertyName, value, (_, _) => value);
    }

    private readonly int _timerTickInMilliseconds;

    private readonly IWindowsUserFactory _windowsUserFactory;

    private readonly ISystemInformationRepository _sysInfoRepository;
    private readonly IApplicationInformationRepository _appInfoRepository;
    private readonly IBuddyAuthenticationRepository _authRepository;
    private readonly IClinicalSystemManager _clinicalSystemManager;

    private readonly ITimerFactory _timerFactory;
    private readonly IThreadingTimer _threadingTimer;

    private readonly ITimeProvider _timeProvider;
    private readonly IDispatchProvider _dispatchProvider;

    private readonly IBuddyLogger _logger;

    /// <summary>
    /// Guarded by _isRunningLock.
    /// </summary>
    private bool _isRunning;

    private IIntervalChecker[] _intervalCheckers;

    /// <summary>
    /// Last clinical system type reported; null until a non-null type is read.
    /// </summary>
    private ClinicalSystemType? _clinicalSystemRecordType;

    /// <summary>
    /// Last auth service result reported; false until a successful check.
    /// </summary>
    private readonly ThreadSafeProperty<bool> _isAuthServiceOk = new ();

    /// <summary>
    /// Pending changes keyed by ISystemState property name, filled by AddUpdate and emptied by
    /// PublishUpdates.
    /// </summary>
    private readonly ConcurrentDictionary<string, object>        _updates           = new ();
    /// <summary>
    /// Installed version for each product. The widget's stays empty until the first check, and the
    /// manager's is the executing assembly's version string.
    /// </summary>
    private readonly ConcurrentDictionary<ProductType, string>   _installedVersions = new (new Dictionary<ProductType, string>
    {
        { ProductType.BuddyWidget , string.Empty},
        { ProductType.BuddyWidgetManager, Assembly.GetExecutingAssembly().GetName().Version.ToString() }
    });

    private readonly object _isRunningLock = new ();
    /// <summary>
    /// Re-entrancy flag for TimerCallBack.
    /// </summary>
    private readonly ThreadSafeProperty<bool> _executingCallback = new();
}

/// <summary>
/// Carries the snapshot built by PublishUpdates, mapping ISystemState property names to their new
/// values.
/// </summary>
public class StateUpdatedEventArgs : EventArgs
{
    public StateUpdatedEventArgs(Dictionary<string, object> properties)
    {
        Properties = properties;
    }

    public Dictionary<string, object> Properties { get; }
}
