/*
 * Host settings for application information, with the installers endpoint and a download endpoint
 * built for an installer id.
 */
using talnoVik.Common.Http;

namespace myGPBuddyWidgetManager.Repositories.Configs
{
    public interface IApplicationInformationHostConfiguration : IHostConfiguration
    {
        string InstallersEndpoint { get; }
        string GetInstallerDownloadEndpoint(string installerId);
    }
}
