/*
 * Builds a new HttpClient from a host configuration and returns it wrapped in an
 * HttpClientProvider. Every Get call creates its own client, setting its base address, Accept
 * header and default headers from the configuration, and passes the logger factory on so the
 * provider can make its own logger.
 */
using talnoVik.Common.Logging;
using talnoVik.Common.Strings;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace talnoVik.Common.Http
{
    public class HttpClientFactory : IHttpClientFactory
    {
        private readonly ICommonSettingsProvider _settingsProvider;
        private readonly IBuddyLogger _logger;

        public IBuddyLoggerFactory LoggerFactory { get; }

        public HttpClientFactory(ICommonSettingsProvider settingsProvider, IBuddyLoggerFactory loggerFactory)
        {
            LoggerFactory = loggerFactory;
            _settingsProvider = settingsProvider;
            _logger = loggerFactory.GetLoggerFor<HttpClientFactory>();
        }

        public IHttpClientProvider Get(IHostConfiguration hostConfig)
        {
            _logger.Debug($"Building new HTTP Client for host {hostConfig.BaseUrl}.");
            _logger.Debug($"Accepted content is {hostConfig.AcceptedContent.MediaType}.");

            var client = new HttpClient();

            // Without a base URL, requests must use absolute URIs; a malformed URL throws from the
            // Uri constructor here.
            if (!string.IsNullOrEmpty(hostConfig.BaseUrl))
            {
                client.BaseAddress = new Uri(hostConfig.BaseUrl);
            }

            client.DefaultRequestHeaders.Clear();
            client.DefaultRequestHeaders.Accept.Add(hostConfig.AcceptedContent);

            foreach (var header in (hostConfig.DefaultHeaders ?? new Dictionary<string, string>()))
            {
                _logger.Debug($"Adding key '{header.Key}' to header with value '{header.Value.Obfuscate(_settingsProvider.UnObfuscatedCharacterLength)}'");
                client.DefaultRequestHeaders.Add(header.Key, header.Value);
            }

            var hcp = new HttpClientProvider(client, LoggerFactory);

            _logger.Debug($"Returning HTTP Client.");

            return hcp;
        }
    }
}
