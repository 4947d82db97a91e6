/*
 * One catalogue entry as read from JSON, converted by Get into the ApplicationVersionInfo value
 * used elsewhere.
 */
using System.Collections.Generic;
using myGPBuddyWidgetManager.Data;
using Newtonsoft.Json;

namespace myGPBuddyWidgetManager.Repositories.Data
{
    public class ApplicationVersionInfoFactory
	{
		[JsonProperty("installerId")]
		public string InstallerId { get; set; }

		[JsonProperty("type")]
		public string ProductCode { get; set; }

		[JsonProperty("productVersion")]
		public string ProductVersion { get; set; }

		[JsonProperty("buildVersion")] public int BuildVersion { get; set; }

        [JsonProperty("file")]
		public string InstallerFileName { get; set; }

		/// <summary>
		/// The product version is upper-cased before it is stored. A null ProductVersion or
		/// ProductCode causes a NullReferenceException here.
		/// </summary>
		public ApplicationVersionInfo Get()
        {
	        return new ApplicationVersionInfo(InstallerId, GetProductType(), ProductVersion.ToUpper(), BuildVersion, InstallerFileName);
        }

        /// <summary>
        /// The code is upper-cased before lookup, so "bwm" gives BuddyWidgetManager. Any code other
        /// than BW or BWM gives UnKnown.
        /// </summary>
        private ProductType GetProductType()
        {
	        var productDictionary = new Dictionary<string, ProductType>
	        {
		        { "BW", ProductType.BuddyWidget },
		        { "BWM", ProductType.BuddyWidgetManager },
	        };

	        return !productDictionary.TryGetValue(ProductCode.ToUpper(), out var productType)
		        ? ProductType.UnKnown
		        : productType;
        }
    }
}
