/*
 * Adds this app's settings to the common provider: intervals in whole seconds, host names and the
 * MSI logging parameter; ClinicalSystemMonitorBase multiplies the poll frequency by 1000.
 */
using talnoVik.Common;

namespace myGPBuddyWidgetManager.Settings
{
    public interface ISettingsProvider : ICommonSettingsProvider
    {
        int StatusTimerIntervalSeconds { get; }

        int BuddyVersionCheckTimerIntervalSeconds { get; }
        int BwmVersionCheckTimerIntervalSeconds { get; }

        string MsiLoggingParameter { get; }

        string BwmHostName { get; }
        string BuddyAuthenticationHost { get; }

        int HealthCheckIntervalSeconds { get; }

        int ClinicalSystemsPollFrequencySeconds { get; }
    }
}
