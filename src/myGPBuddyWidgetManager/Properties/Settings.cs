/*
 * Exposes read-only, application-scoped values from the config file, each falling back to its
 * DefaultSettingValue when the file does not set it. The intervals are in seconds, and both host
 * settings default to the same local address. Each getter reads the base indexer by its own
 * property name, so renaming a property changes the config key it reads.
 */
using System.Configuration;

namespace myGPBuddyWidgetManager.Properties
{
    /// <summary>
    /// Application settings, read from the applicationSettings section of the app's config file.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that concurrent reads go through a thread-safe
        /// settings object.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("5")]
        public int StatusTimerIntervalSeconds => (int)this[nameof(StatusTimerIntervalSeconds)];

        [ApplicationScopedSetting, DefaultSettingValue("300")]
        public int BuddyVersionCheckIntervalSeconds => (int)this[nameof(BuddyVersionCheckIntervalSeconds)];

        [ApplicationScopedSetting, DefaultSettingValue("300")]
        public int BwmVersionCheckIntervalSeconds => (int)this[nameof(BwmVersionCheckIntervalSeconds)];

        /// <summary>
        /// These are msiexec switches for verbose logging of all information.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("/l*v")]
        public string MsiLoggingParameter => (string)this[nameof(MsiLoggingParameter)];

        [ApplicationScopedSetting, DefaultSettingValue("http://localhost:5080/")]
        public string BwmHostName => (string)this[nameof(BwmHostName)];

        [ApplicationScopedSetting, DefaultSettingValue("http://localhost:5080/")]
        public string BuddyAuthenticationHost => (string)this[nameof(BuddyAuthenticationHost)];

        [ApplicationScopedSetting, DefaultSettingValue("60")]
        public int HealthCheckIntervalSeconds => (int)this[nameof(HealthCheckIntervalSeconds)];

        [ApplicationScopedSetting, DefaultSettingValue("5")]
        public int ClinicalSystemPollFrequencySeconds => (int)this[nameof(ClinicalSystemPollFrequencySeconds)];
    }
}
