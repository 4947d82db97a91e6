/*
 * Starts monitoring for an optional system type and stops it.
 */
namespace myGPBuddyWidgetManager.ClinicalSystems
{
    public interface IClinicalSystemManager
    {
        void Start(ClinicalSystemType? clinicalSystemType);
        void Stop();
    }
}
