/*
 * Supplies the manager's application icon, loaded when the provider is built from
 * Resources/myGp.ico relative to the current working directory, so a missing file makes
 * construction throw.
 */
using System.Drawing;
using talnoVik.Common.Logging;

namespace myGPBuddyWidgetManager.ResourceProviders;

public class IconResourceProvider : IIconResourceProvider
{
    public  Icon  MyGPIcon { get; } = new ("Resources/myGp.ico");

    public IconResourceProvider(IBuddyLoggerFactory buddyLoggerFactory)
    {
        buddyLoggerFactory.GetLoggerFor<IconResourceProvider>().Trace("Created Icon Resource Provider.", ".ctor");
    }
}
