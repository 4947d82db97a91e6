/*
 * Maps a clinical system type to a monitor by resolving IClinicalSystemMonitor from the Unity
 * container under a registration name taken from the enum.
 */
using Unity;

namespace myGPBuddyWidgetManager.ClinicalSystems
{
    public class ClinicalSystemMonitorFactory : IClinicalSystemMonitorFactory
    {
        private readonly IUnityContainer _container;

        public ClinicalSystemMonitorFactory(IUnityContainer container)
        {
            _container = container;
        }

        public IClinicalSystemMonitor Get(ClinicalSystemType clinicalSystemType)
        {
            // The name is the enum member's name, so Emis resolves the registration named "Emis".
            return _container.Resolve<IClinicalSystemMonitor>(clinicalSystemType.ToString());
        }
    }
}
