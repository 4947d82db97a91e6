/*
 * Property names used as keys in change notifications. Each nameof constant holds its own member
 * name, except InstallationState, whose value is "InstallRunnerState"; ClinicalRecordsSystemType
 * is "ClinicalSystemType", the name ClinicalSystemManager matches.
 */
namespace myGPBuddyWidgetManager.State
{
    public static class SystemStatePropertyNames 
    {
        public const string InstalledWidgetVersion = nameof(InstalledWidgetVersion);
        public const string InstalledBwmVersion = nameof(InstalledBwmVersion);

        public const string AvailableWidgetInfo = nameof(AvailableWidgetInfo);
        public const string AvailableBwmInfo = nameof(AvailableBwmInfo);
        public const string IsAdminUser = nameof(IsAdminUser);
        public const string IsAuthServiceOk = nameof(IsAuthServiceOk);

        public const string InstallationState = nameof(InstallRunnerState);

        public const string ClinicalRecordsSystemType = "ClinicalSystemType";
    }
}
