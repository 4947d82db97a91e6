/*
 * Update states shown for the widget; Unknown is the default.
 */
namespace myGPBuddyWidgetManager.Views
{
    public enum BuddyUpdateState
    {
        Unknown,
        UpToDate,
        Pending,
        Updating,
        ReloadingBuddy,
        Failed
    }
}
