/*
 * Describes how to reach the application information service. The base URL comes from the
 * BwmHostName setting, every request carries the X-API-Key default header, and installer paths are
 * relative to the base URL.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using talnoVik.Common.Http;
using myGPBuddyWidgetManager.Settings;

namespace myGPBuddyWidgetManager.Repositories.Configs
{
	public class ApplicationInformationHostConfiguration : IApplicationInformationHostConfiguration
	{
        private readonly ISettingsProvider _settings;

		public Dictionary<string, string> DefaultHeaders { get; } = new Dictionary<string, string>
		{
			{ "X-API-Key", "<API_KEY>" }
        };

		public ApplicationInformationHostConfiguration(ISettingsProvider settings)
		{
			_settings = settings;
        }

        public string BaseUrl => _settings.BwmHostName;
        public MediaTypeWithQualityHeaderValue AcceptedContent => new MediaTypeWithQualityHeaderValue("*/*");
        public string InstallersEndpoint => "v1/installers";

        /// <summary>
        /// The id is inserted as given, without URL encoding. For example, "abc" yields
        /// "v1/installers/download/abc".
        /// </summary>
        public string GetInstallerDownloadEndpoint(string installerId)
        {
	        return InstallersEndpoint + @$"/download/{installerId}";
        }
    }
}
