/*
 * Thin wrapper over one HttpClient that writes a trace line before and after each GET, POST and
 * PUT and otherwise forwards the call unchanged. It catches nothing, so any exception from the
 * client reaches the caller and the second trace line is then not written; error status codes come
 * back as ordinary responses for the caller to check.
 */
using talnoVik.Common.Logging;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace talnoVik.Common.Http
{
    public class HttpClientProvider : IHttpClientProvider
    {
        private readonly HttpClient _client;
        private readonly IBuddyLogger _logger;

        public HttpClientProvider(HttpClient client, IBuddyLoggerFactory loggerFactory)
        {
            _client = client;
            _logger = loggerFactory.GetLoggerFor<HttpClientProvider>();
            _logger.Trace("New Http Client Provider created.");
        }

        /// <summary>
        /// Reports whatever base address the wrapped client was built with, or null when none was
        /// set.
        /// </summary>
        public Uri BaseAddress
        {
            get
            {
                return _client.BaseAddress;
            }
        }

        public async Task<HttpResponseMessage> GetAsync(string requestUri)
        {
            _logger.Trace($"Making GET request to {requestUri}");
            var result = await _client.GetAsync(requestUri);
            _logger.Trace($"Made GET request to {requestUri}");

            return result;
        }

        public async Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content)
        {
            _logger.Trace($"Making POST request to {requestUri}");
            var result = await _client.PostAsync(requestUri, content);
            _logger.Trace($"Made POST request to {requestUri}");

            return result;
        }

        public async Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content)
        {
            _logger.Trace($"Making PUT request to {requestUri}");
            var result = await _client.PutAsync(requestUri, content);
            _logger.Trace($"Made PUT request to {requestUri}");

            return result;
        }
    }
}
