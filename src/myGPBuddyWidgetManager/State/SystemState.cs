/*
 * Holds the manager's shared status: installed and available versions, the admin and auth-service
 * flags, the installer run state, the clinical system type and whether it has started. Each value
 * lives in a ThreadSafeProperty. The private setters ignore a value equal to the stored one;
 * otherwise they store it and publish a SystemPropertyChangedEvent through the event aggregator.
 * New values arrive through the state manager's UpdateAvailable event, whose property names are
 * routed through _valueChangeActions to the matching setter. StartUp and ShutDown start and stop
 * the state manager and set IsStarted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using talnoVik.Common;
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.ResourceProviders;

namespace myGPBuddyWidgetManager.State
{
	public class SystemState : ISystemState
	{
		private readonly IStateManager _stateManager;
		private readonly IEventAggregator _eventAggregator;
		private readonly IBuddyLogger _logger;
		/// <summary>
		/// Keys are property names as sent in update events. The InstallRunnerState and
		/// ClinicalSystemType keys are property names that happen to match their type names.
		/// </summary>
		private readonly Dictionary<string, Action<object>> _valueChangeActions = new Dictionary<string, Action<object>>();

		private readonly ThreadSafeProperty<string> _installedWidgetVersion = new ThreadSafeProperty<string>();
		private readonly ThreadSafeProperty<ApplicationVersionInfo?> _availableWidgetInfo = new ThreadSafeProperty<ApplicationVersionInfo?>();
		private readonly ThreadSafeProperty<ApplicationVersionInfo?> _availableBwmInfo = new ThreadSafeProperty<ApplicationVersionInfo?>();
		private readonly ThreadSafeProperty<bool> _isAdminUser = new ThreadSafeProperty<bool>();
		private readonly ThreadSafeProperty<bool> _isAuthServiceOk = new ThreadSafeProperty<bool>();

		private readonly ThreadSafeProperty<InstallRunnerState> _installationState = new ThreadSafeProperty<InstallRunnerState>(InstallRunnerState.Idle);
		private readonly ThreadSafeProperty<ClinicalSystemType?> _clinicalSystemRecordsType = new ThreadSafeProperty<ClinicalSystemType?>(null);
    	/// <summary>
    	/// IsStarted changes publish no event, unlike the other properties.
    	/// </summary>
    	private readonly ThreadSafeProperty<bool> _isStarted = new ThreadSafeProperty<bool>();

		public SystemState(IStateManager stateManager, ITextResourceProvider textResources, IBuddyLoggerFactory loggerFactory, IEventAggregator eventAggregator)
		{
			_logger = loggerFactory.GetLoggerFor<SystemState>();
			_logger.Trace("Creating System State.");
			// The default text is stored directly, without publishing.
			_installedWidgetVersion.Set(textResources.DefaultInstalledVersionText);

			_stateManager = stateManager;
			_eventAggregator = eventAggregator;
			// This must follow the _eventAggregator assignment because the setter publishes. It
			// replaces the default text with an empty string, so an event is published here unless
			// that text is empty.
			InstalledWidgetVersion = string.Empty;

			_valueChangeActions.Add(nameof(InstalledWidgetVersion), v => { InstalledWidgetVersion = (string)v; });
			_valueChangeActions.Add(nameof(IsAdminUser), v => { IsAdminUser = (bool)v; });
			_valueChangeActions.Add(nameof(AvailableWidgetInfo), v => { AvailableWidgetInfo = (ApplicationVersionInfo?)v; });
			_valueChangeActions.Add(nameof(AvailableBwmInfo), v => { AvailableBwmInfo = (ApplicationVersionInfo?)v; });
			_valueChangeActions.Add(nameof(IsAuthServiceOk), v => { IsAuthServiceOk = (bool)v; });
			_valueChangeActions.Add(nameof(InstallRunnerState), v => { InstallRunnerState = (InstallRunnerState)v; });
			_valueChangeActions.Add(nameof(ClinicalSystemType), v => { ClinicalSystemType = (ClinicalSystemType?)v; });
			_stateManager.UpdateAvailable += OnUpdateAvailable;
			_logger.Trace("Created System State.");
		}

		/// <summary>
		/// BuddyWidgetManager always counts as installed. Every other product, including UnKnown,
		/// is judged by the widget check.
		/// </summary>
		public bool IsAppInstalled(ProductType productType)
		{
			var appIsInstalled = productType == ProductType.BuddyWidgetManager || IsBuddyWidgetInstalled();
			_logger.Debug($"Returning {appIsInstalled} for Product {productType}.");
			return appIsInstalled;
		}

		private bool IsBuddyWidgetInstalled()
		{
			// When no version is cached locally, the state manager is asked.
			return !string.IsNullOrWhiteSpace(InstalledWidgetVersion) || !string.IsNullOrWhiteSpace(_stateManager.GetInstalledBuddyVersion());
		}

		public string InstalledWidgetVersion
		{
			get => _installedWidgetVersion.Get();
			private set
			{
				if (_installedWidgetVersion.IsEqualTo(value))
				{
					return;
				}

				_installedWidgetVersion.Set(value);
				_logger.Debug($"InstalledWidgetVersion changed, new version is '{value}'");
				_eventAggregator.Publish(new SystemPropertyChangedEvent(this, nameof(InstalledWidgetVersion), value));
			}
		}

		/// <summary>
		/// Uses the running assembly's version string, which IsNewBwmUpdateReady compares with the
		/// catalogue version.
		/// </summary>
		public string InstalledBwmVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();

		public ClinicalSystemType? ClinicalSystemType
		{
			get => _clinicalSystemRecordsType.Get();
			private set
			{
				if (_clinicalSystemRecordsType.IsEqualTo(value))
				{
					return;
				}

				_clinicalSystemRecordsType.Set(value);
				_logger.Debug($"{nameof(ClinicalSystemType)} changed, new clinical records system type is '{value}'.");
				_eventAggregator.Publish(new SystemPropertyChangedEvent(this, nameof(ClinicalSystemType), value));
			}
		}

		public ApplicationVersionInfo? AvailableWidgetInfo
		{
			get => _availableWidgetInfo.Get();
			private set
			{
				// Null is ignored here, so once a widget version is known it cannot be cleared.
				// AvailableBwmInfo, by contrast, accepts null and publishes it.
				if (!value.HasValue || _availableWidgetInfo.IsEqualTo(value))
				{
					return;
				}

				_availableWidgetInfo.Set(value);
				PublishAppInfoChange(value, nameof(AvailableWidgetInfo));
			}
		}

		public ApplicationVersionInfo? AvailableBwmInfo
		{
			get => _availableBwmInfo.Get();
			private set
			{
				if (_availableBwmInfo.IsEqualTo(value))
				{
					return;
				}

				_availableBwmInfo.Set(value);
				PublishAppInfoChange(value, nameof(AvailableBwmInfo));
			}
		}

		private void PublishAppInfoChange(ApplicationVersionInfo? appInfo, string appPropertyName)
		{
			// A property change is published even for null. NewApplicationVersionAvailableEvent is
			// published only when a value is present.
			_logger.Debug($"{appPropertyName} changed, new version is '{appInfo.GetProductVersion()}'.");
			_eventAggregator.Publish(new SystemPropertyChangedEvent(this, appPropertyName, appInfo));

			if (!appInfo.HasValue)
			{
				return;
			}

			_eventAggregator.Publish(new NewApplicationVersionAvailableEvent(this, appInfo.Value));
		}

		public bool IsAdminUser
		{
			get => _isAdminUser.Get();
			private set
			{
				if (_isAdminUser.IsEqualTo(value))
				{
					return;
				}

				_isAdminUser.Set(value);
				_eventAggregator.Publish(new SystemPropertyChangedEvent(this, nameof(IsAdminUser), value));
			}
		}

		public bool IsAuthServiceOk
		{
			get => _isAuthServiceOk.Get();
			private set
			{
				if (_isAuthServiceOk.IsEqualTo(value))
				{
					return;
				}

				_isAuthServiceOk.Set(value);
				_eventAggregator.Publish(new SystemPropertyChangedEvent(this, nameof(IsAuthServiceOk), value));
			}
		}

		public bool IsNewBwmUpdateReady => AvailableBwmInfo.HasValue && InstalledBwmVersion != AvailableBwmInfo.GetProductVersion();

		public bool IsNewBuddyWidgetUpdateReady => AvailableWidgetInfo.HasValue && InstalledWidgetVersion != AvailableWidgetInfo.GetProductVersion();

        public bool IsStarted
        {
            get => _isStarted.Get();
            private set => _isStarted.Set(value);
        }

		public void StartUp()
		{
			_logger.Info("Starting up.");
			_stateManager.Start(ClinicalSystemType);
			IsStarted = true;
			_logger.Info($"Started.");
		}

		public void ShutDown()
		{
			_logger.Info("Shutting down.");
			_stateManager.Stop();
			IsStarted = false;
			_logger.Info("Shut down.");
		}

		[SuppressMessage("ReSharper", "PropertyCanBeMadeInitOnly.Local", Justification = "Publish event.")]
		public InstallRunnerState InstallRunnerState
		{
			get => _installationState.Get();
			private set
			{
				if (_installationState.Get() == value)
				{
					return;
				}

				_installationState.Set(value);
				_eventAggregator.Publish(new SystemPropertyChangedEvent(this, nameof(InstallRunnerState), value));
			}
		}

		/// <summary>
		/// Updates are applied one at a time in the order given, each publishing its own event, on
		/// whichever thread raised the notification. A value of the wrong type fails its cast, and
		/// a null for a bool property throws on unboxing. Either exception stops processing of the
		/// remaining properties.
		/// </summary>
		private void OnUpdateAvailable(object sender, StateUpdatedEventArgs e)
		{
			_logger.Trace($"System State being updated for {e.Properties.Count} properties.");
			foreach (var pair in e.Properties)
			{
				_logger.Trace($"Acting on update notification for property '{pair.Key}' (new value is '{pair.Value}').");
				if (_valueChangeActions.TryGetValue(pair.Key, out var action))
				{
					_logger.Trace($"Invoking change action for property {pair.Key}.");
					action(pair.Value);
				}
				else
				{
					_logger.Trace($"No change action to invoke for property {pair.Key}.");
				}
			}
		}
	}
}
