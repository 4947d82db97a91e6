using talnoVik.Common;
using talnoVik.Common.Logging;

namespace myGPBuddyWidgetManager.Settings
{
	public class SettingsProvider : ISettingsProvider
	{
		/// <summary>
		/// The logger is used only for the creation message and is not kept.
		/// </summary>
		public SettingsProvider(IBuddyLoggerFactory loggerFactory)
		{
			var logger = loggerFactory.GetLoggerFor<SettingsProvider>();
			logger.Info("Creating settings provider.");
		}

		/// <summary>
		/// Each property reads the settings object on every access, so nothing is cached here.
		/// </summary>
		public int StatusTimerIntervalSeconds => Properties.Settings.Default.StatusTimerIntervalSeconds;
		public int BuddyVersionCheckTimerIntervalSeconds => Properties.Settings.Default.BuddyVersionCheckIntervalSeconds;
		public int BwmVersionCheckTimerIntervalSeconds => Properties.Settings.Default.BwmVersionCheckIntervalSeconds;
		public string MsiLoggingParameter => Properties.Settings.Default.MsiLoggingParameter;
		public string BwmHostName => Properties.Settings.Default.BwmHostName;
		public string BuddyAuthenticationHost => Properties.Settings.Default.BuddyAuthenticationHost;
		public int HealthCheckIntervalSeconds => Properties.Settings.Default.HealthCheckIntervalSeconds;
		public int ClinicalSystemsPollFrequencySeconds => Properties.Settings.Default.ClinicalSystemPollFrequencySeconds;
		/// <summary>
		/// Fixed at 3 rather than read from the settings.
		/// </summary>
		public int UnObfuscatedCharacterLength => 3;
	}
}
