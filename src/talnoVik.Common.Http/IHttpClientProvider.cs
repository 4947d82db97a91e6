/*
 * Abstraction over an HTTP client that exposes its base address and GET, POST and PUT calls
 * returning the raw response.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace talnoVik.Common.Http
{
    public interface IHttpClientProvider
    {
        Uri BaseAddress { get; }
        Task<HttpResponseMessage> GetAsync(string requestUri);
        Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content);
        Task<HttpResponseMessage> PutAsync(string requestUrl, HttpContent content);
    }
}
