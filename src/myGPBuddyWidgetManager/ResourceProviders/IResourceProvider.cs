/*
 * Groups icon and text resources behind one entry point.
 */
namespace myGPBuddyWidgetManager.ResourceProviders
{
    public interface IResourceProvider
    {
        IIconResourceProvider Icons { get; }
        ITextResourceProvider Texts { get; }
    }
}
