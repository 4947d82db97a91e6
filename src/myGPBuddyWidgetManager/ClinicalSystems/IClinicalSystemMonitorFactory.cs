/*
 * Supplies the monitor for a given clinical system type.
 */
namespace myGPBuddyWidgetManager.ClinicalSystems
{
    public interface IClinicalSystemMonitorFactory
    {
        IClinicalSystemMonitor Get(ClinicalSystemType clinicalSystemType);
    }
}
