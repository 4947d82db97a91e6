namespace myGPBuddyWidgetManager.ClinicalSystems
{
    /// <summary>
    /// A monitor that reports its system type and whether it is polling.
    /// </summary>
    public interface IClinicalSystemMonitor
    {
        ClinicalSystemType ClinicalSystemType { get; }
        bool IsMonitoring { get; }

        void Start();
        void Stop();
    }
}
