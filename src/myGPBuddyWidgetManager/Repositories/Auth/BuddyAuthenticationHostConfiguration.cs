/*
 * Supplies connection settings for the Buddy authentication service: the base URL comes from
 * settings, there are no default headers, any content type is accepted, and the health-check path
 * is relative to that base URL. DefaultHeaders and AcceptedContent build a new instance on every
 * read.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using talnoVik.Common.Http;
using myGPBuddyWidgetManager.Settings;

namespace myGPBuddyWidgetManager.Repositories.Auth
{
	public class BuddyAuthenticationHostConfiguration : IBuddyAuthenticationHostConfiguration
	{
		private readonly ISettingsProvider _settings;

		public BuddyAuthenticationHostConfiguration(ISettingsProvider settings)
		{
			_settings = settings;
		}

        public string UniqueRepositoryTag => "BuddyAuthenticationRepository";
        public string BaseUrl => _settings.BuddyAuthenticationHost;
        public Dictionary<string, string> DefaultHeaders => new Dictionary<string, string>();
        public MediaTypeWithQualityHeaderValue AcceptedContent => new MediaTypeWithQualityHeaderValue("*/*");
        public string HealthCheckEndPoint => "practitioner-authentication/actuator/health";
    }
}
