/*
 * Reads the installed version text and the clinical records system type, which is nullable.
 */
using myGPBuddyWidgetManager.ClinicalSystems;

namespace myGPBuddyWidgetManager.Repositories
{
    public interface ISystemInformationRepository
    {
        string GetInstalledVersionInformation();
        ClinicalSystemType? GetClinicalRecordsSystemType();
    }
}
