/*
 * Backs the main window with version, permission, error and update-state properties, kept in step
 * with shared system state through aggregated events. System property changes, ready installers
 * and missing installers arrive as events, are run through the dispatch provider, and update bound
 * properties. A derived BuddyUpdateState is recomputed from the install runner state whenever
 * relevant values change. Commands publish update and hide requests back onto the event
 * aggregator, and whether they can run depends on that state and on the auth service flag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using talnoVik.Common.Composition;
using talnoVik.Common.Desktop;
using talnoVik.Common.Desktop.Threading;
using talnoVik.Common.Logging;
using talnoVik.Desktop.Common.ViewModels;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.ResourceProviders;
using myGPBuddyWidgetManager.State;
using myGPBuddyWidgetManager.Views;

namespace myGPBuddyWidgetManager.ViewModels
{
    public class MainWindowViewModel : ViewModelBase, IMainWindowViewModel
    {
        private readonly ISystemState _state;
        private readonly IDispatchProvider _dispatchProvider;
        private readonly IEventAggregator _eventAggregator;
        private readonly ITextResourceProvider _textResources;
        /// <summary>
        /// Maps the property names carried by SystemPropertyChangedEvent to setters on this view
        /// model; names without an entry are ignored.
        /// </summary>
        private readonly Dictionary<string, Action<object>> _propertyChangeActions = new Dictionary<string, Action<object>>();
        private readonly IBuddyLogger _logger;


        private string _installedWidgetVersion;
        private bool _isAdminUser;
        private string _updateBwmToolTip;
        private bool _isAuthServiceOk;
        private string _errorMessage;
        private bool _isBwmUpdateReady;
        private BuddyUpdateState _buddyUpdateState;
        /// <summary>
        /// Null until a widget version is offered, and the widget update command only logs a
        /// warning while it is null; the manager field below follows the same rule.
        /// </summary>
        private ApplicationVersionInfo? _availableBuddyVersionInfo;
        private ApplicationVersionInfo? _availableBwmVersionInfo;


        public MainWindowViewModel(ISystemState state, IDispatchProvider dispatchProvider, IEventAggregator eventAggregator, IBuddyLoggerFactory loggerFactory, ITextResourceProvider textResources) : base(loggerFactory.GetLoggerFor<MainWindowViewModel>())
        {
            _logger = Logger;
            _state = state;
            _dispatchProvider = dispatchProvider;
            _eventAggregator = eventAggregator;
            _textResources = textResources;
            // Placeholder text shown until the initial state or a property event supplies a real
            // version.
            _installedWidgetVersion = textResources.DefaultInstalledVersionText;
            // Actions, commands and subscriptions are set up before the initial values are copied
            // from state, so the setters used there can already recompute update state and refresh
            // command availability.
            ConfigurePropertyChangeActions();
            ConfigureCommands();
            ConfigureEventSubscriptions(eventAggregator);
            SetInitialPropertyValues(state);
            _logger.Debug("MainWindowViewModel Created.");
        }

        private void SetInitialPropertyValues(ISystemState state)
        {
            IsAuthServiceOk = state.IsAuthServiceOk;
            InstalledWidgetVersionNumber = state.InstalledWidgetVersion;
            IsAdminUser = _state.IsAdminUser;
            // Each call clears ErrorMessage and routes by the info's product type; a null info
            // only clears the message.
            SetAvailableAppVersion(state.AvailableWidgetInfo);
            SetAvailableAppVersion(state.AvailableBwmInfo);
        }

        private void ConfigureEventSubscriptions(IEventAggregator eventAggregator)
        {
            eventAggregator.Subscribe<SystemPropertyChangedEvent>(this, OnSystemPropertyUpdated);
            eventAggregator.Subscribe<NewApplicationVersionReadyEvent>(this, OnNewAppVersionReady);
            eventAggregator.Subscribe<ExpectedInstallerMissingEvent>(this, OnExpectedInstallerMissingEvent);
        }

        private void ConfigureCommands()
        {
            UpdateWidgetNowCommand = new RelayCommand(ExecuteUpdateWidgetNowCommand, CanExecuteUpdateBuddyNowCommand);
            UpdateBwmNowCommand = new RelayCommand(ExecuteUpdateBwmNowCommand, CanExecuteUpdateBwmNowCommand);
            HideWindowCommand = new RelayCommand(ExecuteHideWindowCommand, o => true);
        }

        private void ConfigurePropertyChangeActions()
        {
            // The value is cast directly, so events for these names must carry a string or bool
            // respectively, or the cast throws.
            _propertyChangeActions.Add("InstalledWidgetVersion", v => InstalledWidgetVersionNumber = (string)v);
            _propertyChangeActions.Add("IsAdminUser", v => IsAdminUser = (bool)v);
            _propertyChangeActions.Add("IsAuthServiceOk", v => IsAuthServiceOk = (bool)v);
            // The new value is ignored; update state is derived again from the system state object
            // instead.
            _propertyChangeActions.Add("InstallRunnerState", v => SetBuddyUpdateState());
        }

        private void OnExpectedInstallerMissingEvent(ExpectedInstallerMissingEvent actionInfo)
        {
            ApplicationVersionInfo appInfo = actionInfo.AppInfo;
            // Bound properties are changed through the dispatch provider rather than directly on
            // the thread that raised the event.
            _dispatchProvider.Invoke(() =>
            {
                // The template is filled with the version whose installer is missing; a later
                // SetAvailableAppVersion call clears the message again.
                ErrorMessage = string.Format(_textResources.BuddyCacheErrorMainMessageTemplate, appInfo.ProductVersion);
            });
        }

        private void OnNewAppVersionReady(NewApplicationVersionReadyEvent actionInfo)
        {
            _dispatchProvider.Invoke(() =>
            {
                SetAvailableAppVersion(actionInfo.AppInfo);
            });
        }

        private void SetAvailableAppVersion(ApplicationVersionInfo? appInfo)
        {
            // Clearing comes first, so any new version notice, even a null one, dismisses a
            // previous installer error.
            ErrorMessage = string.Empty;
            if (appInfo == null)
            {
                return;
            }
            switch (appInfo.Value.ProductType)
            {
                case ProductType.BuddyWidget:
                    SetAvailableWidgetVersion(appInfo.Value);
                    break;
                case ProductType.BuddyWidgetManager:
                    SetAvailableBwmVersion(appInfo.Value);
                    break;
                default:
                    // Unknown product types are logged and their info is not stored.
                    _logger.Error($"Product Type {appInfo.Value.ProductType} is unknown.");
                    break;
            }
        }

        private void SetAvailableWidgetVersion(ApplicationVersionInfo appInfo)
        {
            _availableBuddyVersionInfo = appInfo;
            // The available-version text is computed from this field, so its change is raised by
            // hand before update state is recomputed.
            OnPropertyChanged(nameof(AvailableWidgetVersionNumber));
            SetBuddyUpdateState();
        }


        private void SetAvailableBwmVersion(ApplicationVersionInfo appInfo)
        {
            _availableBwmVersionInfo = appInfo;
            UpdateBwmToolTip = "Version " + appInfo.ProductVersion + " is available.";
            // Readiness comes from system state, not from the offered info, so the tooltip can
            // announce a version while the manager update command stays disabled.
            IsBwmUpdateReady = _state.IsNewBwmUpdateReady;
        }


        private void OnSystemPropertyUpdated(SystemPropertyChangedEvent eventInfo)
        {
            _dispatchProvider.Invoke(() =>
            {
                Action<object> updateAction;
                _logger.Trace($"Property updated event handler invoked for property '{eventInfo.PropertyName}' with value '{eventInfo.NewValue}'.", "OnSystemPropertyUpdated");
                // Unmapped property names stop here, after the trace above.
                if (!_propertyChangeActions.TryGetValue(eventInfo.PropertyName, out updateAction))
                {
                    return;
                }
                _logger.Trace($"Updating property '{eventInfo.PropertyName}' with value '{eventInfo.NewValue}'.", "OnSystemPropertyUpdated");
                updateAction(eventInfo.NewValue);
            });
        }


        public string InstalledWidgetVersionNumber
        {
            get => _installedWidgetVersion;
            private set
            {
                SetProperty(ref _installedWidgetVersion, value);
                // Runs on every assignment, so each new installed version re-evaluates
                // BuddyUpdateState against the current runner state and ready flag.
                SetBuddyUpdateState();
            }
        }


        public string InstalledBwmVersionNumber => _state.InstalledBwmVersion;


        /// <summary>
        /// Falls back to the provider's none text while no widget version has been offered.
        /// </summary>
        public string AvailableWidgetVersionNumber => _availableBuddyVersionInfo?.ProductVersion ?? _textResources.NoneText;


        public bool IsAdminUser
        {
            get => _isAdminUser;
            private set
            {
                SetProperty(ref _isAdminUser, value);
            }
        }

        public BuddyUpdateState BuddyUpdateState
        {
            get { return _buddyUpdateState; }
            private set
            {
                _logger.Debug($"Changing {nameof(BuddyUpdateState)} from {_buddyUpdateState} to {value}.");
                SetProperty(ref _buddyUpdateState, value);
            }
        }

        public bool IsBwmUpdateReady
        {
            get => _isBwmUpdateReady;
            set => SetProperty(ref _isBwmUpdateReady, value);
        }

        public bool IsAuthServiceOk
        {
            get => _isAuthServiceOk;
            set
            {
                // Returns early on an unchanged value, so neither the notification nor the command
                // re-query fires.
                if (_isAuthServiceOk == value)
                {
                    return;
                }

                _isAuthServiceOk = value;
                OnPropertyChanged(nameof(IsAuthServiceOk));
                // Asks WPF's CommandManager to re-query CanExecute, because both update commands
                // read this flag and could otherwise show a stale enabled state.
                CommandManager.InvalidateRequerySuggested();  //https://connect.microsoft.com/VisualStudio/feedback/details/939814/dependency-property-not-updating-button-in-my-ui
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public string UpdateBwmToolTip
        {
            get => _updateBwmToolTip;
            set => SetProperty(ref _updateBwmToolTip, value);
        }


        public ICommand UpdateWidgetNowCommand { get; private set; }

        public ICommand UpdateBwmNowCommand { get; private set; }

        public ICommand HideWindowCommand { get; private set; }

        private bool CanExecuteUpdateBuddyNowCommand(object arg)
        {
            // Enabled for a pending version and for a retry after a failure, and only while the
            // auth service is reported OK; Updating, ReloadingBuddy and UpToDate disable it.
            return (BuddyUpdateState == BuddyUpdateState.Failed || BuddyUpdateState == BuddyUpdateState.Pending) 
                   && IsAuthServiceOk;
        }


        /// <summary>
        /// Derives the displayed update state in a fixed priority: a running install first, then
        /// reloading, then the finish of a reload, then a failed install, then a ready update, and
        /// otherwise UpToDate.
        /// </summary>
        private void SetBuddyUpdateState()
        {
            if (_state.InstallRunnerState == InstallRunnerState.Running)
            {
                _logger.Debug($"Setting {nameof(BuddyUpdateState)} to {BuddyUpdateState.Updating} because an installation is running.");
                BuddyUpdateState = BuddyUpdateState.Updating;
                return;
            }

            if (_state.InstallRunnerState == InstallRunnerState.Reloading)
            {
                _logger.Debug($"Setting {nameof(BuddyUpdateState)} to {BuddyUpdateState.ReloadingBuddy} because reloading has been notified.");
                BuddyUpdateState = BuddyUpdateState.ReloadingBuddy;
                return;
            }

            // Only matches on the step out of ReloadingBuddy, so FinishedShowingBuddyStateEvent is
            // published once. For example, runner states Running, Reloading, Idle give Updating,
            // ReloadingBuddy, then UpToDate with the event; a later Idle call finds UpToDate
            // already and skips this branch.
            if (BuddyUpdateState == BuddyUpdateState.ReloadingBuddy && _state.InstallRunnerState == InstallRunnerState.Idle)
            {
                _logger.Debug($"Setting {nameof(BuddyUpdateState)} to {BuddyUpdateState.UpToDate} because reloading has been notified.");
                BuddyUpdateState = BuddyUpdateState.UpToDate;
                _eventAggregator.Publish(new FinishedShowingBuddyStateEvent(this));
                return;
            }

            // Checked after the reload cases, so a failure flag is not shown while an install is
            // running or reloading.
            if (_state.InstallRunnerState == InstallRunnerState.LastInstallFailed)
            {
                _logger.Debug($"Setting {nameof(BuddyUpdateState)} to {BuddyUpdateState.Failed} because an installation failure has been notified");
                BuddyUpdateState = BuddyUpdateState.Failed;
                return;
            }

            if (_state.IsNewBuddyWidgetUpdateReady)
            {
                _logger.Debug($"Setting {nameof(BuddyUpdateState)} to {BuddyUpdateState.Pending} because {nameof(_state.IsNewBuddyWidgetUpdateReady)} is true.");
                BuddyUpdateState = BuddyUpdateState.Pending;
                return;
            }

            BuddyUpdateState = BuddyUpdateState.UpToDate;
        }

        private void ExecuteUpdateWidgetNowCommand(object obj)
        {
            // The command's availability is taken from state alone, so a missing offered version
            // is checked here and only logged.
            if (_availableBuddyVersionInfo == null)
            {
                _logger.Warn($"A request was made to update the Buddy Widget but no updated version is available.");
                return;
            }

            _logger.Info($"Requesting a Buddy Widget update to version {_availableBuddyVersionInfo.Value.ProductVersion}.");
            _eventAggregator.Publish(new UpdateAppRequestEvent(this, _availableBuddyVersionInfo.Value));
        }



        private bool CanExecuteUpdateBwmNowCommand(object arg)
        {
            // Unlike the widget command, this reads only the ready flag and auth status, not
            // BuddyUpdateState.
            return IsBwmUpdateReady && IsAuthServiceOk;
        }



        private void ExecuteUpdateBwmNowCommand(object obj)
        {
            if (_availableBwmVersionInfo == null)
            {
                _logger.Warn($"A request was made to update the BWM but no updated version is available.");
                return;
            }

            _logger.Info($"Requesting a Buddy Widget update to version {_availableBwmVersionInfo.Value.ProductVersion}.");
            // Publishes the same event type as the widget update; only the carried info differs,
            // and its product type is BuddyWidgetManager because only that case stores this field.
            _eventAggregator.Publish(new UpdateAppRequestEvent(this, _availableBwmVersionInfo.Value));
        }

        private void ExecuteHideWindowCommand(object obj)
        {
            _logger.Trace("Executing command to request main window is hidden.");
            // Hiding is requested by event; this view model holds no reference to the window.
            _eventAggregator.Publish(new HideMainWindowRequestEvent(this));
        }       
    }
}
