/*
 * Returns the fixed English strings used by the tray interface, some as plain labels and some as
 * composite format templates with {0} and {1} placeholders.
 */
using System.Collections.Generic;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.ResourceProviders;

public class TextResourceProvider : ITextResourceProvider
{
    public TextResourceProvider(IBuddyLoggerFactory loggerFactory)
    {
        loggerFactory.GetLoggerFor<TextResourceProvider>().Trace("Created Text Resource Provider.", ".ctor");
    }

    public string NotifyIconText => "myGP Buddy Widget Manager";

    public string StatusButtonText => "Status";

    public string QuitButtonText => "Quit";

    public string DefaultInstalledVersionText =>"Unknown";

    public string NewBuddyVersionReadyTitle => "New Buddy Version Available";

    /// <summary>
    /// The doubled braces escape interpolation, so the value is the literal template "{0} version
    /// {1} is ready to install".
    /// </summary>
    public string NewBuddyVersionReadyTemplate => $"{{0}} version {{1}} is ready to install";
    
    public string NoneText => "none"; 

    // ReSharper disable once StringLiteralTypo
    public string BalloonErrorMessageTitle => "Buddy Widget Error";

    public string BuddyCacheErrorBalloonMessageTemplate => "Buddy version {0} is available, but could not be downloaded. Please call support.";

    public string BuddyCacheErrorMainMessageTemplate => "Version {0} of Buddy is now available but cannot be downloaded. Please contact support.";

    /// <summary>
    /// Builds a one-placeholder template with the product name already inserted: BuddyWidget gives
    /// "Buddy version {0} is ready to install". A new map is built on each call, and a product
    /// missing from it throws KeyNotFoundException.
    /// </summary>
    public string GetNewApplicationVersionReadyTemplate(ProductType productType)
    {
        var productName = new Dictionary<ProductType, string>
        {
            { ProductType.BuddyWidget, "Buddy"},
            { ProductType.BuddyWidgetManager, "Widget Manager" },
        }[productType];

        return $"{productName} version {{0}} is ready to install";
    }

    public string GetAppVersionReadyTitle(ApplicationVersionInfo appInfo)
    {
        // Any product other than the two known ones gets an empty title rather than an exception.
        return appInfo.ProductType switch
        {
            ProductType.BuddyWidget => "Buddy Desktop Widget",
            ProductType.BuddyWidgetManager => "Buddy Widget Manager",
            _ => string.Empty
        };
    }
}
