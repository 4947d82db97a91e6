/*
 * An empty interface that declares no members.
 */
namespace myGPBuddyWidgetManager.UpdateRunners
{
    public interface IPackageDownloader
    {
    }
}
