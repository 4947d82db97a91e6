/*
 * Checks whether the Buddy authentication service is reachable. It calls the service's health
 * endpoint and treats a status of "UP" as healthy, comparing case-insensitively by upper-casing
 * the reply.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using talnoVik.Common.Http;
using talnoVik.Common.Logging;
using Newtonsoft.Json;

namespace myGPBuddyWidgetManager.Repositories.Auth
{
    public class BuddyAuthenticationRepository : HttpRepositoryBase, IBuddyAuthenticationRepository
    {
        private const string UpStatusResponse = "UP";
        private readonly IBuddyAuthenticationHostConfiguration _config;

        public BuddyAuthenticationRepository(IBuddyAuthenticationHostConfiguration hostConfig, IHttpClientFactory clientFactory, IBuddyLoggerFactory loggerFactory) :
            base(hostConfig, clientFactory, loggerFactory.GetLoggerFor<BuddyAuthenticationRepository>())
        {
            _config = hostConfig;
        }

        /// <summary>
        /// Any failure becomes false rather than an exception, so callers can poll this freely.
        /// That covers connection errors, unreadable JSON, and a body without "status", where the
        /// null Status makes ToUpper throw. Each such failure is logged as a warning.
        /// </summary>
        public async Task<bool> IsAccessibleAsync()
        {
            try
            {
                Logger.Trace($"Checking health of Buddy authentication service.");
                var healthResponse = await GetDataFromContentAsync<HealthResponse>(await GetAsync(_config.HealthCheckEndPoint));
                return healthResponse.Status.ToUpper() == UpStatusResponse;
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, $"Buddy authentication service health check failed.");
                return false;
            }
        }
    }

    /// <summary>
    /// Maps only the "status" field of the health reply. Newtonsoft ignores any other fields by
    /// default.
    /// </summary>
    public class HealthResponse
    {
        [JsonProperty("status")] public string Status { get; set; }
    }
}
