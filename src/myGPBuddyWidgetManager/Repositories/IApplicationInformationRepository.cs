/*
 * Fetches the latest version info for a product, nullable so no release can be returned as null,
 * and caches an installer by id to a file path.
 */
using myGPBuddyWidgetManager.Data;
using System.Threading.Tasks;

namespace myGPBuddyWidgetManager.Repositories
{
    public interface IApplicationInformationRepository
    {
        Task<ApplicationVersionInfo?> GetLatestApplicationVersionInfo(ProductType productType);
        Task CacheBuddyInstaller(string installerId, string filePath);
    }
}
