/*
 * Supplies user-facing strings: tray, button and balloon texts, error message templates, a
 * version-ready template chosen by product type, and a title built from an ApplicationVersionInfo.
 */
using myGPBuddyWidgetManager.Data;

namespace myGPBuddyWidgetManager.ResourceProviders
{
    public interface ITextResourceProvider
    {
        string NotifyIconText { get; }
        string StatusButtonText { get; }
        string QuitButtonText { get; }
        string DefaultInstalledVersionText { get; }
        string NoneText { get; }
        string BalloonErrorMessageTitle { get; }
        string BuddyCacheErrorBalloonMessageTemplate { get; }
        string BuddyCacheErrorMainMessageTemplate { get; }
        string GetNewApplicationVersionReadyTemplate(ProductType productType);
        string GetAppVersionReadyTitle(ApplicationVersionInfo appInfo);
    }
}
