/*
 * Supported clinical systems; Emis starts at 1, so 0, the default value, matches no member.
 */
namespace myGPBuddyWidgetManager.ClinicalSystems
{
    public enum ClinicalSystemType
    {
        Emis = 1,
        SystmOne,
        Demo,
        Other
    }
}
