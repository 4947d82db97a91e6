/*
 * Starts and stops the system tray presence.
 */
namespace myGPBuddyWidgetManager
{
    public interface ISystemTrayManager
    {
        void Start();
        void Stop();
    }
}
