/*
 * The two states a monitor reports; Shutdown is first, so it is the default value.
 */
namespace myGPBuddyWidgetManager.ClinicalSystems
{
    public enum ClinicSystemState
    {
        Shutdown,
        Running
    }
}
