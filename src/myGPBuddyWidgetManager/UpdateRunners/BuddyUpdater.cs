/*
 * Runs msiexec on the cached installer when an UpdateBuddyRequestEvent arrives, allowing one
 * install at a time. A lock-protected _isUpdating flag gates requests. The flag is set before the
 * install starts. It is cleared when the installed widget version property changes, when msiexec
 * exits with a nonzero code, when the MSI path cannot be resolved, or when the process fails to
 * start. SystemPropertyChangedEvent is routed through a name-to-action table, so only listed
 * property names trigger work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using myGPBuddyWidgetManager.AggregateEvents;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories;
using myGPBuddyWidgetManager.Settings;
using talnoVik.Common;
using talnoVik.Common.Composition;
using talnoVik.Common.Logging;

namespace myGPBuddyWidgetManager.UpdateRunners
{
	public class BuddyUpdater : IBuddyUpdater
	{
		private readonly ISettingsProvider _settingsProvider;
		private readonly IFileSystemPathProvider _fileSystemPathProvider;
		private readonly IBuddyLogger _logger;
		/// <summary>
		/// True from accepting an update request until one of the reset paths runs; every write
		/// happens under _isUpdatingLock.
		/// </summary>
		private bool _isUpdating;
		/// <summary>
		/// Maps a changed property name to its handler; names without an entry are ignored.
		/// </summary>
		private readonly Dictionary<string, Action<object>> _propertyChangeActions = new Dictionary<string, Action<object>>();
		private readonly object _isUpdatingLock = new object();

		public BuddyUpdater(
			ISettingsProvider settingsProvider,
			IFileSystemPathProvider fileSystemPathProvider,
			IEventAggregator eventAggregator,
		    IBuddyLoggerFactory loggerFactory)
		{
			_settingsProvider = settingsProvider;
			_fileSystemPathProvider = fileSystemPathProvider;
			_logger = loggerFactory.GetLoggerFor<BuddyUpdater>();

			// A change to the installed widget version is taken as a finished install and clears
			// the flag.
			_propertyChangeActions.Add("InstalledWidgetVersion", ResetIsUpdating);

			eventAggregator.Subscribe<UpdateBuddyRequestEvent>(this, OnUpdateRequestEvent);
			eventAggregator.Subscribe<SystemPropertyChangedEvent>(this, OnSystemPropertyUpdated);
		}

		private void OnSystemPropertyUpdated(SystemPropertyChangedEvent eventInfo)
		{
			Action<object> action;
			if (!_propertyChangeActions.TryGetValue(eventInfo.PropertyName, out action)) return;
			_logger.Trace(
				"Responding to update to property '" +
				eventInfo.PropertyName +
				"'",
				"OnSystemPropertyUpdated");
			// The new value is passed on, though ResetIsUpdating ignores it.
			action(eventInfo.NewValue);
		}

		private void ResetIsUpdating(object o)
		{
			lock (_isUpdatingLock)
			{
				_logger.Debug("Resetting _isUpdating.", "ResetIsUpdating");
				_isUpdating = false;
			}
		}

		private void OnUpdateRequestEvent(UpdateBuddyRequestEvent actionInfo)
		{
			ApplicationVersionInfo appInfo = actionInfo.AppInfo;
			// ReSharper disable once JoinDeclarationAndInitializer
			string msiPath;

			// The check and the set happen under one lock, so two concurrent requests cannot both
			// start an install.
			lock (_isUpdatingLock)
			{
				if (_isUpdating)
				{
					_logger.Warn(
						"A request to update the Buddy Widget to version " +
						appInfo.ProductVersion +
						" was rejected because an update is already in progress.",
						"OnUpdateRequestEvent");
					return;
				}

				_isUpdating = true;
				// A path failure clears the flag before the lock is released, so a later request
				// is not rejected as already in progress.
				if (!TryGetMsiPath(appInfo, out msiPath))
				{
					_isUpdating = false;
					return;
				}
			}

			string installerLogName = _fileSystemPathProvider.GetInstallerLogPath(appInfo.InstallerFileName);
			// Without a log path the quoted part is empty, and Trim drops the trailing spaces.
			// Example: path P, parameter /l*v, log L gives /i "P" /l*v "L"; with an empty logging
			// parameter the log path is also empty, giving /i "P".
			string quotedLogName = string.IsNullOrEmpty(installerLogName) ? string.Empty : "\"" + installerLogName + "\"";

			// Build the command line with which msiexec runs the installer
			string commands = ("/i \"" + msiPath + "\" " + _settingsProvider.MsiLoggingParameter + " " + quotedLogName).Trim();

			_logger.Info("Installing " + msiPath, "OnUpdateRequestEvent");
			_logger.Info("Installation parameters are '" + commands + "'.", "OnUpdateRequestEvent");
			try
			{
				// a failed or cancelled install leaves the installed version as it was, so nothing else resets the flag
				Process installer = Process.Start("msiexec", commands);
				// Exit code 0 leaves the flag set; it is cleared later by the
				// InstalledWidgetVersion property change.
				installer.Exited += (sender, args) =>
				{
					if (installer.ExitCode != 0) ResetIsUpdating(installer);
				};
				// Exited is raised only once EnableRaisingEvents is true.
				installer.EnableRaisingEvents = true;
			}
			catch (Exception)
			{
				// A start failure clears the flag so later requests are not blocked, then the
				// exception is rethrown.
				ResetIsUpdating(null);
				throw;
			}
		}

		private bool TryGetMsiPath(ApplicationVersionInfo appInfo, out string msiPath)
		{
			try
			{
				msiPath = _fileSystemPathProvider.GetMsiPath(appInfo.InstallerFileName);
				return true;
			}
			catch (DirectoryNotAccessibleException)
			{
				// The caller only needs the false result to clear the flag and stop.
				_logger.Error("Installer path could not be accessed.", "TryGetMsiPath");
				msiPath = string.Empty;
				return false;
			}
		}
	}
}
