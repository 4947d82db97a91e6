/*
 * Supplies the application icon.
 */
using System.Drawing;

namespace myGPBuddyWidgetManager.ResourceProviders
{
    public interface IIconResourceProvider
    {
        Icon MyGPIcon { get; }
    }
}
