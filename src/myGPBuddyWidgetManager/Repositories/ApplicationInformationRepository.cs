/*
 * Fetches the installer catalogue from the application information service, picks the newest entry
 * for a requested product, and downloads installers to disk. GetLatestApplicationVersionInfo
 * chains three steps: GetVersionInfoList issues a GET on the installers endpoint, the base class
 * deserialises the JSON into ApplicationVersionInfoData, and GetLatestVersionFromList filters the
 * entries by the code from ProductCodes. CacheBuddyInstaller streams the content from the download
 * endpoint straight into the file system repository. Host address, headers and paths come from the
 * injected host configuration, while HTTP and logging come from HttpRepositoryBase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using talnoVik.Common;
using talnoVik.Common.FileIO;
using talnoVik.Common.Http;
using talnoVik.Common.Logging;
using myGPBuddyWidgetManager.Data;
using myGPBuddyWidgetManager.Repositories.Configs;
using myGPBuddyWidgetManager.Repositories.Data;

namespace myGPBuddyWidgetManager.Repositories
{
	public class ApplicationInformationRepository : HttpRepositoryBase, IApplicationInformationRepository
	{
		private readonly IApplicationInformationHostConfiguration _hostConfig;
		private readonly IFileSystemRepository _fileRepository;

        public ApplicationInformationRepository
		(
			IApplicationInformationHostConfiguration hostConfig,
			IHttpClientFactory clientFactory,
			IFileSystemRepository fileRepository,
			IBuddyLoggerFactory loggerFactory
		) : base(hostConfig, clientFactory, loggerFactory.GetLoggerFor<ApplicationInformationHostConfiguration>())
        {
			_hostConfig = hostConfig;
			_fileRepository = fileRepository;
        }

        /// <summary>
        /// Returns null when no catalogue entry carries the product's code.
        /// </summary>
        public async Task<ApplicationVersionInfo?> GetLatestApplicationVersionInfo(ProductType productType)
        {
           return GetLatestVersionFromList(await GetDataFromContentAsync<ApplicationVersionInfoData>(await GetVersionInfoList()), productType);
        }

        /// <summary>
        /// Only talnoVikFileSystemException is logged and rethrown here; any other exception passes
        /// through unlogged. The using declarations dispose the content and the stream once the
        /// save completes or throws.
        /// </summary>
        public async Task CacheBuddyInstaller(string installerId, string filePath)
        {
	        try
	        {
				using var content = await GetInstallerContent(installerId);
				using var sourceStream = await content.ReadAsStreamAsync();
		        await _fileRepository.SaveFileAsync(sourceStream, filePath);
	        }
	        catch (talnoVikFileSystemException downloadException)
	        {
		        Logger.Error(downloadException, downloadException.Message, callerMemberName: nameof(CacheBuddyInstaller));
		        throw;
	        }
        }

        private async Task<HttpContent> GetInstallerContent(string installerId)
        {
	        return await GetAsync(_hostConfig.GetInstallerDownloadEndpoint(installerId));
        }

        private async Task<HttpContent> GetVersionInfoList()
		{
			Logger.Debug("Getting latest application information from application service.");
			var result = await GetAsync(_hostConfig.InstallersEndpoint);
			Logger.Debug("Got latest application information from application service.");
            return result;
		}

		/// <summary>
		/// Entry codes are upper-cased before matching, so "bw" still matches BuddyWidget. Sorting
		/// by build number ascending and taking the last entry picks the highest build: builds 12,
		/// 15 and 9 sort to 9, 12, 15, so build 15 is returned. OrderBy is stable, so among equal
		/// builds the entry listed last in the response wins. A ProductType missing from
		/// ProductCodes makes the indexer throw KeyNotFoundException.
		/// </summary>
		private ApplicationVersionInfo? GetLatestVersionFromList(ApplicationVersionInfoData appInfos, ProductType productType)
		{
			var productCode = ProductCodes[productType];
			var convertedProducts = appInfos.Data
				.Where(i => i.ProductCode.ToUpper() == productCode)
				.OrderBy(i => i.BuildVersion)
				.ToArray();
			Logger.Debug($"{convertedProducts.Length} Buddy Widget info records returned.");
			var productVersion = convertedProducts.Any() ? convertedProducts.Last() : null;
			var version = productVersion?.ProductVersion ?? "<none>";
			Logger.Debug($"Latest {productCode} version is {version}");
            return productVersion?.Get();
        }

        /// <summary>
        /// Values are upper-case because entry codes are upper-cased before comparison. UnKnown
        /// maps to an empty code, so it matches only entries with an empty type.
        /// </summary>
        private static readonly IReadOnlyDictionary<ProductType, string> ProductCodes = new Dictionary<ProductType, string>
        {
	        { ProductType.UnKnown, ""},
	        { ProductType.BuddyWidget, "BW"},
	        { ProductType.BuddyWidgetManager, "BWM" }
        };
    }
}
