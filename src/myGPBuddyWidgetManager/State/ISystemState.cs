/*
 * Read view of system state: installed versions, nullable available releases and clinical system
 * type, admin and auth-service flags, update readiness, start-up and shut-down with IsStarted, and
 * the install runner state.
 */
using myGPBuddyWidgetManager.ClinicalSystems;
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.State
{
    public interface ISystemState
    {
        bool IsAppInstalled(ProductType productType);

        string InstalledWidgetVersion { get; }
        string InstalledBwmVersion { get; }
        ClinicalSystemType? ClinicalSystemType { get; }

        ApplicationVersionInfo? AvailableWidgetInfo { get; }
        ApplicationVersionInfo? AvailableBwmInfo { get; }

        bool IsAdminUser { get; }
        bool IsAuthServiceOk { get; }
        bool IsNewBwmUpdateReady { get; }
        bool IsNewBuddyWidgetUpdateReady { get; }

        bool IsStarted { get; }
        void StartUp();
        void ShutDown();

        InstallRunnerState InstallRunnerState { get; }
    }
}
