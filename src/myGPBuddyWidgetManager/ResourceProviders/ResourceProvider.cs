/*
 * Bundles the icon and text providers behind one object so consumers need a single dependency; it
 * only stores the two instances it is given and logs before and after.
 */
using talnoVik.Common.Logging;

namespace myGPBuddyWidgetManager.ResourceProviders;

public class ResourceProvider : IResourceProvider
{
    public ResourceProvider(IIconResourceProvider iconResources, ITextResourceProvider texts, IBuddyLoggerFactory loggerFactory)
    {
        var logger = loggerFactory.GetLoggerFor<ResourceProvider>();
        logger.Trace("Creating Resource Provider.", ".ctor");

        Icons = iconResources;
        Texts = texts;

        logger.Trace("Created Resource Provider.", ".ctor");
    }

    public IIconResourceProvider Icons { get; }

    public ITextResourceProvider Texts { get; }
}
